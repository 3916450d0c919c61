/*
 * Copies a rectangle of a BGRA ScreenFrame into a 32bpp ARGB GDI+ bitmap and returns it as PNG
 * bytes. The region is clamped to the frame first, and the pixels are then copied row by row
 * through a scanline buffer into the locked bitmap memory.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using ScreenshotCapture.Core.Models;

namespace ScreenshotCapture.Capture;

public static class PngFrameEncoder
{
    public static byte[] EncodeCrop(ScreenFrame frame, ScreenRect region)
    {
        ArgumentNullException.ThrowIfNull(frame);

        if (region.IsEmpty)
            throw new ArgumentException("Crop region must not be empty.", nameof(region));

        // Clamp to frame bounds
        int x = Math.Max(0, region.X);
        int y = Math.Max(0, region.Y);
        // Example: a frame 1920 wide with region X=1800 and Width=200 gives right=1920, so
        // cropWidth becomes 120.
        int right = Math.Min(frame.Width, region.Right);
        int bottom = Math.Min(frame.Height, region.Bottom);

        int cropWidth = right - x;
        int cropHeight = bottom - y;

        // A region lying wholly outside the frame clamps to zero or negative size and is rejected
        // here.
        if (cropWidth <= 0 || cropHeight <= 0)
            throw new ArgumentException("Crop region does not intersect with the frame.", nameof(region));

        int sourceStride = frame.Stride;
        int destStride = cropWidth * 4;

        var sourcePixels = frame.Pixels.Span;

        using var bmp = new Bitmap(cropWidth, cropHeight, PixelFormat.Format32bppArgb);
        var bmpData = bmp.LockBits(
            new Rectangle(0, 0, cropWidth, cropHeight),
            ImageLockMode.WriteOnly,
            PixelFormat.Format32bppArgb);

        try
        {
            // Destination rows are addressed with the bitmap's own stride, while destStride is the
            // number of bytes actually copied per row.
            int destBmpStride = Math.Abs(bmpData.Stride);
            var scanline = new byte[destStride];

            for (int row = 0; row < cropHeight; row++)
            {
                // Example: with a source stride of 7680, y=10 and x=100, row 0 starts at
                // 10*7680+400 = 77200.
                int srcOffset = ((y + row) * sourceStride) + (x * 4);
                sourcePixels.Slice(srcOffset, destStride).CopyTo(scanline);
                Marshal.Copy(scanline, 0, bmpData.Scan0 + (row * destBmpStride), destStride);
            }
        }
        finally
        {
            // The bits must be unlocked before Save, which runs after this block.
            bmp.UnlockBits(bmpData);
        }

        using var ms = new MemoryStream();
        bmp.Save(ms, ImageFormat.Png);
        return ms.ToArray();
    }
}
