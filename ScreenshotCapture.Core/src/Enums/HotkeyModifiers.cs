namespace ScreenshotCapture.Core.Enums;

/// <summary>
/// The modifier flags with the values RegisterHotKey takes.
/// </summary>
[Flags]
public enum HotkeyModifiers
{
    None = 0,
    Alt = 1,
    Control = 2,
    Shift = 4,
    Win = 8
}
