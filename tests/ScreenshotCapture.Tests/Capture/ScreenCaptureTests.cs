/*
 * Drives ScreenCapture.CaptureRectFrame and CaptureRect with a FakeGdi, which can make a named
 * step fail and lists in Live the handles not yet released. Every test, whether the capture works,
 * fails at a step or is refused, ends by checking that Live is empty, so each acquired device
 * context and bitmap must be released on every path. CaptureRect hands the bitmap to an encoder
 * callback, and the tests check that this happens after the bitmap has been deselected.
 */
using ScreenshotCapture.Capture;
using ScreenshotCapture.Core.Models;
using Xunit;

namespace ScreenshotCapture.Tests.Capture;

public sealed class ScreenCaptureTests
{
    /// <summary>
    /// A 3 x 2 region at (1, 1); the width of 3 gives 12-byte rows with no padding.
    /// </summary>
    private static readonly ScreenRect Region = new(1, 1, 3, 2);

    [Fact]
    public void CaptureRectFrame_ReturnsRegionTopDown_AndReleasesEverything()
    {
        var gdi = new FakeGdi();

        var frame = ScreenCapture.CaptureRectFrame(Region, gdi);

        // The stride is 3 pixels x 4 bytes = 12, and the rows must arrive top-down, matching
        // FakeGdi.Pixels for the same region.
        Assert.Equal((3, 2, 12), (frame.Width, frame.Height, frame.Stride));
        Assert.Equal(FakeGdi.Pixels(1, 1, 3, 2), frame.Pixels.ToArray());
        Assert.Empty(gdi.Live);
    }

    [Fact]
    public void CaptureRect_EncodesDeselectedBitmap_AndReleasesEverything()
    {
        var gdi = new FakeGdi();

        // The callback checks that the bitmap is no longer selected into a device context when it
        // is encoded, and returns the fake's bits as the encoded data.
        var (data, width, height) = ScreenCapture.CaptureRect(Region, gdi, (_, _, _) =>
        {
            Assert.False(gdi.BitmapSelected);
            return gdi.Bits;
        });

        Assert.Equal((3, 2), (width, height));
        Assert.Equal(FakeGdi.Pixels(1, 1, 3, 2), data);
        Assert.Empty(gdi.Live);
    }

    [Theory]
    [InlineData("GetDC")]
    [InlineData("CreateCompatibleDC")]
    [InlineData("CreateCompatibleBitmap")]
    [InlineData("SelectObject")]
    [InlineData("BitBlt")]
    [InlineData("Deselect")]
    public void FailedStep_Throws_AndReleasesEverything(string failAt)
    {
        // Both entry points are run against each failing step, and each must throw
        // InvalidOperationException with nothing left live.
        var captures = new Action<FakeGdi>[]
        {
            gdi => ScreenCapture.CaptureRectFrame(Region, gdi),
            gdi => ScreenCapture.CaptureRect(Region, gdi, (_, _, _) => []),
        };

        foreach (var capture in captures)
        {
            var gdi = new FakeGdi(failAt);
            Assert.Throws<InvalidOperationException>(() => capture(gdi));
            Assert.Empty(gdi.Live);
        }
    }

    [Fact]
    public void ShortScanlineRead_IsAnError_AndReleasesEverything()
    {
        // Failing at GetDIBits makes the fake return one scan line for the two-row region, which
        // must be an error rather than a half-filled frame.
        var gdi = new FakeGdi("GetDIBits");

        var ex = Assert.Throws<InvalidOperationException>(() => ScreenCapture.CaptureRectFrame(Region, gdi));

        Assert.Contains("returned 1 scan lines; expected 2", ex.Message);
        Assert.Empty(gdi.Live);
    }

    /// <summary>
    /// Zero and negative sizes are both rejected, and nothing is left live.
    /// </summary>
    [Theory]
    [InlineData(0, 2)]
    [InlineData(3, -1)]
    public void EmptyRegion_IsRefused(int width, int height)
    {
        var gdi = new FakeGdi();

        Assert.Throws<ArgumentException>(() => ScreenCapture.CaptureRectFrame(new ScreenRect(1, 1, width, height), gdi));
        Assert.Empty(gdi.Live);
    }
}
