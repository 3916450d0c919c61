using System.Drawing;
using System.Drawing.Imaging;
using ScreenshotCapture.Core.Models;

namespace ScreenshotCapture.Editor.Operations;

/// <summary>Cuts an image down to a region.</summary>
public static class CropOperation
{
    /// <summary>
    /// Returns the part of the image inside the region (cut to the image) as PNG bytes; an empty
    /// part returns the image as it is.
    /// </summary>
    public static byte[] Crop(byte[] png, ScreenRect region)
    {
        using var input = new MemoryStream(png);
        using var bitmap = new Bitmap(input);
        // A drag may end outside the image; only the part over the image is kept.
        var rect = Rectangle.Intersect(new Rectangle(region.X, region.Y, region.Width, region.Height),
            new Rectangle(0, 0, bitmap.Width, bitmap.Height));
        // A drag along one axis, or wholly off the image, leaves nothing to keep: the image stays.
        if (rect.Width <= 0 || rect.Height <= 0)
        {
            return png;
        }

        using var cropped = bitmap.Clone(rect, bitmap.PixelFormat);
        using var output = new MemoryStream();
        cropped.Save(output, ImageFormat.Png);
        return output.ToArray();
    }
}
