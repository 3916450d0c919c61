using ScreenshotCapture.Core.Models;

namespace ScreenshotCapture.App;

/// <summary>
/// Links a capture's cancellation to the region-selection overlay: the overlay is closed first,
/// and only then is the selection cancelled, so the caller finishes after the close.
/// </summary>
internal static class RegionSelectionCancellation
{
    /// <summary>
    /// On cancellation calls <paramref name="closeWindow"/> with a callback that cancels
    /// <paramref name="source"/>. A token already cancelled runs this during Link. Dispose the
    /// returned registration once the selection is over.
    /// </summary>
    public static CancellationTokenRegistration Link(
        CancellationToken cancellationToken,
        TaskCompletionSource<ScreenRect?> source,
        Action<Action> closeWindow)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(closeWindow);

        return cancellationToken.Register(
            () => closeWindow(() => source.TrySetCanceled(cancellationToken)));
    }
}
