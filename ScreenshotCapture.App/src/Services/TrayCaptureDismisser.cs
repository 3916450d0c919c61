using System;
using System.Threading;
using System.Threading.Tasks;

namespace ScreenshotCapture.App.Services
{
    /// <summary>
    /// Withdraws every surface a tray capture could photograph before the
    /// capture begins, then waits for the desktop to repaint.
    /// </summary>
    /// <remarks>
    /// The rule is hide before dispatch, not after: a window hidden once the
    /// capture has started can still be photographed.
    ///
    /// The Shell tears its popups down asynchronously, so a hide that returns
    /// with the window still alive is not clearance. The final delay gives
    /// that teardown time to complete before the capture begins.
    /// </remarks>
    internal sealed class TrayCaptureDismisser
    {
        /// <summary>
        /// How long the dismissal waits for the overflow flyout's asynchronous
        /// teardown and the resulting relayout.
        /// </summary>
        internal static readonly TimeSpan SettleDelay = TimeSpan.FromMilliseconds(400);

        private readonly Action _hideAppMenu;
        private readonly Action _hideShellPopups;
        private readonly Func<TimeSpan, CancellationToken, Task> _delay;

        internal TrayCaptureDismisser(
            Action hideAppMenu,
            Action hideShellPopups,
            Func<TimeSpan, CancellationToken, Task>? delay = null)
        {
            ArgumentNullException.ThrowIfNull(hideAppMenu);
            ArgumentNullException.ThrowIfNull(hideShellPopups);

            _hideAppMenu = hideAppMenu;
            _hideShellPopups = hideShellPopups;
            // The delay is injectable so tests can skip the real 400 ms wait.
            _delay = delay ?? ((duration, token) => Task.Delay(duration, token));
        }

        /// <summary>
        /// Withdraws the app menu and the Shell popups, then waits
        /// <see cref="SettleDelay"/>.
        /// </summary>
        internal async Task DismissAsync(CancellationToken cancellationToken)
        {
            // If cancellation is already requested, nothing is hidden.
            cancellationToken.ThrowIfCancellationRequested();

            // Both hides finish before the delay starts, so the whole SettleDelay is available for
            // the teardown of both.
            _hideAppMenu();
            _hideShellPopups();

            // Cancellation during the wait throws after the windows are hidden, and they are not
            // restored. With ConfigureAwait(false), the caller may resume off the UI thread.
            await _delay(SettleDelay, cancellationToken).ConfigureAwait(false);
        }
    }
}
