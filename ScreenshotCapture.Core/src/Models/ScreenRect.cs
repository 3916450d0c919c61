/*
 * Immutable integer rectangle with value equality, treating any width or height of zero or less as
 * empty.
 */
namespace ScreenshotCapture.Core.Models;

public readonly record struct ScreenRect(int X, int Y, int Width, int Height)
{
    public static ScreenRect Empty => new(0, 0, 0, 0);

    public bool IsEmpty => Width <= 0 || Height <= 0;

    public int Right => X + Width;

    public int Bottom => Y + Height;
}
