/*
 * Wraps Win32 GDI to grab screen pixels. Each capture gets a screen DC, a compatible memory DC and
 * bitmap, selects the bitmap, runs BitBlt from the screen, and deselects the bitmap again. The
 * result then becomes either PNG bytes through GDI+ or a top-down BGRA ScreenFrame. Both paths
 * share this acquire, select, blit and deselect sequence and free every handle in finally through
 * ReleaseGdiCaptureResources. The overloads that take IGdiNative and a conversion delegate let the
 * GDI calls and the conversion step be replaced. Window capture insets the visible window
 * rectangle, grabs a frame, masks its corners, and encodes it with PngFrameEncoder.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using ScreenshotCapture.Capture.Native;
using ScreenshotCapture.Core.Models;

namespace ScreenshotCapture.Capture;

internal static class ScreenCapture
{
    // SRCCOPY | CAPTUREBLT
    private const int SrcCopyCaptureBlt = 0x40CC0020;

    // Make the process DPI aware so screen coordinates are physical pixels.
    private static readonly bool _dpiAwareSet = NativeMethods.SetProcessDPIAware();

    /// <summary>
    /// Capture the whole virtual screen (all monitors) as PNG-encoded bytes.
    /// The returned PNG byte array is owned by the caller.
    /// </summary>
    internal static (byte[] PngData, int Width, int Height) CaptureVirtualScreen()
    {
        // Indexes 76 to 79 are the Win32 virtual-screen metrics: left, top, width and height
        // across all monitors; left and top can be negative when a monitor lies left of or above
        // the primary one.
        int virtualX      = NativeMethods.GetSystemMetrics(76);
        int virtualY      = NativeMethods.GetSystemMetrics(77);
        int virtualWidth  = NativeMethods.GetSystemMetrics(78);
        int virtualHeight = NativeMethods.GetSystemMetrics(79);

        if (virtualWidth <= 0 || virtualHeight <= 0)
            throw new InvalidOperationException("Virtual screen dimensions are zero. No display is available.");

        return CaptureRect(new ScreenRect(virtualX, virtualY, virtualWidth, virtualHeight));
    }

    internal static ScreenFrame CaptureVirtualScreenFrame()
    {
        int virtualX      = NativeMethods.GetSystemMetrics(76);
        int virtualY      = NativeMethods.GetSystemMetrics(77);
        int virtualWidth  = NativeMethods.GetSystemMetrics(78);
        int virtualHeight = NativeMethods.GetSystemMetrics(79);

        if (virtualWidth <= 0 || virtualHeight <= 0)
            throw new InvalidOperationException("Virtual screen dimensions are zero. No display is available.");

        return CaptureRectFrame(new ScreenRect(virtualX, virtualY, virtualWidth, virtualHeight));
    }

    /// <summary>
    /// Convenience overload that binds the real Win32 GDI implementation.
    /// </summary>
    internal static ScreenFrame CaptureRectFrame(ScreenRect region)
        => CaptureRectFrame(region, Win32GdiNative.Instance);

    /// <summary>
    /// Supplies the default conversion, a GetDIBits read flipped to top-down order, using the same
    /// gdi instance.
    /// </summary>
    internal static ScreenFrame CaptureRectFrame(ScreenRect region, IGdiNative gdi)
        => CaptureRectFrame(region, gdi, (hdc, hBitmap, width, height) =>
            CopyHBitmapToTopDownFrame(gdi, hdc, hBitmap, width, height));

    internal static ScreenFrame CaptureRectFrame(ScreenRect region, IGdiNative gdi, Func<nint, nint, int, int, ScreenFrame> copyFrame)
    {
        ArgumentNullException.ThrowIfNull(gdi);
        ArgumentNullException.ThrowIfNull(copyFrame);

        if (region.IsEmpty) throw new ArgumentException("Capture region must have non-zero area.", nameof(region));
        if (region.Width < 0 || region.Height < 0) throw new ArgumentException("Capture region dimensions must not be negative.", nameof(region));

        // Handles start as zero so the finally block can tell which resources were actually
        // acquired when a step throws partway.
        nint screenDc  = IntPtr.Zero;
        nint memDc     = IntPtr.Zero;
        nint hBitmap   = IntPtr.Zero;
        nint oldBitmap = IntPtr.Zero;

        try
        {
            screenDc = gdi.GetDC(IntPtr.Zero);
            if (screenDc == IntPtr.Zero) throw new InvalidOperationException("Failed to obtain screen device context.");

            memDc = gdi.CreateCompatibleDC(screenDc);
            if (memDc == IntPtr.Zero) throw new InvalidOperationException("Failed to create compatible memory DC.");

            hBitmap = gdi.CreateCompatibleBitmap(screenDc, region.Width, region.Height);
            if (hBitmap == IntPtr.Zero) throw new InvalidOperationException("Failed to create compatible bitmap.");

            // SelectObject returns the bitmap previously in the DC; it is kept so it can be
            // restored before the capture bitmap and DC are deleted.
            oldBitmap = gdi.SelectObject(memDc, hBitmap);
            EnsureSelectObjectSucceeded(oldBitmap);

            // The screen region at region.X/Y is copied to 0,0 of the memory bitmap, so the bitmap
            // holds only the requested area.
            if (!gdi.BitBlt(memDc, 0, 0, region.Width, region.Height, screenDc, region.X, region.Y, SrcCopyCaptureBlt))
                throw new InvalidOperationException("BitBlt failed during screen capture.");

            // The bitmap is taken out of the DC before copyFrame reads it, because GetDIBits needs
            // the bitmap not to be selected into a device context.
            DeselectCaptureBitmapOrThrow(gdi, memDc, ref oldBitmap);
            // The finally block runs only after copyFrame returns, so the DC and bitmap handles
            // stay valid during the copy.
            return copyFrame(memDc, hBitmap, region.Width, region.Height);
        }
        finally
        {
            ReleaseGdiCaptureResources(gdi, screenDc, memDc, hBitmap, oldBitmap);
        }
    }

    private static ScreenFrame CopyHBitmapToTopDownFrame(IGdiNative gdi, nint hdc, nint hBitmap, int width, int height)
    {
        // 32 bits per pixel makes every row a multiple of 4 bytes, so no row padding is needed;
        // for example, width 100 and height 50 give 400 bytes per row and 20000 bytes in total.
        int bytesPerRow = width * 4;
        int bufferSize  = bytesPerRow * height;
        var bits = new byte[bufferSize];

        var bmi = new NativeMethods.BITMAPINFO
        {
            bmiHeader = new NativeMethods.BITMAPINFOHEADER
            {
                biSize        = Marshal.SizeOf<NativeMethods.BITMAPINFOHEADER>(),
                biWidth       = width,
                biHeight      = height,   // positive height requests a bottom-up DIB from GDI
                biPlanes      = 1,
                biBitCount    = 32,
                biCompression = NativeMethods.BI_RGB
            }
        };

        // With the positive biHeight, the rows arrive in bits bottom row first.
        int linesCopied = gdi.GetDIBits(hdc, hBitmap, 0, (uint)height, bits, ref bmi, NativeMethods.DIB_RGB_COLORS);
        EnsureCompleteScanlineRead(linesCopied, height);

        var image = new byte[bufferSize];
        // Reverses the row order; with height 3, destination row 0 comes from source offset
        // 2*bytesPerRow, and destination row 2 comes from offset 0.
        for (int row = 0; row < height; row++)
        {
            int sourceOffset = (height - 1 - row) * bytesPerRow;
            int destOffset = row * bytesPerRow;
            Buffer.BlockCopy(bits, sourceOffset, image, destOffset, bytesPerRow);
        }

        // The stride equals bytesPerRow because the rows are tightly packed.
        return new ScreenFrame(image, width, height, bytesPerRow);
    }

    /// <summary>
    /// Capture a rectangular screen region as PNG-encoded bytes.
    /// </summary>
    internal static (byte[] PngData, int Width, int Height) CaptureRect(ScreenRect region)
        => CaptureRect(region, Win32GdiNative.Instance, ConvertHBitmapToPng);

    /// <summary>
    /// Mirrors CaptureRectFrame but hands the HBITMAP to a PNG converter instead of reading raw
    /// bits.
    /// </summary>
    internal static (byte[] PngData, int Width, int Height) CaptureRect(
        ScreenRect region,
        IGdiNative gdi,
        Func<nint, int, int, byte[]> convertToPng)
    {
        ArgumentNullException.ThrowIfNull(gdi);
        ArgumentNullException.ThrowIfNull(convertToPng);

        if (region.IsEmpty) throw new ArgumentException("Capture region must have non-zero area.", nameof(region));
        if (region.Width < 0 || region.Height < 0) throw new ArgumentException("Capture region dimensions must not be negative.", nameof(region));

        var w = region.Width;
        var h = region.Height;

        // Get the DC for the entire virtual screen (desktop).
        nint screenDc  = IntPtr.Zero;
        nint memDc     = IntPtr.Zero;
        nint hBitmap   = IntPtr.Zero;
        nint oldBitmap = IntPtr.Zero;

        try
        {
            screenDc = gdi.GetDC(IntPtr.Zero);
            if (screenDc == IntPtr.Zero) throw new InvalidOperationException("Failed to obtain screen device context.");

            memDc = gdi.CreateCompatibleDC(screenDc);
            if (memDc == IntPtr.Zero) throw new InvalidOperationException("Failed to create compatible memory DC.");

            hBitmap = gdi.CreateCompatibleBitmap(screenDc, w, h);
            if (hBitmap == IntPtr.Zero) throw new InvalidOperationException("Failed to create compatible bitmap.");

            oldBitmap = gdi.SelectObject(memDc, hBitmap);
            EnsureSelectObjectSucceeded(oldBitmap);

            if (!gdi.BitBlt(memDc, 0, 0, w, h, screenDc, region.X, region.Y, SrcCopyCaptureBlt))
                throw new InvalidOperationException("BitBlt failed during screen capture.");

            // IMPORTANT: deselect the bitmap from the memory DC before Image.FromHbitmap
            // (which reads from the HBITMAP handle directly).
            DeselectCaptureBitmapOrThrow(gdi, memDc, ref oldBitmap);

            // The tuple is built inside try, so the handles are released only after convertToPng
            // has finished with hBitmap.
            return (convertToPng(hBitmap, w, h), w, h);
        }
        finally
        {
            ReleaseGdiCaptureResources(gdi, screenDc, memDc, hBitmap, oldBitmap);
        }
    }

    /// <summary>
    /// Capture the visible area of a window, with its rounded corners masked out.
    /// Returns PNG-encoded bytes.
    /// </summary>
    internal static (byte[] PngData, int Width, int Height, string Title) CaptureWindow(nint hwnd)
    {
        if (hwnd == IntPtr.Zero) throw new ArgumentException("Window handle must not be zero.", nameof(hwnd));

        // Uses the DWM visible bounds when available and otherwise falls back to GetWindowRect.
        if (!TryGetVisibleWindowRect(hwnd, out var rect))
            throw new InvalidOperationException($"GetWindowRect failed for handle 0x{hwnd:X}. The window may have been closed.");

        // Border thickness and corner radius both derive from the window's DPI.
        uint dpi = NativeMethods.GetDpiForWindow(hwnd);
        int border = WindowShape.BorderThickness(dpi);

        // RECT edges are converted to origin plus size; for example, Left 100 and Right 900 give
        // width 800.
        var visible = new ScreenRect(rect.Left, rect.Top, rect.Right - rect.Left, rect.Bottom - rect.Top);
        // The interior excludes the border thickness derived from the window DPI, so only the area
        // inside the border is captured.
        var interior = WindowShape.Inset(visible, border);
        if (interior.IsEmpty)
            throw new InvalidOperationException("Window has zero or negative dimensions; it may be minimised.");

        // The radius depends on the DWM corner preference, whether the OS is Windows 11 (build
        // 22000 or later), whether the window is maximised, the DPI and the border.
        int radius = WindowShape.CornerRadius(
            GetCornerPreference(hwnd),
            OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000),
            NativeMethods.IsZoomed(hwnd),
            dpi,
            border);

        // The interior is in screen coordinates, so this captures whatever is on screen there,
        // including anything overlapping the window.
        var frame = CaptureRectFrame(interior);
        // The pixels are copied into a writable array because ApplyCornerMask edits the buffer in
        // place.
        byte[] bgra = frame.Pixels.ToArray();

        WindowShape.ApplyCornerMask(bgra, frame.Width, frame.Height, frame.Stride, radius);
        var maskedFrame = new ScreenFrame(bgra, frame.Width, frame.Height, frame.Stride);

        // A crop covering the full frame simply encodes the whole masked frame.
        byte[] pngData = PngFrameEncoder.EncodeCrop(maskedFrame, new ScreenRect(0, 0, maskedFrame.Width, maskedFrame.Height));
        string title = GetWindowTitle(hwnd);

        return (pngData, maskedFrame.Width, maskedFrame.Height, title);
    }

    /// <summary>
    /// Reads the DWM corner preference for a window, or 0 if it cannot be read.
    /// </summary>
    private static int GetCornerPreference(nint hwnd)
    {
        // DWM attribute 33 = DWMWA_WINDOW_CORNER_PREFERENCE
        if (NativeMethods.DwmGetWindowAttributeInt(hwnd, 33, out int pref, 4) != 0)
            return 0; // DWMWCP_DEFAULT
        return pref;
    }

    internal static bool TryGetVisibleWindowRect(nint hwnd, out NativeMethods.RECT rect)
    {
        // DWMWA_EXTENDED_FRAME_BOUNDS excludes transparent resize borders and the
        // drop shadow from the visible window rectangle.
        int hr = NativeMethods.DwmGetWindowAttribute(hwnd, 9, out rect, Marshal.SizeOf<NativeMethods.RECT>());
        // The DWM rectangle is accepted only when the call succeeded and the rectangle has
        // positive size; otherwise GetWindowRect is used, whose result can include the invisible
        // resize borders.
        if (hr == 0 && rect.Right > rect.Left && rect.Bottom > rect.Top)
            return true;

        return NativeMethods.GetWindowRect(hwnd, out rect);
    }

    internal static string GetWindowTitle(nint hwnd)
    {
        int titleLength = NativeMethods.GetWindowTextLength(hwnd);
        if (titleLength <= 0) return string.Empty;

        // The extra slot holds the terminating null that GetWindowText writes; copied excludes it,
        // so the string is built from exactly copied characters.
        var titleChars = new char[titleLength + 1];
        int copied = NativeMethods.GetWindowText(hwnd, titleChars, titleChars.Length);
        return copied > 0 ? new string(titleChars, 0, copied) : string.Empty;
    }

    internal static void EnsureCompleteScanlineRead(int linesCopied, int expectedHeight)
    {
        // Zero scan lines is reported as outright failure, and any other shortfall reports both
        // counts.
        if (linesCopied == expectedHeight)
            return;

        if (linesCopied == 0)
            throw new InvalidOperationException("GetDIBits failed during raw frame capture.");

        throw new InvalidOperationException($"GetDIBits returned {linesCopied} scan lines; expected {expectedHeight}.");
    }

    private static void EnsureSelectObjectSucceeded(nint selected)
    {
        // SelectObject signals failure with either zero or HGDI_ERROR, so both are rejected.
        if (selected == IntPtr.Zero || selected == NativeMethods.HGDI_ERROR)
            throw new InvalidOperationException("SelectObject failed while selecting the capture bitmap into the memory DC.");
    }

    private static void DeselectCaptureBitmapOrThrow(IGdiNative gdi, nint memDc, ref nint oldBitmap)
    {
        nint selected = gdi.SelectObject(memDc, oldBitmap);
        if (selected == IntPtr.Zero || selected == NativeMethods.HGDI_ERROR)
            throw new InvalidOperationException("SelectObject failed while restoring the stock bitmap into the memory DC.");

        // Zeroing oldBitmap tells ReleaseGdiCaptureResources that the capture bitmap is already
        // out of the DC, so it skips a second restore.
        oldBitmap = IntPtr.Zero;
    }

    private static void ReleaseGdiCaptureResources(IGdiNative gdi, nint screenDc, nint memDc, nint hBitmap, nint oldBitmap)
    {
        // A non-zero oldBitmap means an exception struck between selecting and deselecting, so the
        // capture bitmap may still sit in memDc; bitmapStillSelected stays true only if restoring
        // the old bitmap fails.
        bool bitmapStillSelected = memDc != IntPtr.Zero && oldBitmap != IntPtr.Zero && oldBitmap != NativeMethods.HGDI_ERROR;
        if (bitmapStillSelected)
        {
            nint selected = gdi.SelectObject(memDc, oldBitmap);
            bitmapStillSelected = selected == IntPtr.Zero || selected == NativeMethods.HGDI_ERROR;
        }

        // If the restore failed, the DC is deleted first to release the bitmap it holds, and memDc
        // is zeroed so it is not deleted twice below.
        if (bitmapStillSelected && memDc != IntPtr.Zero)
        {
            gdi.DeleteDC(memDc);
            memDc = IntPtr.Zero;
        }

        if (hBitmap != IntPtr.Zero)
            gdi.DeleteObject(hBitmap);

        if (memDc != IntPtr.Zero)
            gdi.DeleteDC(memDc);

        // Pairs with GetDC(IntPtr.Zero) in the capture methods.
        if (screenDc != IntPtr.Zero)
            gdi.ReleaseDC(IntPtr.Zero, screenDc);
    }

    private static byte[] ConvertHBitmapToPng(nint hBitmap, int width, int height)
    {
        using var image = Image.FromHbitmap(hBitmap);
        // The capacity is the raw 4-bytes-per-pixel size, a presizing hint for the PNG output.
        using var ms = new MemoryStream(width * height * 4);
        image.Save(ms, ImageFormat.Png);
        return ms.ToArray();
    }
}
