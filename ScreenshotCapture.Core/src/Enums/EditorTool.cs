namespace ScreenshotCapture.Core.Enums;

/// <summary>
/// The editor's tools; the editor's toolbar button tags parse into these names.
/// </summary>
public enum EditorTool
{
    Select,
    Rectangle,
    Ellipse,
    Arrow,
    Line,
    Text,
    Number,
    Highlight,
    Obfuscate,
    Blur,
    Crop
}
