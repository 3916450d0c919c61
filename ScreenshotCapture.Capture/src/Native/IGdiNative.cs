namespace ScreenshotCapture.Capture.Native;

/// <summary>
/// The GDI calls a capture makes, behind an interface so the capture steps can run against a test double.
/// </summary>
internal interface IGdiNative
{
    nint GetDC(nint hWnd);

    nint CreateCompatibleDC(nint hdc);

    nint CreateCompatibleBitmap(nint hdc, int width, int height);

    nint SelectObject(nint hdc, nint hObject);

    bool BitBlt(nint hdcDest, int xDest, int yDest, int width, int height, nint hdcSrc, int xSrc, int ySrc, int rop);

    int GetDIBits(nint hdc, nint hBitmap, uint startScan, uint scanLines, byte[] bits, ref NativeMethods.BITMAPINFO bmi, uint usage);

    bool DeleteObject(nint hObject);

    bool DeleteDC(nint hdc);

    int ReleaseDC(nint hWnd, nint hdc);
}
