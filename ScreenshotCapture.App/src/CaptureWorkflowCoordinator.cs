namespace ScreenshotCapture.App;

/// <summary>
/// Admits one capture workflow at a time. A request that arrives while one runs is dropped,
/// not queued. <see cref="Dispose"/> cancels the token handed to the workflows at shutdown.
/// </summary>
internal sealed class CaptureWorkflowCoordinator : IDisposable
{
    private readonly CancellationTokenSource _shutdown = new();
    private int _running;

    /// <summary>
    /// Runs the workflow unless another is running; false means it was not run.
    /// </summary>
    public async Task<bool> TryRunAsync(Func<CancellationToken, Task> workflow)
    {
        ArgumentNullException.ThrowIfNull(workflow);

        if (Interlocked.CompareExchange(ref _running, 1, 0) != 0)
        {
            return false;
        }

        try
        {
            await workflow(_shutdown.Token);
            return true;
        }
        finally
        {
            Volatile.Write(ref _running, 0);
        }
    }

    /// <summary>Cancels the running workflow, and any started later, at shutdown.</summary>
    public void Dispose() => _shutdown.Cancel();
}
