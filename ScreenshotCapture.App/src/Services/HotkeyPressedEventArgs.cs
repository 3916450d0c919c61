namespace ScreenshotCapture.App.Services;

/// <summary>Carries the name a pressed hotkey was registered under.</summary>
public sealed class HotkeyPressedEventArgs : EventArgs
{
    public HotkeyPressedEventArgs(string name)
    {
        Name = name;
    }

    public string Name { get; }
}
