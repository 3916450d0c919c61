using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using ScreenshotCapture.App.Logging;
using ScreenshotCapture.App.Updates;
using ScreenshotCapture.Core.Updates;

namespace ScreenshotCapture.App.Services;

/// <summary>
/// The update channel's manifest, this project's own JSON: "major.minor.patch" version, the
/// installer's https URL, its size in bytes and its SHA-256 in hex.
/// </summary>
internal sealed record UpdateManifest(string Version, string Url, long Size, string Sha256);

/// <summary>
/// Checks the stable channel for a signed manifest, downloads a newer installer into a staging
/// folder and starts it on request.
/// </summary>
public sealed class UpdateService : IUpdateService
{
    private const int MaxManifestBytes = 16 * 1024;
    private const int MaxSignatureBytes = 4 * 1024;

    private static readonly JsonSerializerOptions ManifestJsonOptions = new(JsonSerializerDefaults.Web);

    private readonly IHttpsUpdateClient _client;
    private readonly IUpdateSigningKeyRing _keyRing;
    private readonly string _stagingDirectory;
    private Timer? _timer;
    private int _checkRunning;

    public UpdateService()
        : this(
            new HttpsUpdateClient(),
            new UpdateSigningKeyRing(),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ScreenshotCapture", "Updates"),
            GetDefaultInstalledVersion())
    {
    }

    internal UpdateService(IHttpsUpdateClient client, IUpdateSigningKeyRing keyRing, string stagingDirectory, string installedVersion)
    {
        _client = client;
        _keyRing = keyRing;
        _stagingDirectory = stagingDirectory;
        InstalledVersion = installedVersion;
    }

    public event Action? StatusChanged;
    public event Action? ShutdownRequested;

    public bool IsUpdateAvailable { get; private set; }
    public bool IsDownloading { get; private set; }
    public string InstalledVersion { get; }
    public string AvailableVersion { get; private set; } = string.Empty;
    public bool LastCheckSucceeded { get; private set; }
    public string PendingUpdatePath { get; private set; } = string.Empty;
    public bool IsUpdateApplied { get; private set; }

    /// <summary>
    /// The app assembly's version, e.g. "1.2.3.0"; SemVerThreePart normalizes it.
    /// </summary>
    public static string GetDefaultInstalledVersion() =>
        typeof(UpdateService).Assembly.GetName().Version?.ToString() ?? string.Empty;

    public async Task CheckForUpdateAsync()
    {
        // The timer, the tray item and start-up may overlap; a check already running is not doubled.
        if (Interlocked.Exchange(ref _checkRunning, 1) == 1)
        {
            return;
        }

        try
        {
            LastCheckSucceeded = await CheckAndDownloadAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Log.Warn($"Update check failed: {ex.Message}");
            LastCheckSucceeded = false;
        }
        finally
        {
            IsDownloading = false;
            Interlocked.Exchange(ref _checkRunning, 0);
        }

        StatusChanged?.Invoke();
    }

    public void ApplyUpdate(bool restartAfterUpdate = true)
    {
        if (!IsUpdateAvailable || IsUpdateApplied || !File.Exists(PendingUpdatePath))
        {
            Log.Warn("No staged update to apply");
            return;
        }

        try
        {
            // "/silent" and "/restart" are the installer's own switches: install without UI, then
            // start the app again.
            Process.Start(new ProcessStartInfo(PendingUpdatePath)
            {
                Arguments = restartAfterUpdate ? "/silent /restart" : "/silent",
                UseShellExecute = true,
            });
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Update installer could not be started");
            return;
        }

        Log.Info($"Update installer started for {AvailableVersion}");
        IsUpdateApplied = true;
        StatusChanged?.Invoke();
        ShutdownRequested?.Invoke();
    }

    public void StartPeriodicCheck(TimeSpan interval)
    {
        _timer?.Dispose();
        _timer = new Timer(_ => _ = CheckForUpdateAsync(), null, interval, interval);
    }

    public void StopPeriodicCheck()
    {
        _timer?.Dispose();
        _timer = null;
    }

    /// <summary>
    /// True when a verified manifest was read and, if it names a newer version, its installer is
    /// staged with the right hash.
    /// </summary>
    private async Task<bool> CheckAndDownloadAsync()
    {
        var manifestBytes = await _client.GetBytesAsync(
            new Uri(UpdateEndpoints.StableManifestUrl), MaxManifestBytes, CancellationToken.None).ConfigureAwait(false);
        var envelope = await _client.GetStringAsync(
            new Uri(UpdateEndpoints.StableManifestSignatureUrl), MaxSignatureBytes, CancellationToken.None).ConfigureAwait(false);
        if (!UpdateManifestTrustVerifier.TryVerify(manifestBytes, envelope, _keyRing, out var failure))
        {
            Log.Error($"Update manifest rejected: {failure}");
            return false;
        }

        // Only a verified manifest is read.
        var manifest = JsonSerializer.Deserialize<UpdateManifest>(manifestBytes, ManifestJsonOptions);
        if (manifest is null || !SemVerThreePart.IsValid(manifest.Version) ||
            !Uri.TryCreate(manifest.Url, UriKind.Absolute, out var installerUrl))
        {
            Log.Error("Update manifest is incomplete");
            return false;
        }

        if (SemVerThreePart.Compare(manifest.Version, SemVerThreePart.NormalizeInstalledVersion(InstalledVersion)) <= 0 ||
            (IsUpdateAvailable && manifest.Version == AvailableVersion))
        {
            Log.Info($"No newer update than {InstalledVersion} (channel has {manifest.Version})");
            return true;
        }

        IsDownloading = true;
        StatusChanged?.Invoke();
        Directory.CreateDirectory(_stagingDirectory);
        var path = Path.Combine(_stagingDirectory, $"ScreenshotCapture-{manifest.Version}-setup.exe");
        if (!await _client.TryDownloadToFileAsync(installerUrl, path, manifest.Size, CancellationToken.None).ConfigureAwait(false))
        {
            return false;
        }

        string hash;
        await using (var file = File.OpenRead(path))
        {
            hash = Convert.ToHexString(await SHA256.HashDataAsync(file).ConfigureAwait(false));
        }

        if (!hash.Equals(manifest.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            Log.Error($"Update {manifest.Version} download does not match the manifest's SHA-256");
            File.Delete(path);
            return false;
        }

        PendingUpdatePath = path;
        AvailableVersion = manifest.Version;
        IsUpdateAvailable = true;
        Log.Info($"Update {manifest.Version} staged at {path}");
        return true;
    }
}
