using System.Drawing;
using System.Drawing.Imaging;

namespace ScreenshotCapture.Editor.Operations;

/// <summary>Turns an image by quarter turns.</summary>
public static class RotateOperation
{
    /// <summary>Rotates the image clockwise by a multiple of 90 degrees and returns PNG bytes.</summary>
    public static byte[] Rotate(byte[] png, float degrees)
    {
        var turn = (((int)degrees % 360) + 360) % 360;
        var rotation = turn switch
        {
            0 => RotateFlipType.RotateNoneFlipNone,
            90 => RotateFlipType.Rotate90FlipNone,
            180 => RotateFlipType.Rotate180FlipNone,
            270 => RotateFlipType.Rotate270FlipNone,
            _ => throw new ArgumentOutOfRangeException(nameof(degrees), degrees, "Only multiples of 90 degrees are supported."),
        };

        using var input = new MemoryStream(png);
        using var bitmap = new Bitmap(input);
        bitmap.RotateFlip(rotation);
        using var output = new MemoryStream();
        bitmap.Save(output, ImageFormat.Png);
        return output.ToArray();
    }
}
