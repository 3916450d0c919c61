using System.Collections.Generic;

namespace ScreenshotCapture.App.Services
{
    /// <summary>
    /// Decides which top-level Shell windows would obscure a monitor capture.
    /// Pure so it can be tested without Win32 or Shell state.
    /// </summary>
    internal static class ShellPopupHider
    {
        /// <summary>
        /// Single-instance classes that belong to the Shell no matter which
        /// process created them. The tray overflow hosts the notification
        /// partner area (Windows 10) and the notification-bar island
        /// (Windows 11), so it is the window seen covering the capture.
        /// </summary>
        internal static readonly HashSet<string> GlobalPopupClasses = new(StringComparer.Ordinal)
        {
            "NotifyIconOverflowWindow",            // Windows 10 tray overflow
            "TopLevelWindowForOverflowXamlIsland", // Windows 11 notification bar island
            "SystemTrayOverflowWindow",            // Windows 11 build variant
        };

        /// <summary>
        /// Popup framework used for the right-click context menu and the
        /// tooltips. These are constrained to this process.
        /// </summary>
        internal static readonly HashSet<string> SameProcessPopupClasses = new(StringComparer.Ordinal)
        {
            "Xaml_WindowedPopupClass",
        };

        /// <summary>
        /// Returns matching handles in enumeration order. Global classes match in any process; the
        /// popup class matches only when owned by currentProcessId. Visibility is not checked, so
        /// windows that are already hidden are returned too.
        /// </summary>
        internal static IReadOnlyList<nint> SelectWindowsToHide(
            IEnumerable<ShellWindowSnapshot> windows,
            uint currentProcessId)
        {
            ArgumentNullException.ThrowIfNull(windows);

            var matches = new List<nint>();
            foreach (var window in windows)
            {
                // A default snapshot has a zero handle and a null class name, so such entries are
                // skipped instead of throwing.
                if (window.Handle == nint.Zero || string.IsNullOrEmpty(window.ClassName))
                {
                    continue;
                }

                // The else-if means a handle can be added at most once, even if the two class sets
                // ever overlap.
                if (GlobalPopupClasses.Contains(window.ClassName))
                {
                    matches.Add(window.Handle);
                }
                else if (window.ProcessId == currentProcessId
                         && SameProcessPopupClasses.Contains(window.ClassName))
                {
                    matches.Add(window.Handle);
                }
            }

            return matches;
        }

        /// <summary>
        /// Windows 11 can serve the notification-bar island out of a Shell
        /// process that does not belong to this one, so matching on process id
        /// alone leaves its overflow covering a capture taken from that app.
        /// These single-instance Shell classes have no business over a
        /// user-initiated capture, and carry none of the tray menu's content.
        /// </summary>
        internal static IReadOnlyList<nint> SelectOverflowWindows(
            IEnumerable<ShellWindowSnapshot> windows)
        {
            ArgumentNullException.ThrowIfNull(windows);

            var matches = new List<nint>();
            foreach (var window in windows)
            {
                if (window.Handle == nint.Zero || string.IsNullOrEmpty(window.ClassName))
                {
                    continue;
                }

                // There is no process check here, because the island can live in a Shell process
                // other than this one.
                if (GlobalPopupClasses.Contains(window.ClassName))
                {
                    matches.Add(window.Handle);
                }
            }

            return matches;
        }

        /// <summary>
        /// The tray menu is a visible Xaml_WindowedPopupClass window owned by
        /// this process. Raising it back is safe because the caller has already
        /// hidden the overflow, so nothing of the notification island gets captured.
        /// </summary>
        internal static IReadOnlyList<nint> SelectSameProcessPopupsToRaise(
            IEnumerable<ShellWindowSnapshot> windows,
            uint currentProcessId)
        {
            ArgumentNullException.ThrowIfNull(windows);

            var matches = new List<nint>();
            foreach (var window in windows)
            {
                // Only visible popups are raised. A popup of this process that is already hidden
                // is left as it is.
                if (window.Handle == nint.Zero
                    || !window.IsVisible
                    || string.IsNullOrEmpty(window.ClassName))
                {
                    continue;
                }

                if (window.ProcessId == currentProcessId
                    && SameProcessPopupClasses.Contains(window.ClassName))
                {
                    matches.Add(window.Handle);
                }
            }

            return matches;
        }
    }
}
