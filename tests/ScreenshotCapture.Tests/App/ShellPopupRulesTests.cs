/*
 * Checks the pure selection rules of ShellPopupHider against a fixed list of window snapshots
 * (handle, process id, class name, visibility), and the order of steps in TrayCaptureDismisser.
 * Hiding takes overflow windows from any process plus this process's popups even when hidden;
 * raising takes only this process's visible popups. The dismisser gets its three steps as
 * delegates, so the tests record the order and the wait length without touching real windows.
 */
using ScreenshotCapture.App.Services;
using Xunit;

namespace ScreenshotCapture.Tests.App;

/// <summary>Which Shell windows are hidden or raised around a tray capture.</summary>
public sealed class ShellPopupRulesTests
{
    private const uint Self = 10;
    private const uint Other = 20;

    /// <summary>
    /// The entry with handle 0 and the default entry appear in no result, and neither does the
    /// Notepad window of the same process.
    /// </summary>
    private static readonly ShellWindowSnapshot[] Windows =
    [
        new(1, Other, "NotifyIconOverflowWindow"),
        new(2, Self, "Xaml_WindowedPopupClass", IsVisible: false),
        new(3, Other, "Xaml_WindowedPopupClass"),
        new(4, Self, "Notepad"),
        new(0, Self, "SystemTrayOverflowWindow"),
        default,
        new(5, Self, "Xaml_WindowedPopupClass"),
        new(6, Self, "TopLevelWindowForOverflowXamlIsland", IsVisible: false),
    ];

    [Fact]
    public void Hide_TakesOverflowFromAnyProcessAndOwnPopupsEvenHidden()
    {
        // Window 3 is a popup, but it belongs to another process; 2 and 6 are taken although they
        // are hidden.
        Assert.Equal([1, 2, 5, 6], ShellPopupHider.SelectWindowsToHide(Windows, Self));
    }

    [Fact]
    public void Overflow_TakesOnlyOverflowClassesFromAnyProcess()
    {
        Assert.Equal([1, 6], ShellPopupHider.SelectOverflowWindows(Windows));
    }

    [Fact]
    public void Raise_TakesOnlyOwnVisiblePopups()
    {
        // Window 2 is skipped because it is hidden, and window 3 because it belongs to another
        // process.
        Assert.Equal([5], ShellPopupHider.SelectSameProcessPopupsToRaise(Windows, Self));
    }

    [Fact]
    public async Task Dismiss_HidesMenuThenShellPopups_ThenWaitsTheSettleDelay()
    {
        var calls = new List<string>();
        // The delegates hide the tray menu, hide the Shell popups and wait; here they only record
        // what they were called with.
        var dismisser = new TrayCaptureDismisser(
            () => calls.Add("menu"),
            () => calls.Add("popups"),
            (delay, _) => { calls.Add($"wait {delay.TotalMilliseconds}"); return Task.CompletedTask; });

        await dismisser.DismissAsync(CancellationToken.None);

        // The menu is hidden before the popups, and the 400 ms settle wait comes last.
        Assert.Equal(["menu", "popups", "wait 400"], calls);
    }

    [Fact]
    public async Task Dismiss_AlreadyCancelledHidesNothing()
    {
        var hidden = false;
        var dismisser = new TrayCaptureDismisser(() => hidden = true, () => hidden = true, (_, _) => Task.CompletedTask);

        // A token that is already cancelled makes DismissAsync throw before either hide step runs.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => dismisser.DismissAsync(new CancellationToken(canceled: true)));
        Assert.False(hidden);
    }
}
