/*
 * Checks the pure geometry used to shape window captures. CornerRadius takes the corner
 * preference, whether the OS is Windows 11, whether the window is maximised and the DPI, then
 * removes the border thickness. Inset trims the border, and ApplyCornerMask clears whole pixels
 * outside each rounded corner in a BGRA buffer.
 */
using ScreenshotCapture.Capture;
using ScreenshotCapture.Core.Models;
using Xunit;

namespace ScreenshotCapture.Tests.Capture;

public sealed class WindowShapeTests
{
    [Theory]
    [InlineData(0, true, false, 96u, 7)]    // default: 8 px less the 1 px border
    [InlineData(2, true, false, 192u, 14)]  // DWMWCP_ROUND at 200 %: 16 px less the 2 px border
    [InlineData(3, true, false, 96u, 3)]    // DWMWCP_ROUNDSMALL: 4 px
    [InlineData(1, true, false, 96u, 0)]    // DWMWCP_DONOTROUND
    [InlineData(0, true, true, 96u, 0)]     // maximised
    [InlineData(0, false, false, 96u, 0)]   // before Windows 11
    public void CornerRadius_FollowsWindows11Rules(int preference, bool isWindows11, bool isMaximized, uint dpi, int expected)
        => Assert.Equal(expected, WindowShape.CornerRadius(preference, isWindows11, isMaximized, dpi, WindowShape.BorderThickness(dpi)));

    [Fact]
    public void Inset_TrimsTheBorderFromEachEdge()
    {
        // Each edge loses 2: the origin moves to (12, 22) and the size drops by 4 to 96 x 46.
        Assert.Equal(new ScreenRect(12, 22, 96, 46), WindowShape.Inset(new ScreenRect(10, 20, 100, 50), 2));
        // A width of 2 minus 1 on each side leaves 0, so the result counts as empty.
        Assert.True(WindowShape.Inset(new ScreenRect(10, 20, 2, 50), 1).IsEmpty);
    }

    [Fact]
    public void CornerMask_ClearsOnlyThePixelsOutsideEachRoundedCorner()
    {
        // A stride of 44 gives 4 padding bytes after the 40 bytes of each 10-pixel row; they start
        // at 255 like the pixels.
        const int width = 10, height = 8, stride = 44;
        var bgra = Enumerable.Repeat((byte)255, stride * height).ToArray();

        WindowShape.ApplyCornerMask(bgra, width, height, stride, 4);

        var cleared = new HashSet<(int, int)>();
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
                if (bgra[(y * stride) + (x * 4) + 3] == 0)
                    cleared.Add((x, y));
        // Radius 4 leaves three pixels outside the arc at each corner.
        Assert.Equal([(0, 0), (1, 0), (0, 1), (9, 0), (8, 0), (9, 1), (0, 7), (1, 7), (0, 6), (9, 7), (8, 7), (9, 6)], cleared);
        // 48 zero bytes means all four bytes of each of the 12 cleared pixels are zeroed, and no
        // padding byte is touched.
        Assert.Equal(12 * 4, bgra.Count(b => b == 0));
    }
}
