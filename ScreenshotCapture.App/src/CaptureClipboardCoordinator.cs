using ScreenshotCapture.Core.Models;

namespace ScreenshotCapture.App;

/// <summary>
/// Orders the editor and the clipboard copy of a capture, and keeps copy failures from
/// escaping.
/// </summary>
internal static class CaptureClipboardCoordinator
{
    /// <summary>Whether captures and edits are copied to the clipboard automatically.</summary>
    public static bool ShouldAutoCopy(AppSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        return settings.AutoCopyToClipboardOnEdit;
    }

    /// <summary>
    /// Presents the editor first, then copies only when <paramref name="autoCopy"/> is set.
    /// </summary>
    public static async Task PresentEditorThenMaybeCopyAsync(
        bool autoCopy,
        Func<Task> presentEditorAsync,
        Func<Task> copyAsync)
    {
        ArgumentNullException.ThrowIfNull(presentEditorAsync);
        ArgumentNullException.ThrowIfNull(copyAsync);

        await presentEditorAsync();
        if (autoCopy)
        {
            await copyAsync();
        }
    }

    /// <summary>Runs the copy; a failure is passed to <paramref name="onError"/>, never thrown.</summary>
    public static async Task CopySafelyAsync(Func<Task> copy, Action<Exception> onError)
    {
        ArgumentNullException.ThrowIfNull(copy);
        ArgumentNullException.ThrowIfNull(onError);

        try
        {
            await copy();
        }
        catch (Exception ex)
        {
            onError(ex);
        }
    }

    /// <summary>The user's own Copy: runs whatever the auto-copy setting says.</summary>
    public static Task ExplicitCopyAsync(Func<Task> copy)
    {
        ArgumentNullException.ThrowIfNull(copy);
        return copy();
    }
}
