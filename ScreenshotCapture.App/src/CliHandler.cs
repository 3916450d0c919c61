/*
 * Handles command-line launches: TryHandleCliAsync normalizes the first argument and answers help
 * and smoke-test directly. A capture command's second argument goes through TryParseCaptureMode,
 * ExecuteCaptureAsync and SaveCaptureAsync in that order. The returned boolean tells the caller
 * whether the arguments were consumed, and only an empty array or an unrecognized first argument
 * yields false. Capture failures are written to standard error and still count as handled. Each
 * save reloads the settings store to get the output directory, file name pattern, format and JPEG
 * quality.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using ScreenshotCapture.App.Services;
using ScreenshotCapture.Capture;
using ScreenshotCapture.Core.Configuration;
using ScreenshotCapture.Core.Enums;
using ScreenshotCapture.Core.Models;

namespace ScreenshotCapture.App;

public static class CliHandler
{
    private const string USAGE = """
        ScreenshotCapture - Command Line Usage
        =======================================
        /help                       Show this help text
        /smoke-test                 Exit 0 after startup without launching the tray UI
        /capture window             Capture the foreground window
        /capture fullscreen         Capture the entire virtual screen

        When a capture succeeds the image is saved to the configured output directory.
        """;

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern IntPtr GetForegroundWindow();

    /// <summary>
    /// Returns true when the arguments were dealt with here, so the caller should stop, and false
    /// to let normal startup continue.
    /// </summary>
    public static async Task<bool> TryHandleCliAsync(string[] args)
    {
        ArgumentNullException.ThrowIfNull(args);

        if (args.Length == 0)
        {
            return false;
        }

        // Case is folded, then leading slashes and then leading dashes are stripped, so
        // "/Capture", "-capture" and "--CAPTURE" all become "capture".
        string firstArg = args[0].ToLowerInvariant().TrimStart('/').TrimStart('-');

        switch (firstArg)
        {
            case "help":
            case "h":
            case "?":
                Console.WriteLine(USAGE);
                return true;

            case "smoke-test":
                Console.WriteLine("ScreenshotCapture smoke-test: ok");
                return true;

            case "capture":
                // Region mode is rejected before mode parsing, which has no case for it, so the
                // user gets a pointer to the hotkey instead of the generic unknown-mode error.
                if (args.Length >= 2 && args[1].Trim().Equals("region", StringComparison.OrdinalIgnoreCase))
                {
                    await Console.Error.WriteLineAsync("Error: region capture needs interactive selection. Use the tray app's region hotkey instead.");
                    return true;
                }

                // Only the capture case leaves the switch, because every other case has already
                // returned.
                break;

            default:
                return false;
        }

        if (args.Length >= 2)
        {
            return await HandleCaptureAsync(args[1]).ConfigureAwait(false);
        }

        await Console.Error.WriteLineAsync("Error: /capture requires a mode argument (window, fullscreen).");
        Console.WriteLine(USAGE);
        return true;
    }

    /// <summary>
    /// Always returns true: a bad mode, a missing window or a thrown exception is reported on
    /// standard error rather than passed back.
    /// </summary>
    private static async Task<bool> HandleCaptureAsync(string modeArg)
    {
        if (!TryParseCaptureMode(modeArg, out CaptureMode mode))
        {
            await Console.Error.WriteLineAsync($"Error: Unknown capture mode '{modeArg}'. Use window or fullscreen.");
            return true;
        }

        try
        {
            CaptureResult? result = await ExecuteCaptureAsync(mode).ConfigureAwait(false);

            if (result is null)
            {
                await Console.Error.WriteLineAsync("Capture returned no result (no foreground window).");
                return true;
            }

            string savedPath = await SaveCaptureAsync(result).ConfigureAwait(false);
            Console.WriteLine($"Saved: {savedPath}");
        }
        catch (Exception ex)
        {
            await Console.Error.WriteLineAsync($"Capture failed: {ex.Message}");
        }

        return true;
    }

    private static bool TryParseCaptureMode(string input, out CaptureMode mode)
    {
        mode = default;
        // Accepts "full" and "screen" as aliases for fullscreen, and matching ignores case and
        // surrounding spaces.
        switch (input.ToLowerInvariant().Trim())
        {
            case "window":
                mode = CaptureMode.Window;
                return true;
            case "fullscreen":
            case "full":
            case "screen":
                mode = CaptureMode.Fullscreen;
                return true;
            default:
                return false;
        }
    }

    private static async Task<CaptureResult?> ExecuteCaptureAsync(CaptureMode mode)
    {
        var captureService = new CaptureService();

        // Any mode other than window or fullscreen yields null, which the caller treats the same
        // as a missing foreground window.
        return mode switch
        {
            CaptureMode.Window => await CaptureActiveWindow(captureService).ConfigureAwait(false),
            CaptureMode.Fullscreen => await AsNullable(captureService.CaptureFullscreenAsync()).ConfigureAwait(false),
            _ => null,
        };
    }

    private static Task<CaptureResult?> CaptureActiveWindow(CaptureService captureService)
    {
        // A zero handle means there is no foreground window, so the method returns a completed
        // null result without calling the capture service.
        IntPtr hwnd = GetForegroundWindow();
        if (hwnd == IntPtr.Zero)
        {
            return Task.FromResult<CaptureResult?>(null);
        }

        return captureService.CaptureWindowAsync(hwnd);
    }

    private static async Task<string> SaveCaptureAsync(CaptureResult result)
    {
        string settingsPath = SettingsPathResolver.GetSettingsFilePath();
        using var config = new JsonConfigStore(settingsPath);
        AppSettings settings = await config.LoadAsync().ConfigureAwait(false);

        string outputDir = settings.OutputDirectory;
        // CreateDirectory does nothing when the directory already exists, so this is safe to call
        // on every save.
        Directory.CreateDirectory(outputDir);

        // The clock is read once, so {date} and {time} always agree with {timestamp}.
        DateTime now = DateTime.Now;
        string timestamp = now.ToString("yyyyMMdd_HHmmss");
        string fileName = settings.FileNamePattern
            .Replace("{timestamp}", timestamp)
            .Replace("{date}", now.ToString("yyyyMMdd"))
            .Replace("{time}", now.ToString("HHmmss"));

        // A leading dot in the configured format is dropped, so ".png" and "png" both give "png".
        // With a pattern of "{time}" at 14:05:09, the path ends in "140509.png".
        string extension = settings.DefaultFileFormat.TrimStart('.');
        string fullPath = Path.Combine(outputDir, fileName + "." + extension);
        // A name already taken, such as a second capture within the same second, gets a number, so
        // no earlier file is replaced.
        for (int n = 2; File.Exists(fullPath); n++)
        {
            // Numbering starts at 2: if "140509.png" exists, the next names tried are
            // "140509_2.png" and then "140509_3.png", until one is free.
            fullPath = Path.Combine(outputDir, $"{fileName}_{n}.{extension}");
        }

        // The extension selects the encoding, and the JPEG quality setting is passed along in
        // every case.
        byte[] encoded = ImageFileEncoder.Encode(result.ImageData, extension, settings.JpegQuality);
        await File.WriteAllBytesAsync(fullPath, encoded).ConfigureAwait(false);

        return fullPath;
    }

    /// <summary>
    /// Task&lt;T&gt; is invariant, so the fullscreen task is awaited here and its result is
    /// returned as a nullable task, matching the type of the window arm.
    /// </summary>
    private static async Task<CaptureResult?> AsNullable(Task<CaptureResult> task)
    {
        return await task.ConfigureAwait(false);
    }
}
