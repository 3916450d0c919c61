/*
 * Builds PNG test images from a pixel formula and compares images pixel by pixel. Changed and
 * Inside are used together: a test collects the pixels an edit touched, then asserts they all lie
 * within a rectangle, optionally widened by a margin.
 */
using System.Drawing;
using System.Drawing.Imaging;
using ScreenshotCapture.Core.Models;

namespace ScreenshotCapture.Tests.Editor;

/// <summary>PNG helpers for the editor tests.</summary>
internal static class EditorImages
{
    public static readonly Color Blue = Color.FromArgb(255, 0, 0, 255);

    /// <summary>A colourful image that changes every pixel, so blur, pixelation and grayscale show.</summary>
    public static byte[] Pattern(int width = 100, int height = 100)
    {
        using var bitmap = new Bitmap(width, height);
        for (var x = 0; x < width; x++)
            for (var y = 0; y < height; y++)
                bitmap.SetPixel(x, y, Color.FromArgb(x * 7 % 256, y * 5 % 256, (x / 3 + y / 3) % 2 * 255));
        using var output = new MemoryStream();
        bitmap.Save(output, ImageFormat.Png);
        return output.ToArray();
    }

    public static Color Pixel(byte[] png, int x, int y)
    {
        using var bitmap = new Bitmap(new MemoryStream(png));
        return bitmap.GetPixel(x, y);
    }

    /// <summary>Pixels that differ between two images of the same size.</summary>
    public static List<Point> Changed(byte[] before, byte[] after)
    {
        using var a = new Bitmap(new MemoryStream(before));
        using var b = new Bitmap(new MemoryStream(after));
        var changed = new List<Point>();
        for (var x = 0; x < a.Width; x++)
            for (var y = 0; y < a.Height; y++)
                if (a.GetPixel(x, y) != b.GetPixel(x, y))
                    changed.Add(new Point(x, y));
        return changed;
    }

    /// <summary>
    /// The lower edges are inclusive and the upper ones (Right, Bottom) exclusive. The margin
    /// widens all four sides by the same amount.
    /// </summary>
    public static bool Inside(ScreenRect r, Point p, int margin = 0) =>
        p.X >= r.X - margin && p.X < r.Right + margin && p.Y >= r.Y - margin && p.Y < r.Bottom + margin;
}
