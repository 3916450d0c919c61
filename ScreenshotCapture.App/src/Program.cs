/*
 * Entry point: sets the runtime base directory, starts logging from a flag in the settings file,
 * hooks process-wide exception logging, and lets CliHandler consume command-line arguments.
 * Otherwise it claims a named mutex so only one tray instance runs. It then starts WinUI with a
 * dispatcher-backed synchronization context on the UI thread and creates App. Application.Start
 * blocks until shutdown, and the mutex is then released on the same thread. Any exception escaping
 * these steps is logged as fatal, and Main returns.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ScreenshotCapture.App.Logging;
using Microsoft.UI.Dispatching;

namespace ScreenshotCapture.App;

public static class Program
{
    /// <summary>
    /// Held for the whole life of the primary instance and assigned only in Main.
    /// </summary>
    private static Mutex? _singleInstanceMutex;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBoxW(IntPtr hWnd, string text, string caption, uint type);

    [DllImport("kernel32.dll")]
    private static extern bool AttachConsole(int processId);

    // A synchronous Main: the compiler's hidden entry point for an async Main would not carry
    // [STAThread], and WinUI, the clipboard and file pickers need the UI thread to be STA.
    [STAThread]
    public static void Main(string[] args)
    {
        try
        {
            // Set first, to the executable's own folder, before any WinUI type is touched.
            Environment.SetEnvironmentVariable(
                "MICROSOFT_WINDOWSAPPRUNTIME_BASE_DIRECTORY",
                AppContext.BaseDirectory);

            // Logging starts before the handlers below and before the CLI path, so everything
            // after this point can be logged. The flag is read straight from the JSON file because
            // the settings store has not been loaded yet.
            Log.Initialize(ReadLoggingEnabledFromConfig());

            AppDomain.CurrentDomain.UnhandledException += (_, eventArgs) =>
            {
                if (eventArgs.ExceptionObject is Exception ex)
                {
                    Log.Fatal(ex, "Unhandled AppDomain exception");
                }
            };

            TaskScheduler.UnobservedTaskException += (_, eventArgs) =>
            {
                Log.Error(eventArgs.Exception, "Unobserved task exception");
                // Marking the exception as observed means it is only logged here.
                eventArgs.SetObserved();
            };

            Log.Info("=== ScreenshotCapture starting ===");
            Log.Info($"Process ID: {Environment.ProcessId}");
            Log.Info("Working directory: " + Environment.CurrentDirectory);
            Log.Info("Base directory: " + AppContext.BaseDirectory);
            Log.Info($"OS: {Environment.OSVersion}");
            Log.Info($".NET version: {Environment.Version}");
            Log.Info($"64-bit process: {Environment.Is64BitProcess}");
            Log.Info("Command-line args: [" + string.Join(", ", args) + "]");

            Log.Debug("Checking CLI arguments");
            // CLI commands run before the mutex is taken, so they work while the tray app is
            // already running.
            // A WinExe has no console of its own: the command line's output goes to the console
            // it was started from (-1 is ATTACH_PARENT_PROCESS).
            if (args.Length > 0)
            {
                AttachConsole(-1);
            }

            // Blocking on the async handler works here because no synchronization context has been
            // installed yet, so its continuations run on the thread pool.
            if (CliHandler.TryHandleCliAsync(args).GetAwaiter().GetResult())
            {
                Log.Info("CLI handler consumed the arguments; exiting");
                return;
            }

            const string mutexName = "ScreenshotCapture_SingleInstance_8F3A2C";
            Log.Debug($"Acquiring single-instance mutex: {mutexName}");
            // With initiallyOwned set to true, this thread owns the mutex only when createdNew is
            // true. A second instance returns before the finally block, so it never calls
            // ReleaseMutex on a mutex it does not own.
            _singleInstanceMutex = new Mutex(initiallyOwned: true, name: mutexName, out bool createdNew);
            if (!createdNew)
            {
                Log.Warn("Another instance is already running (mutex not created new); exiting");
                NotifySecondInstanceIfDebugging();
                return;
            }

            Log.Info("Single-instance mutex acquired; this is the primary instance");

            try
            {
                Log.Debug("Initializing WinRT COM wrappers");
                // COM wrappers are initialized before Application.Start creates any WinRT object.
                WinRT.ComWrappersSupport.InitializeComWrappers();
                Log.Debug("WinRT COM wrappers initialized");

                Log.Info("Starting WinUI Application.Start");
                // Start blocks the calling thread for the life of the app and runs the callback on
                // that UI thread.
                Microsoft.UI.Xaml.Application.Start(_ =>
                {
                    Log.Debug("Inside Application.Start callback");
                    Log.Debug("Creating DispatcherQueueSynchronizationContext");
                    var context = new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread());
                    // Installed before App is constructed so that awaits inside App resume on the
                    // UI thread's dispatcher queue.
                    SynchronizationContext.SetSynchronizationContext(context);
                    Log.Debug("SynchronizationContext set");

                    Log.Debug("Creating App instance");
                    new App();
                    Log.Debug("App instance created");
                });
                Log.Info("Application.Start has returned (app is shutting down)");
            }
            finally
            {
                Log.Debug("Releasing single-instance mutex");
                // ReleaseMutex must run on the thread that acquired the mutex.
                _singleInstanceMutex!.ReleaseMutex();
                _singleInstanceMutex.Dispose();
                Log.Info("=== ScreenshotCapture shutdown complete ===");
            }
        }
        catch (Exception ex)
        {
            Log.Fatal(ex, "Unhandled exception in Main");
        }
    }

    /// <summary>
    /// Outside a debugger, a second launch exits silently. Under a debugger, a message box explains
    /// why the session ended at once.
    /// </summary>
    private static void NotifySecondInstanceIfDebugging()
    {
        if (!Debugger.IsAttached)
        {
            return;
        }

        Log.Error("Debug launch exited because ScreenshotCapture is already running.");
        MessageBoxW(
            nint.Zero,
            "ScreenshotCapture is already running. Exit the tray icon, then press F5 again.",
            caption: "ScreenshotCapture",
            type: 0x00000010);
    }

    /// <summary>
    /// Returns false when the file is missing, when enableDebugLogging is absent (the property name
    /// is matched exactly), or when reading, parsing or GetBoolean throws, for example on a string
    /// value.
    /// </summary>
    private static bool ReadLoggingEnabledFromConfig()
    {
        try
        {
            string settingsPath = Core.Configuration.SettingsPathResolver.GetSettingsFilePath();
            if (!File.Exists(settingsPath))
            {
                return false;
            }

            using var stream = File.OpenRead(settingsPath);
            using var doc = JsonDocument.Parse(stream);
            if (doc.RootElement.TryGetProperty("enableDebugLogging", out JsonElement elem))
            {
                return elem.GetBoolean();
            }
        }
        catch
        {
            // Ignore config read errors
        }

        return false;
    }
}
