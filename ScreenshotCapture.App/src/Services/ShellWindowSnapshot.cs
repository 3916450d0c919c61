namespace ScreenshotCapture.App.Services
{
    /// <summary>
    /// A point-in-time record of one top-level window, captured during an
    /// EnumWindows pass so popup decisions can be made without re-reading the
    /// live window and without the decision logic touching Win32 at all.
    /// </summary>
    internal readonly record struct ShellWindowSnapshot(
        nint Handle,
        uint ProcessId,
        string ClassName,
        bool IsVisible = true);
}
