namespace ScreenshotCapture.App.Services;

/// <summary>
/// Opt-in mode for UI automation: the tray menu becomes a native popup menu with
/// command-bound items, which automation tools can drive.
/// </summary>
internal static class AutomationCompatibility
{
    /// <summary>Set to "1" to turn the mode on.</summary>
    private const string EnvironmentVariable = "SCREENSHOTCAPTURE_AUTOMATION";

    /// <summary>Read once, at first use.</summary>
    public static bool Enabled { get; } = Environment.GetEnvironmentVariable(EnvironmentVariable) == "1";

    /// <summary>
    /// When enabled, joins this thread's input queue to the foreground window's thread, so the
    /// windows of this thread (the tray's, and its popup menu) can come to the front when
    /// automation rather than the user opens the menu. Does nothing otherwise.
    /// </summary>
    public static void AttachCurrentThreadWindows()
    {
        if (!Enabled)
        {
            return;
        }

        var foregroundThread = ShellNative.GetWindowThreadProcessId(ShellNative.GetForegroundWindow(), out _);
        var currentThread = ShellNative.GetCurrentThreadId();
        // A thread cannot attach to itself, and 0 means there is no foreground window.
        if (foregroundThread != 0 && foregroundThread != currentThread)
        {
            ShellNative.AttachThreadInput(currentThread, foregroundThread, true);
        }
    }
}
