using ScreenshotCapture.Core.Models;

namespace ScreenshotCapture.Capture;

/// <summary>
/// The frame border and rounded corners of a top-level window, so a window capture shows only its
/// visible pixels.
/// </summary>
internal static class WindowShape
{
    private const int DWMWCP_DONOTROUND = 1;
    private const int DWMWCP_ROUNDSMALL = 3;

    /// <summary>
    /// The 1 px window frame border scaled to the window's DPI, e.g. 2 px at 192 DPI.
    /// </summary>
    internal static int BorderThickness(uint dpi) => Scale(1, dpi);

    /// <summary>
    /// Shrinks the rectangle by the given amount on every side; a small one can come out empty.
    /// </summary>
    internal static ScreenRect Inset(ScreenRect rect, int amount)
        => new(rect.X + amount, rect.Y + amount, rect.Width - (2 * amount), rect.Height - (2 * amount));

    /// <summary>
    /// The corner radius left inside the border inset: Windows 11 (build 22000) rounds top-level
    /// windows by 8 px at 96 DPI, or 4 px for DWMWCP_ROUNDSMALL, and not at all for
    /// DWMWCP_DONOTROUND or a maximised window.
    /// </summary>
    internal static int CornerRadius(int cornerPreference, bool isWindows11, bool isMaximized, uint dpi, int border)
    {
        if (!isWindows11 || isMaximized || cornerPreference == DWMWCP_DONOTROUND)
            return 0;

        int radius = Scale(cornerPreference == DWMWCP_ROUNDSMALL ? 4 : 8, dpi);
        return Math.Max(0, radius - border);
    }

    /// <summary>
    /// Makes the pixels outside each rounded corner of a BGRA frame fully transparent.
    /// </summary>
    internal static void ApplyCornerMask(byte[] bgra, int width, int height, int stride, int radius)
    {
        // Corners of a frame narrower than two radii would overlap, so the radius is capped there.
        radius = Math.Min(radius, Math.Min(width, height) / 2);
        double radiusSquared = (double)radius * radius;

        for (int y = 0; y < radius; y++)
        {
            for (int x = 0; x < radius; x++)
            {
                // Distance from the pixel centre to the centre of the corner's circle.
                double dx = radius - x - 0.5;
                double dy = radius - y - 0.5;
                if ((dx * dx) + (dy * dy) <= radiusSquared)
                    continue;

                ClearPixel(bgra, stride, x, y);
                ClearPixel(bgra, stride, width - 1 - x, y);
                ClearPixel(bgra, stride, x, height - 1 - y);
                ClearPixel(bgra, stride, width - 1 - x, height - 1 - y);
            }
        }
    }

    private static void ClearPixel(byte[] bgra, int stride, int x, int y)
        => Array.Clear(bgra, (y * stride) + (x * 4), 4);

    // Rounds half up, as MulDiv does: 1 px at 144 DPI gives 2.
    private static int Scale(int pixelsAt96Dpi, uint dpi) => (int)(((pixelsAt96Dpi * dpi) + 48) / 96);
}
