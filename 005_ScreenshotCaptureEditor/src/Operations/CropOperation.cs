using System.Drawing;
using System.Drawing.Imaging;
using ScreenshotCapture.Core.Models;

namespace ScreenshotCapture.Editor.Operations;

/// <summary>Cuts an image down to a region.</summary>
public static class CropOperation
{
    /// <summary>Returns the part of the image inside the region (cut to the image) as PNG bytes.</summary>
    public static byte[] Crop(byte[] png, ScreenRect region)
    {
        using var input = new MemoryStream(png);
        using var bitmap = new Bitmap(input);
        // A drag may end outside the image; only the part over the image is kept.
        var rect = Rectangle.Intersect(new Rectangle(region.X, region.Y, region.Width, region.Height),
            new Rectangle(0, 0, bitmap.Width, bitmap.Height));
        using var cropped = bitmap.Clone(rect, bitmap.PixelFormat);
        using var output = new MemoryStream();
        cropped.Save(output, ImageFormat.Png);
        return output.ToArray();
    }
}
