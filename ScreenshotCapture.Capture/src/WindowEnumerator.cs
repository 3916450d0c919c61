/*
 * Lists the top-level windows that can be offered for capture and reports monitor geometry.
 * GetVisibleWindows walks EnumWindows and keeps windows that are visible, not the desktop or the
 * excluded handle, at least 50 pixels in each visible dimension, and titled. The callback returns
 * true in every branch, so enumeration always covers all windows, and results keep EnumWindows
 * order. The rectangle and title helpers are shared with ScreenCapture, so listed bounds match
 * what window capture measures.
 */
using System.Runtime.InteropServices;
using ScreenshotCapture.Capture.Native;
using ScreenshotCapture.Core.Models;

namespace ScreenshotCapture.Capture;

public static class WindowEnumerator
{
    /// <summary>
    /// Applies to width and height separately; for example, a 49x600 window is skipped.
    /// </summary>
    private const int MIN_WINDOW_SIZE = 50;

    public static List<WindowInfo> GetVisibleWindows(nint? excludeHandle = null)
    {
        var desktopHwnd = NativeMethods.GetDesktopWindow();
        var windows = new List<WindowInfo>();
        NativeMethods.EnumWindows(
            (nint hwnd, nint _) =>
            {
                if (hwnd == desktopHwnd)
                    return true;
                if (excludeHandle.HasValue && hwnd == excludeHandle.Value)
                    return true;
                if (!NativeMethods.IsWindowVisible(hwnd))
                    return true;
                // Windows whose bounds cannot be read are skipped silently rather than failing the
                // whole listing.
                if (!ScreenCapture.TryGetVisibleWindowRect(hwnd, out var rect))
                    return true;

                var w = rect.Right - rect.Left;
                var h = rect.Bottom - rect.Top;
                if (w < MIN_WINDOW_SIZE || h < MIN_WINDOW_SIZE)
                    return true;

                var title = ScreenCapture.GetWindowTitle(hwnd);
                // Untitled or whitespace-only titles are excluded, which drops many hidden helper
                // windows.
                if (string.IsNullOrWhiteSpace(title))
                    return true;

                windows.Add(new WindowInfo(
                    hwnd,
                    new ScreenRect(rect.Left, rect.Top, w, h), title));

                return true;
            },
            IntPtr.Zero);

        return windows;
    }

    /// <summary>
    /// Returns the bounding box of all monitors without checking for zero size, and it can include
    /// areas not covered by any monitor.
    /// </summary>
    public static ScreenRect GetVirtualScreenBounds()
    {
        int x = NativeMethods.GetSystemMetrics(76);
        int y = NativeMethods.GetSystemMetrics(77);
        int w = NativeMethods.GetSystemMetrics(78);
        int h = NativeMethods.GetSystemMetrics(79);

        return new ScreenRect(x, y, w, h);
    }

    /// <summary>
    /// Desktop bounds for every monitor. Uses EnumDisplayMonitors so
    /// interior gaps between monitors are excluded.
    /// </summary>
    public static IReadOnlyList<ScreenRect> GetMonitorBounds()
    {
        var monitors = new List<ScreenRect>();
        // The delegate is held in a local for the duration of the synchronous EnumDisplayMonitors
        // call.
        var proc = new NativeMethods.MonitorEnumProc((hMonitor, hdc, lprcMonitor, data) =>
        {
            // A null rectangle pointer is skipped while enumeration continues.
            if (lprcMonitor == IntPtr.Zero) return true;
            var rect = Marshal.PtrToStructure<NativeMethods.RECT>(lprcMonitor);
            int w = rect.Right - rect.Left;
            int h = rect.Bottom - rect.Top;
            if (w > 0 && h > 0)
                monitors.Add(new ScreenRect(rect.Left, rect.Top, w, h));
            return true;
        });

        NativeMethods.EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, proc, IntPtr.Zero);
        return monitors;
    }
}
