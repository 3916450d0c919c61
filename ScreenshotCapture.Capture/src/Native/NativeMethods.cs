/*
 * Declares the user32, gdi32 and dwmapi entry points that screen and window capture call, along
 * with the Win32 structures and callback types they take. The structs use sequential layout so
 * their fields match the native memory order. GetWindowRect and BitBlt set SetLastError, so
 * Marshal.GetLastWin32Error holds their failure code. Device contexts and bitmaps from these calls
 * are native resources that the caller must release with the matching release call.
 */
using System.Runtime.InteropServices;

namespace ScreenshotCapture.Capture.Native;

/// <summary>
/// The user32, gdi32 and dwmapi imports used for screen and window capture.
/// </summary>
public static class NativeMethods
{
    /// <summary>
    /// BI_RGB means uncompressed pixels; DIB_RGB_COLORS tells GetDIBits the colour table holds
    /// literal RGB values.
    /// </summary>
    public const uint BI_RGB = 0;
    public const uint DIB_RGB_COLORS = 0;

    /// <summary>The error value SelectObject can return, (HGDIOBJ)-1.</summary>
    public const nint HGDI_ERROR = -1;

    /// <summary>
    /// The callback returns true to continue enumerating and false to stop.
    /// </summary>
    public delegate bool EnumWindowsProc(nint hWnd, nint lParam);

    public delegate bool MonitorEnumProc(nint hMonitor, nint hdcMonitor, nint lprcMonitor, nint dwData);

    /// <summary>
    /// Right and Bottom are exclusive, so width is Right - Left.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    /// <summary>
    /// biSize must hold the size of this header, 40 bytes; a negative biHeight requests top-down
    /// rows, a positive one bottom-up.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct BITMAPINFOHEADER
    {
        public int biSize;
        public int biWidth;
        public int biHeight;
        public ushort biPlanes;
        public ushort biBitCount;
        public uint biCompression;
        public uint biSizeImage;
        public int biXPelsPerMeter;
        public int biYPelsPerMeter;
        public uint biClrUsed;
        public uint biClrImportant;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BITMAPINFO
    {
        public BITMAPINFOHEADER bmiHeader;

        /// <summary>One RGBQUAD; 32-bit BI_RGB bitmaps have no colour table.</summary>
        public uint bmiColors;
    }

    [DllImport("user32.dll")]
    public static extern int GetSystemMetrics(int nIndex);

    /// <summary>
    /// Makes the whole process DPI aware, so later coordinates are physical pixels rather than
    /// scaled ones.
    /// </summary>
    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool SetProcessDPIAware();

    [DllImport("user32.dll")]
    public static extern uint GetDpiForWindow(nint hwnd);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool IsZoomed(nint hWnd);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool GetWindowRect(nint hWnd, out RECT lpRect);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern int GetWindowTextLength(nint hWnd);

    /// <summary>
    /// The buffer needs room for the terminating null, so it takes length + 1 chars; the return is
    /// the count copied.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern int GetWindowText(nint hWnd, [Out] char[] lpString, int nMaxCount);

    [DllImport("user32.dll")]
    public static extern nint GetDesktopWindow();

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, nint lParam);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool IsWindowVisible(nint hWnd);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool EnumDisplayMonitors(nint hdc, nint lprcClip, MonitorEnumProc lpfnEnum, nint dwData);

    [DllImport("user32.dll")]
    public static extern nint GetForegroundWindow();

    /// <summary>
    /// A DC from GetDC goes back through ReleaseDC, whereas one from CreateCompatibleDC is freed
    /// with DeleteDC; GetDC(0) gives the whole screen.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern nint GetDC(nint hWnd);

    [DllImport("user32.dll")]
    public static extern int ReleaseDC(nint hWnd, nint hDC);

    /// <summary>
    /// Returns an HRESULT, 0 on success; cbAttribute must be the size of the out value, 16 bytes
    /// for RECT.
    /// </summary>
    [DllImport("dwmapi.dll")]
    public static extern int DwmGetWindowAttribute(nint hwnd, int dwAttribute, out RECT pvAttribute, int cbAttribute);

    /// <summary>
    /// Same entry point, declared a second time for attributes that return one int, where
    /// cbAttribute is 4.
    /// </summary>
    [DllImport("dwmapi.dll", EntryPoint = "DwmGetWindowAttribute")]
    public static extern int DwmGetWindowAttributeInt(nint hwnd, int dwAttribute, out int pvAttribute, int cbAttribute);

    [DllImport("gdi32.dll")]
    public static extern nint CreateCompatibleDC(nint hdc);

    [DllImport("gdi32.dll")]
    public static extern nint CreateCompatibleBitmap(nint hdc, int cx, int cy);

    /// <summary>
    /// Returns the object previously selected, which has to be selected back before the new one is
    /// deleted; it returns zero or HGDI_ERROR on failure.
    /// </summary>
    [DllImport("gdi32.dll")]
    public static extern nint SelectObject(nint hdc, nint h);

    [DllImport("gdi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool BitBlt(nint hdc, int x, int y, int cx, int cy, nint hdcSrc, int x1, int y1, int rop);

    /// <summary>
    /// Returns the number of scan lines copied, or 0 on failure.
    /// </summary>
    [DllImport("gdi32.dll")]
    public static extern int GetDIBits(nint hdc, nint hbm, uint start, uint cLines, byte[] lpvBits, ref BITMAPINFO lpbmi, uint usage);

    [DllImport("gdi32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool DeleteObject(nint ho);

    [DllImport("gdi32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool DeleteDC(nint hdc);
}
