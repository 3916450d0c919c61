/*
 * Holds the user's settings with a default for every property, so a freshly built instance is
 * usable before anything is loaded. Each instance gets its own hotkey map and destination list.
 */
using System.IO;
using System.Text.Json.Serialization;
using ScreenshotCapture.Core.Enums;
using ScreenshotCapture.Core.Models;

namespace ScreenshotCapture.Core.Models;

public sealed class AppSettings
{
    /// <summary>
    /// Builds a new dictionary on every call, so each settings object owns its own map, and editing
    /// one instance's hotkeys changes neither another instance nor later defaults.
    /// </summary>
    public static Dictionary<CaptureMode, HotkeyBinding> DefaultCaptureHotkeys() => new()
    {
        [CaptureMode.Region] = new HotkeyBinding(HotkeyModifiers.Control | HotkeyModifiers.Alt, 0x2D),
        [CaptureMode.Window] = new HotkeyBinding(HotkeyModifiers.Alt, 0x2C),
        [CaptureMode.Fullscreen] = new HotkeyBinding(HotkeyModifiers.Control, 0x2C),
        [CaptureMode.LastRegion] = new HotkeyBinding(HotkeyModifiers.Shift, 0x2C)
    };

    public int Version { get; set; } = 1;

    public Dictionary<CaptureMode, HotkeyBinding> CaptureHotkeys { get; set; } = DefaultCaptureHotkeys();

    /// <summary>
    /// Defaults to a Screenshots folder under the user's Pictures folder, resolved through the
    /// platform when the object is constructed.
    /// </summary>
    public string OutputDirectory { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
        "Screenshots");

    public string FileNamePattern { get; set; } = "Screenshot_{timestamp}";

    public string DefaultFileFormat { get; set; } = "jpg";

    public int JpegQuality { get; set; } = 85;

    public bool AutoCopyToClipboardOnEdit { get; set; } = true;

    public bool LaunchOnStartup { get; set; }

    public bool AddStartMenuShortcut { get; set; } = true;

    public bool MinimizeToTrayOnClose { get; set; } = true;

    /// <summary>
    /// A custom converter reads and writes this list rather than the default serializer.
    /// </summary>
    [JsonConverter(typeof(Configuration.DestinationTypeListJsonConverter))]
    public List<DestinationType> EnabledDestinations { get; set; } = [DestinationType.File, DestinationType.Clipboard];

    public ExternalCommandSettings ExternalCommand { get; set; } = new();

    public WindowPlacement? EditorWindowPlacement { get; set; }

    public double EditorStrokeThickness { get; set; } = 2;

    public bool PrintFitToPage { get; set; } = true;

    public bool PrintCenterOnPage { get; set; } = true;

    public double PrintScale { get; set; } = 1.0;

    public bool EnableDebugLogging { get; set; }
}
