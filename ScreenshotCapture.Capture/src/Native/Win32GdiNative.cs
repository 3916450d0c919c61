/*
 * Implements IGdiNative by passing every argument unchanged to the matching NativeMethods import,
 * with no checks or error handling of its own.
 */
namespace ScreenshotCapture.Capture.Native;

/// <summary>
/// Forwards each GDI call to the real Win32 import.
/// </summary>
internal sealed class Win32GdiNative : IGdiNative
{
    /// <summary>
    /// The private constructor makes this shared instance the only one.
    /// </summary>
    public static readonly Win32GdiNative Instance = new();

    private Win32GdiNative()
    {
    }

    public nint GetDC(nint hWnd) => NativeMethods.GetDC(hWnd);

    public nint CreateCompatibleDC(nint hdc) => NativeMethods.CreateCompatibleDC(hdc);

    public nint CreateCompatibleBitmap(nint hdc, int width, int height) => NativeMethods.CreateCompatibleBitmap(hdc, width, height);

    public nint SelectObject(nint hdc, nint hObject) => NativeMethods.SelectObject(hdc, hObject);

    public bool BitBlt(nint hdcDest, int xDest, int yDest, int width, int height, nint hdcSrc, int xSrc, int ySrc, int rop)
        => NativeMethods.BitBlt(hdcDest, xDest, yDest, width, height, hdcSrc, xSrc, ySrc, rop);

    public int GetDIBits(nint hdc, nint hBitmap, uint startScan, uint scanLines, byte[] bits, ref NativeMethods.BITMAPINFO bmi, uint usage)
        => NativeMethods.GetDIBits(hdc, hBitmap, startScan, scanLines, bits, ref bmi, usage);

    public bool DeleteObject(nint hObject) => NativeMethods.DeleteObject(hObject);

    public bool DeleteDC(nint hdc) => NativeMethods.DeleteDC(hdc);

    public int ReleaseDC(nint hWnd, nint hdc) => NativeMethods.ReleaseDC(hWnd, hdc);
}
