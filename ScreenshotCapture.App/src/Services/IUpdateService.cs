namespace ScreenshotCapture.App.Services;

/// <summary>
/// Update lifecycle as seen by the app: check, download in the background, then apply.
/// </summary>
public interface IUpdateService
{
    Task CheckForUpdateAsync();
    bool IsUpdateAvailable { get; }
    bool IsDownloading { get; }
    string InstalledVersion { get; }
    string AvailableVersion { get; }
    /// <summary>
    /// False after a failed check, so a missing update can be told apart from an unreachable
    /// channel.
    /// </summary>
    bool LastCheckSucceeded { get; }

    /// <summary>
    /// Path to the downloaded and staged update .exe.
    /// </summary>
    string PendingUpdatePath { get; }

    /// <summary>
    /// Apply a downloaded update, optionally restarting the app afterwards.
    /// </summary>
    void ApplyUpdate(bool restartAfterUpdate = true);

    /// <summary>True when a downloaded update is fully applied and ready to launch.</summary>
    bool IsUpdateApplied { get; }

    /// <summary>
    /// Fired whenever the service's status changes so subscribers can refresh
    /// their UI without polling the service.
    /// </summary>
    event Action? StatusChanged;

    /// <summary>
    /// Fired when the service requests that the app shut down.
    /// </summary>
    event Action? ShutdownRequested;

    /// <summary>
    /// Repeats CheckForUpdateAsync on the given interval until StopPeriodicCheck is called.
    /// </summary>
    void StartPeriodicCheck(TimeSpan interval);
    void StopPeriodicCheck();
}
