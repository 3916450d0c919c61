/*
 * Encodes a fixed 64 x 48 PNG through ImageFileEncoder.Encode with various file extensions and
 * JPEG qualities, then decodes the result with System.Drawing. One test checks that the container
 * format follows the extension while the pixel size is kept; the other checks that the quality
 * argument reaches the JPEG encoder.
 */
using System.Drawing;
using System.Drawing.Imaging;
using ScreenshotCapture.App.Services;
using Xunit;

namespace ScreenshotCapture.Tests.App;

public sealed class ImageFileEncoderTests
{
    /// <summary>
    /// Random noise compresses poorly, so JPEG output size follows the quality setting; the fixed
    /// seed 7 gives the same image on every run.
    /// </summary>
    private static readonly byte[] Png = CreateNoisyPng(64, 48);

    /// <summary>
    /// Extensions work with or without the dot and in any case, as ".TIFF" shows, and "webp" falls
    /// back to PNG.
    /// </summary>
    [Theory]
    [InlineData("jpg", "Jpeg")]
    [InlineData(".jpeg", "Jpeg")]
    [InlineData(".png", "Png")]
    [InlineData("bmp", "Bmp")]
    [InlineData(".gif", "Gif")]
    [InlineData("tif", "Tiff")]
    [InlineData(".TIFF", "Tiff")]
    [InlineData("webp", "Png")]
    public void Encode_GivesAnImageOfTheExtensionsFormat(string extension, string format)
    {
        byte[] encoded = ImageFileEncoder.Encode(Png, extension, 85);

        using var image = Image.FromStream(new MemoryStream(encoded));
        // The format name is read as a static property of ImageFormat, so "Tiff" resolves to
        // ImageFormat.Tiff; formats are compared by Guid.
        var expected = (ImageFormat)typeof(ImageFormat).GetProperty(format)!.GetValue(null)!;
        Assert.Equal(expected.Guid, image.RawFormat.Guid);
        Assert.Equal(new Size(64, 48), image.Size);
    }

    [Fact]
    public void Encode_JpegQualityChangesTheSize()
    {
        // Quality 10 must give fewer bytes than quality 95 for the same image.
        Assert.True(ImageFileEncoder.Encode(Png, "jpg", 10).Length < ImageFileEncoder.Encode(Png, "jpg", 95).Length);
    }

    private static byte[] CreateNoisyPng(int width, int height)
    {
        var random = new Random(7);
        using var bitmap = new Bitmap(width, height);
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                bitmap.SetPixel(x, y, Color.FromArgb(random.Next(256), random.Next(256), random.Next(256)));
            }
        }

        using var stream = new MemoryStream();
        bitmap.Save(stream, ImageFormat.Png);
        return stream.ToArray();
    }
}
