/*
 * Loads and saves AppSettings as one indented JSON file using web defaults, with enums as names. A
 * semaphore lets only one load or save run at a time. Current holds the last loaded or saved
 * settings, and SettingsChanged fires after each successful save.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using ScreenshotCapture.Core.Interfaces;
using ScreenshotCapture.Core.Models;

namespace ScreenshotCapture.Core.Configuration;

/// <summary>
/// Keeps the settings in one camelCase JSON file, enums by name. A missing or unreadable file
/// loads as the defaults.
/// </summary>
public sealed class JsonConfigStore : IConfigStore, IDisposable
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly string _path;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public JsonConfigStore(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        _path = path;
    }

    public AppSettings Current { get; private set; } = new();

    public event EventHandler<AppSettings>? SettingsChanged;

    public async Task<AppSettings> LoadAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            AppSettings? loaded = null;
            try
            {
                await using var stream = File.OpenRead(_path);
                loaded = await JsonSerializer.DeserializeAsync<AppSettings>(stream, Options, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
            {
            }

            // A file holding only JSON null also deserialises to null and falls back to the
            // defaults.
            Current = loaded ?? new AppSettings();
            return Current;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task SaveAsync(AppSettings settings, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(settings);
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
            // File.Create truncates the existing file and writes it in place.
            await using (var stream = File.Create(_path))
            {
                await JsonSerializer.SerializeAsync(stream, settings, Options, ct).ConfigureAwait(false);
            }

            // Set only after the write finished, so a failed save leaves Current unchanged.
            Current = settings;
        }
        finally
        {
            _gate.Release();
        }

        // Raised after the gate is released, so a handler can call LoadAsync or SaveAsync without
        // deadlocking.
        SettingsChanged?.Invoke(this, settings);
    }

    public void Dispose() => _gate.Dispose();
}
