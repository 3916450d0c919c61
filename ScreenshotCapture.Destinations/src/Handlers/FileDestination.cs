using System.Globalization;
using System.IO;
using ScreenshotCapture.Core.Enums;
using ScreenshotCapture.Core.Interfaces;
using ScreenshotCapture.Core.Models;

namespace ScreenshotCapture.Destinations.Handlers;

/// <summary>
/// Saves the captured image to a file using a configurable directory, filename pattern,
/// and format. Pure .NET's Path/Directory/File are used; no native code.
/// </summary>
public sealed class FileDestination : IDestinationHandler
{
    private readonly IConfigStore _configStore;
    /// <summary>
    /// Shared by every instance, so {counter} values stay unique per process, not per handler.
    /// </summary>
    private static long _counter;

    public FileDestination(IConfigStore configStore)
    {
        _configStore = configStore ?? throw new ArgumentNullException(nameof(configStore));
    }

    public DestinationType Type => DestinationType.File;
    public string DisplayName => "Save to file";
    public bool IsAvailable => true;

    public async Task<bool> SendAsync(byte[] imageData, string suggestedFileName, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(imageData);
        ArgumentException.ThrowIfNullOrWhiteSpace(suggestedFileName);

        var settings = _configStore.Current;

        var directory = settings.OutputDirectory;
        if (string.IsNullOrWhiteSpace(directory))
        {
            directory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
                "Screenshots");
        }

        var pattern = !string.IsNullOrWhiteSpace(settings.FileNamePattern)
            ? settings.FileNamePattern
            : "Screenshot_{timestamp}";

        // Null, unknown or unsupported formats all fall back to png; "JPEG" gives "jpg" and ".TIF"
        // gives "tiff".
        var ext = NormalizeExtension(settings.DefaultFileFormat);
        // Sanitizing runs after placeholders are resolved, so characters produced by the pattern
        // are also replaced. For example, pattern "Shot_{counter}" on the seventh save gives
        // "Shot_7.png".
        var name = SanitizeFileName(ResolvePlaceholders(pattern, DateTime.Now));
        var fileName = name + "." + ext;

        // The directory is normalized on its own so the prefix check compares two paths produced
        // the same way.
        var normalizedDir = Path.GetFullPath(directory);
        var fullPath = Path.GetFullPath(Path.Combine(normalizedDir, fileName));
        // A name already taken, such as a second save within the same second, gets a number, so no
        // earlier file is replaced: "shot.png", then "shot_2.png".
        for (var n = 2; File.Exists(fullPath); n++)
        {
            fullPath = Path.GetFullPath(Path.Combine(normalizedDir, $"{name}_{n}.{ext}"));
        }

        // Guard against path traversal: {fileName} is sanitized above, but enforce the
        // invariant here too so the safety guarantee is explicit in code.
        ValidateNoPathTraversal(fullPath, normalizedDir);

        // The folder is created only after the check passes, so a rejected path creates nothing.
        Directory.CreateDirectory(normalizedDir);
        await File.WriteAllBytesAsync(fullPath, imageData, ct).ConfigureAwait(false);
        return true;
    }

    private static string ResolvePlaceholders(string pattern, DateTime now)
    {
        // Incremented on every save, even when the pattern has no {counter}, so the visible
        // numbers can skip.
        var counterValue = Interlocked.Increment(ref _counter);
        return pattern
            .Replace("{timestamp}", now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase)
            .Replace("{date}", now.ToString("yyyyMMdd", CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase)
            .Replace("{time}", now.ToString("HHmmss", CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase)
            .Replace("{counter}", counterValue.ToString(CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase);
    }

    private static string SanitizeFileName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Names up to 256 chars use the stack to avoid a heap allocation; longer names use an
        // array.
        Span<char> buffer = name.Length <= 256 ? stackalloc char[name.Length] : new char[name.Length];
        name.AsSpan().CopyTo(buffer);
        for (var i = 0; i < buffer.Length; i++)
        {
            if (Array.IndexOf(invalid, buffer[i]) >= 0)
            {
                buffer[i] = '_';
            }
        }

        var result = new string(buffer);
        if (string.IsNullOrWhiteSpace(result))
        {
            // Defensive: an empty/whitespace filename forces Path.Combine to use the directory
            // path itself as the target, which would throw obscurely from File.WriteAllBytesAsync.
            throw new ArgumentException(
                "File-name pattern resolved to an empty or whitespace-only name.");
        }

        return result;
    }

    private static string NormalizeExtension(string? format)
    {
        var ext = (format ?? "png").TrimStart('.').ToLowerInvariant();
        return ext switch
        {
            "jpg" or "jpeg" => "jpg",
            "png" => "png",
            "bmp" => "bmp",
            "gif" => "gif",
            "tif" or "tiff" => "tiff",
            _ => "png",
        };
    }

    private static void ValidateNoPathTraversal(string fullPath, string normalizedDir)
    {
        // Case-insensitive ordinal comparison matches how Windows compares paths.
        if (!fullPath.StartsWith(normalizedDir, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                "Resolved file path escapes the configured output directory. This may indicate a path-traversal attempt.");
        }
    }
}
