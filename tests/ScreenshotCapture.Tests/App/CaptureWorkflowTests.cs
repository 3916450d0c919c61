using ScreenshotCapture.App;
using ScreenshotCapture.Core.Enums;
using ScreenshotCapture.Core.Models;
using Xunit;

namespace ScreenshotCapture.Tests.App;

/// <summary>The pieces App's capture workflow is built from.</summary>
public sealed class CaptureWorkflowTests
{
    [Fact]
    public async Task Coordinator_DropsRequestsWhileOneRuns_AndAdmitsAfterwards()
    {
        using var coordinator = new CaptureWorkflowCoordinator();
        var release = new TaskCompletionSource();
        Task<bool> first = coordinator.TryRunAsync(_ => release.Task);

        var droppedRan = false;
        Assert.False(await coordinator.TryRunAsync(_ => { droppedRan = true; return Task.CompletedTask; }));
        Assert.False(droppedRan);

        release.SetResult();
        Assert.True(await first);
        Assert.True(await coordinator.TryRunAsync(_ => Task.CompletedTask));
    }

    [Fact]
    public async Task Coordinator_FailedWorkflowPropagatesAndFreesTheGate()
    {
        using var coordinator = new CaptureWorkflowCoordinator();
        await Assert.ThrowsAsync<InvalidOperationException>(
            () => coordinator.TryRunAsync(_ => throw new InvalidOperationException()));
        Assert.True(await coordinator.TryRunAsync(_ => Task.CompletedTask));
    }

    [Fact]
    public async Task Coordinator_DisposeCancelsTheRunningWorkflow()
    {
        var coordinator = new CaptureWorkflowCoordinator();
        var release = new TaskCompletionSource();
        CancellationToken token = default;
        Task<bool> run = coordinator.TryRunAsync(ct => { token = ct; return release.Task; });

        coordinator.Dispose();

        Assert.True(token.IsCancellationRequested);
        release.SetResult();
        await run;
    }

    [Fact]
    public void Timing_LineHasTheModeAndEachStageInOrder()
    {
        var timing = new CaptureTiming(CaptureMode.Window);
        timing.Mark("request_received");
        timing.Mark("workflow_complete");

        Assert.Matches(
            @"^Capture timing: mode=Window request_received=\d+ms workflow_complete=\d+ms$",
            timing.Complete());
    }

    [Theory]
    [InlineData(true, "editor copy")]
    [InlineData(false, "editor")]
    public async Task Clipboard_EditorComesFirst_CopyOnlyWithAutoCopy(bool autoCopy, string expected)
    {
        var calls = new List<string>();
        await CaptureClipboardCoordinator.PresentEditorThenMaybeCopyAsync(
            autoCopy,
            async () => { await Task.Yield(); calls.Add("editor"); },
            () => { calls.Add("copy"); return Task.CompletedTask; });

        Assert.Equal(expected, string.Join(" ", calls));
    }

    [Fact]
    public async Task Clipboard_FailedCopyIsReportedNotThrown()
    {
        var failure = new IOException("clipboard locked");
        Exception? reported = null;

        await CaptureClipboardCoordinator.CopySafelyAsync(
            () => Task.FromException(failure), ex => reported = ex);

        Assert.Same(failure, reported);
    }

    [Fact]
    public void RegionSelection_CancelClosesTheWindowBeforeCancellingTheSelection()
    {
        using var cts = new CancellationTokenSource();
        var selection = new TaskCompletionSource<ScreenRect?>();
        Action? afterClosed = null;
        using CancellationTokenRegistration registration =
            RegionSelectionCancellation.Link(cts.Token, selection, after => afterClosed = after);
        Assert.Null(afterClosed);

        cts.Cancel();

        Assert.NotNull(afterClosed);
        Assert.False(selection.Task.IsCompleted);
        afterClosed!();
        Assert.True(selection.Task.IsCanceled);
    }

    [Fact]
    public void RegionSelection_AlreadyCancelledTokenClosesAndCancelsDuringLink()
    {
        var selection = new TaskCompletionSource<ScreenRect?>();
        var closed = false;

        using CancellationTokenRegistration registration = RegionSelectionCancellation.Link(
            new CancellationToken(canceled: true), selection, after => { closed = true; after(); });

        Assert.True(closed);
        Assert.True(selection.Task.IsCanceled);
    }
}
