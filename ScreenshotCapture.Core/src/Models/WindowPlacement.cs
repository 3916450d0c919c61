namespace ScreenshotCapture.Core.Models;

/// <summary>
/// A window's saved position and size, in screen pixels.
/// </summary>
public sealed class WindowPlacement
{
    public int X { get; set; }

    public int Y { get; set; }

    public int Width { get; set; }

    public int Height { get; set; }

    public bool IsMaximized { get; set; }
}
