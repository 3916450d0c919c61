namespace ScreenshotCapture.Core.Interfaces;

/// <summary>
/// One shortcut to the program, such as the Startup folder's.
/// </summary>
public interface IShortcutManager
{
    bool IsEnabled { get; }

    void Enable();

    void Disable();

    void SyncState(bool shouldBeEnabled);
}
