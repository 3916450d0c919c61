/*
 * Checks that PngFrameEncoder.EncodeCrop clips the requested rectangle to the frame and encodes
 * only the overlap, and refuses a rectangle that is empty or lies outside the frame. Each pixel is
 * compared, so an offset error or a stride error shows up as a wrong colour.
 */
using System.Drawing;
using ScreenshotCapture.Capture;
using ScreenshotCapture.Core.Models;
using Xunit;

namespace ScreenshotCapture.Tests.Capture;

public sealed class PngFrameEncoderTests
{
    // 4 x 3 pixels in rows padded to 20 bytes.
    private static readonly ScreenFrame Frame = new(FakeGdi.Pixels(0, 0, 4, 3, stride: 20), 4, 3, 20);

    /// <summary>
    /// Rows give the request, then the expected crop. (-1,-2,3,4) spans x -1..2 and y -2..2, so
    /// 0..2 on both axes remains, giving 2 x 2 at the origin; (2,1,10,10) is cut at the 4 x 3 edge,
    /// giving x 2..4 and y 1..3.
    /// </summary>
    [Theory]
    [InlineData(1, 1, 2, 2, 1, 1, 2, 2)]
    [InlineData(-1, -2, 3, 4, 0, 0, 2, 2)]
    [InlineData(2, 1, 10, 10, 2, 1, 2, 2)]
    public void EncodeCrop_EncodesTheOverlapWithTheFrame(int x, int y, int width, int height, int cropX, int cropY, int cropWidth, int cropHeight)
    {
        byte[] png = PngFrameEncoder.EncodeCrop(Frame, new ScreenRect(x, y, width, height));

        using var image = new Bitmap(new MemoryStream(png));
        Assert.Equal((cropWidth, cropHeight), (image.Width, image.Height));
        // The expected colour holds the frame coordinates: green is 20 plus the row and blue is 10
        // plus the column, so each crop pixel must come from (cropX + col, cropY + row).
        for (int row = 0; row < cropHeight; row++)
            for (int col = 0; col < cropWidth; col++)
                Assert.Equal(Color.FromArgb(255, 9, 20 + cropY + row, 10 + cropX + col), image.GetPixel(col, row));
    }

    /// <summary>
    /// x = 4 starts at the frame's right edge, so there is no overlap; a height of 0 is empty.
    /// </summary>
    [Theory]
    [InlineData(4, 0, 2, 2)]
    [InlineData(0, 0, 3, 0)]
    public void EncodeCrop_RefusesEmptyOrOutsideRegion(int x, int y, int width, int height)
        => Assert.Throws<ArgumentException>(() => PngFrameEncoder.EncodeCrop(Frame, new ScreenRect(x, y, width, height)));
}
