/*
 * Runs JsonConfigStore against settings.json in a temporary folder made for each test. It checks
 * that saved settings raise SettingsChanged, are written with the property names and enum text
 * that other code reads, and load back through a second store. It also checks that an unknown
 * destination name is dropped while the rest of the file still loads, and that a missing or
 * corrupt file gives the defaults. Dispose removes the folder only if a test created it.
 */
using System.Text.Json;
using ScreenshotCapture.Core.Configuration;
using ScreenshotCapture.Core.Enums;
using ScreenshotCapture.Core.Models;
using Xunit;

namespace ScreenshotCapture.Tests.Core;

public sealed class JsonConfigStoreTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "sc-core-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// The settings file sits two folders deep, and the save test never creates those folders, so
    /// SaveAsync must create them.
    /// </summary>
    private string SettingsPath => Path.Combine(_dir, "ScreenshotCapture", "settings.json");

    public void Dispose()
    {
        if (Directory.Exists(_dir))
        {
            Directory.Delete(_dir, recursive: true);
        }
    }

    [Fact]
    public async Task SavedSettingsLoadBackAndRaiseSettingsChanged()
    {
        using var store = new JsonConfigStore(SettingsPath);
        AppSettings? raised = null;
        store.SettingsChanged += (_, s) => raised = s;
        var settings = new AppSettings
        {
            EnableDebugLogging = true,
            JpegQuality = 70,
            EnabledDestinations = [DestinationType.Printer, DestinationType.Email],
            EditorWindowPlacement = new WindowPlacement { X = 5, Width = 700, Height = 500, IsMaximized = true },
        };
        settings.CaptureHotkeys[CaptureMode.Window] = new(HotkeyModifiers.Control | HotkeyModifiers.Shift, 0x78);

        await store.SaveAsync(settings);

        // The event passes the same instance that was saved, not a copy.
        Assert.Same(settings, raised);
        using (var json = JsonDocument.Parse(File.ReadAllText(SettingsPath)))
        {
            // Names are camelCase, a combined flags value is written as "Control, Shift",
            // dictionary keys use the enum name, and destinations are written as their names in
            // saved order.
            var root = json.RootElement;
            // Program.ReadLoggingEnabledFromConfig reads this root boolean before the app starts.
            Assert.True(root.GetProperty("enableDebugLogging").GetBoolean());
            Assert.Equal("Control, Shift", root.GetProperty("captureHotkeys").GetProperty("Window").GetProperty("modifiers").GetString());
            Assert.Equal(["Printer", "Email"], root.GetProperty("enabledDestinations").EnumerateArray().Select(e => e.GetString()));
        }

        // A second store reads from disk, so the round trip doesn't depend on the first store's
        // memory.
        using var reader = new JsonConfigStore(SettingsPath);
        var loaded = await reader.LoadAsync();
        // LoadAsync also makes the loaded settings the store's Current.
        Assert.Same(loaded, reader.Current);
        Assert.Equal(settings.CaptureHotkeys, loaded.CaptureHotkeys);
        Assert.Equal([DestinationType.Printer, DestinationType.Email], loaded.EnabledDestinations);
        Assert.Equal((70, true, 700, true), (loaded.JpegQuality, loaded.EnableDebugLogging, loaded.EditorWindowPlacement!.Width, loaded.EditorWindowPlacement.IsMaximized));
    }

    [Fact]
    public async Task UnknownDestinationNameIsDroppedAndTheRestLoads()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        // "Fax" is not a destination name: only that entry is dropped, and both Clipboard and
        // jpegQuality 50 still load.
        File.WriteAllText(SettingsPath, """{ "enabledDestinations": ["Fax", "Clipboard"], "jpegQuality": 50 }""");

        using var store = new JsonConfigStore(SettingsPath);
        var loaded = await store.LoadAsync();

        Assert.Equal([DestinationType.Clipboard], loaded.EnabledDestinations);
        Assert.Equal(50, loaded.JpegQuality);
    }

    /// <summary>
    /// null leaves the file missing; the second value is cut off mid-object, so it cannot be
    /// parsed.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("{ \"jpegQuality\": ")]
    public async Task MissingOrCorruptFileLoadsDefaults(string? content)
    {
        if (content is not null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            File.WriteAllText(SettingsPath, content);
        }

        using var store = new JsonConfigStore(SettingsPath);
        var loaded = await store.LoadAsync();

        // Defaults are the default hotkeys, File and Clipboard as destinations, quality 85 and
        // debug logging off.
        Assert.Equal(AppSettings.DefaultCaptureHotkeys(), loaded.CaptureHotkeys);
        Assert.Equal([DestinationType.File, DestinationType.Clipboard], loaded.EnabledDestinations);
        Assert.Equal(85, loaded.JpegQuality);
        Assert.False(loaded.EnableDebugLogging);
    }
}
