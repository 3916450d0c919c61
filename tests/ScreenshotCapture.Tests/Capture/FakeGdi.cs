using ScreenshotCapture.Capture.Native;

namespace ScreenshotCapture.Tests.Capture;

/// <summary>
/// Plays GDI over a small screen: it tracks live handles, fails the step named by failAt, and like
/// GDI will not delete or read a bitmap that is still selected into a DC.
/// </summary>
internal sealed class FakeGdi(string? failAt = null, int screenWidth = 4, int screenHeight = 3) : IGdiNative
{
    private const nint ScreenDc = 1, MemDc = 2, CaptureBitmap = 3, StockBitmap = 4;
    private readonly byte[] _screen = Pixels(0, 0, screenWidth, screenHeight);
    private nint _selected = StockBitmap;
    private int _selects;

    public HashSet<nint> Live { get; } = [];

    public byte[] Bits { get; private set; } = [];

    public bool BitmapSelected => _selected == CaptureBitmap && Live.Contains(MemDc);

    /// <summary>Top-down BGRA rows where pixel (x, y) is B = 10 + x, G = 20 + y, R = 9, A = 255.</summary>
    public static byte[] Pixels(int x0, int y0, int width, int height, int stride = 0)
    {
        stride = Math.Max(stride, width * 4);
        var bytes = new byte[stride * height];
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
                new byte[] { (byte)(10 + x0 + x), (byte)(20 + y0 + y), 9, 255 }.CopyTo(bytes, (y * stride) + (x * 4));
        return bytes;
    }

    public nint GetDC(nint hWnd) => Open(ScreenDc, "GetDC");

    public nint CreateCompatibleDC(nint hdc) => Open(MemDc, "CreateCompatibleDC");

    public nint CreateCompatibleBitmap(nint hdc, int width, int height)
    {
        Bits = new byte[width * height * 4];
        return Open(CaptureBitmap, "CreateCompatibleBitmap");
    }

    public nint SelectObject(nint hdc, nint hObject)
    {
        // "SelectObject" fails the first select, "Deselect" every later one.
        if (failAt == (_selects++ == 0 ? "SelectObject" : "Deselect"))
            return 0;
        (_selected, hObject) = (hObject, _selected);
        return hObject;
    }

    public bool BitBlt(nint hdcDest, int xDest, int yDest, int width, int height, nint hdcSrc, int xSrc, int ySrc, int rop)
    {
        if (failAt == "BitBlt" || !BitmapSelected || hdcSrc != ScreenDc)
            return false;
        for (int row = 0; row < height; row++)
            Array.Copy(_screen, (((ySrc + row) * screenWidth) + xSrc) * 4, Bits, row * width * 4, width * 4);
        return true;
    }

    public int GetDIBits(nint hdc, nint hBitmap, uint startScan, uint scanLines, byte[] bits, ref NativeMethods.BITMAPINFO bmi, uint usage)
    {
        if (BitmapSelected)
            return 0;
        // A positive biHeight asks for bottom-up rows.
        int height = bmi.bmiHeader.biHeight, stride = bmi.bmiHeader.biWidth * 4;
        for (int row = 0; row < height; row++)
            Array.Copy(Bits, row * stride, bits, (height - 1 - row) * stride, stride);
        return failAt == "GetDIBits" ? height - 1 : height;
    }

    public bool DeleteObject(nint hObject) => !BitmapSelected && Live.Remove(hObject);

    public bool DeleteDC(nint hdc) => Live.Remove(hdc);

    public int ReleaseDC(nint hWnd, nint hdc) => Live.Remove(hdc) ? 1 : 0;

    private nint Open(nint handle, string step)
    {
        if (failAt == step)
            return 0;
        Live.Add(handle);
        return handle;
    }
}
