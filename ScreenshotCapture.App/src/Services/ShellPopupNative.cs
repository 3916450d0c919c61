using System.Collections.Generic;

namespace ScreenshotCapture.App.Services
{
    /// <summary>
    /// Win32 access for <see cref="ShellPopupHider"/>.
    /// </summary>
    internal static class ShellPopupNative
    {
        /// <summary>
        /// Hides the Shell popups that could cover the capture: this process's
        /// menu popups and the notification-bar island, wherever it is hosted.
        /// </summary>
        internal static void HideCaptureBlockingPopups()
        {
            // One snapshot is taken and then acted on. A popup that opens after enumeration is not
            // hidden.
            var current = EnumerateTopLevelWindows();
            var currentProcessId = ShellNative.GetCurrentProcessId();

            foreach (var handle in ShellPopupHider.SelectWindowsToHide(current, currentProcessId))
            {
                ShellNative.ShowWindow(handle, ShellNative.SwHide);
            }
        }

        /// <summary>
        /// Hides just the overflow popup, keeping the context menu open.
        /// </summary>
        internal static void HideOverflowFlyouts()
        {
            var snapshots = EnumerateTopLevelWindows();

            foreach (var handle in ShellPopupHider.SelectOverflowWindows(snapshots))
            {
                ShellNative.ShowWindow(handle, ShellNative.SwHide);
            }
        }

        /// <summary>
        /// The scale of the highest-DPI monitor attached to the desktop, read
        /// from the monitors themselves so it needs no running window.
        /// </summary>
        internal static double GetMaxMonitorScale()
        {
            var dpis = new List<uint>();
            var enumProc = new ShellNative.MonitorEnumProc((hMonitor, _, _, _) =>
            {
                if (hMonitor == nint.Zero)
                {
                    return true;
                }

                // A return of 0 is S_OK. A monitor that fails or reports zero DPI is left out, so
                // the list can be empty when no monitor answers.
                if (ShellNative.GetDpiForMonitor(hMonitor, ShellNative.MdtEffectiveDpi, out var dpiX, out _) == 0
                    && dpiX > 0)
                {
                    dpis.Add(dpiX);
                }

                return true;
            });

            // EnumDisplayMonitors runs the callback synchronously, so dpis is complete when it
            // returns.
            ShellNative.EnumDisplayMonitors(nint.Zero, nint.Zero, enumProc, nint.Zero);
            return TrayMenuLayout.MaxScaleFromEffectiveDpis(dpis);
        }

        /// <summary>
        /// Keeps the open tray menu on top of any Shell popup that landed above
        /// it, without closing it. The overflow popups are hidden first, then
        /// this process's visible popups are raised.
        /// </summary>
        internal static void BringTrayMenuToFront()
        {
            // The same snapshot feeds both passes. Their class sets are disjoint, so hiding the
            // overflow never removes a window from the raise list.
            var snapshots = EnumerateTopLevelWindows();
            var currentProcessId = ShellNative.GetCurrentProcessId();

            // The notification-bar island can be served out of a process this one
            // does not own, so it is matched by class alone and hidden; the context
            // menu's own window is left untouched.
            foreach (var handle in ShellPopupHider.SelectOverflowWindows(snapshots))
            {
                ShellNative.ShowWindow(handle, ShellNative.SwHide);
            }

            foreach (var handle in ShellPopupHider.SelectSameProcessPopupsToRaise(snapshots, currentProcessId))
            {
                RaiseWindow(handle);
            }
        }

        internal static List<ShellWindowSnapshot> EnumerateTopLevelWindows()
        {
            var windows = new List<ShellWindowSnapshot>();
            // The buffer is reused for every window. Each name is copied using the returned
            // length, so characters left over from a longer earlier name never leak in.
            var buffer = new char[256];
            var enumProc = new ShellNative.EnumWindowsProc((hWnd, _) =>
            {
                var length = ShellNative.GetClassName(hWnd, buffer, buffer.Length);
                // Zero means GetClassName failed, for example on a window destroyed during
                // enumeration. Returning true keeps the enumeration going.
                if (length <= 0)
                {
                    return true;
                }

                var className = new string(buffer, 0, length);
                ShellNative.GetWindowThreadProcessId(hWnd, out var processId);
                var visible = ShellNative.IsWindowVisible(hWnd);

                windows.Add(new ShellWindowSnapshot(hWnd, processId, className, visible));
                return true;
            });

            ShellNative.EnumWindows(enumProc, nint.Zero);
            return windows;
        }

        /// <summary>
        /// Raises a window above whatever is currently in front of it.
        /// The input queues are briefly attached to the foreground thread so
        /// the raise is not treated as focus stealing.
        /// </summary>
        private static void RaiseWindow(nint hwnd)
        {
            var foreground = ShellNative.GetForegroundWindow();
            var currentThread = ShellNative.GetCurrentThreadId();
            var foregroundThread = 0u;
            var attached = false;

            // No attach is needed when nothing is foreground or the target is already foreground.
            if (foreground != nint.Zero && foreground != hwnd)
            {
                foregroundThread = ShellNative.GetWindowThreadProcessId(foreground, out _);
                // A thread cannot attach to itself, so the same-thread case is skipped.
                if (foregroundThread != 0 && foregroundThread != currentThread)
                {
                    attached = ShellNative.AttachThreadInput(foregroundThread, currentThread, true);
                }
            }

            try
            {
                // HWND_TOPMOST with NoMove|NoSize changes only z-order. The window stays topmost
                // afterwards.
                ShellNative.SetWindowPos(
                    hwnd,
                    ShellNative.HwndTopMost,
                    0,
                    0,
                    0,
                    0,
                    ShellNative.SwpNoMove | ShellNative.SwpNoSize);
                ShellNative.BringWindowToTop(hwnd);
                ShellNative.SetForegroundWindow(hwnd);
            }
            finally
            {
                // Detach only if the attach succeeded. Doing it in finally keeps the input queues
                // from staying joined if a call throws.
                if (attached)
                {
                    ShellNative.AttachThreadInput(foregroundThread, currentThread, false);
                }
            }
        }
    }
}
