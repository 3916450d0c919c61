using ScreenshotCapture.Core.Models;

namespace ScreenshotCapture.Core.Interfaces;

/// <summary>
/// Loads and saves the user's settings.
/// </summary>
public interface IConfigStore
{
    /// <summary>The settings last loaded or saved.</summary>
    AppSettings Current { get; }

    /// <summary>Raised after a save, with the saved settings.</summary>
    event EventHandler<AppSettings>? SettingsChanged;

    Task<AppSettings> LoadAsync(CancellationToken ct = default);

    Task SaveAsync(AppSettings settings, CancellationToken ct = default);
}
