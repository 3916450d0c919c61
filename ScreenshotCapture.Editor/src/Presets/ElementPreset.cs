using ScreenshotCapture.Core.Enums;

namespace ScreenshotCapture.Editor.Presets;

/// <summary>
/// Reusable style presets for editor elements.
/// </summary>
public sealed record ElementPreset(
    string Name,
    EditorTool ToolType,
    string? StrokeColor,
    string? FillColor,
    double StrokeThickness,
    string? FontFamily,
    double FontSize)
{
    /// <summary>
    /// Default built-in presets.
    /// </summary>
    public static IReadOnlyList<ElementPreset> DefaultPresets { get; } = new[]
    {
        new ElementPreset("Red Rectangle", EditorTool.Rectangle, "#FFFF0000", null, 2, null, 12),
        new ElementPreset("Blue Rectangle", EditorTool.Rectangle, "#FF0000FF", null, 2, null, 12),
        new ElementPreset("Green Rectangle", EditorTool.Rectangle, "#FF00CC00", null, 2, null, 12),
        new ElementPreset("Blue Arrow", EditorTool.Arrow, "#FF0000FF", null, 2, null, 12),
        new ElementPreset("Red Arrow", EditorTool.Arrow, "#FFFF0000", null, 2, null, 12),
        new ElementPreset("Yellow Highlight", EditorTool.Highlight, "#00000000", "#80FFFF00", 0, null, 12),
        new ElementPreset("Green Highlight", EditorTool.Highlight, "#00000000", "#8000FF00", 0, null, 12),
        new ElementPreset("Bold Red Text", EditorTool.Text, "#FFFF0000", null, 0, "Segoe UI", 16),
        new ElementPreset("Black Text", EditorTool.Text, "#FF000000", null, 0, "Segoe UI", 12),
        new ElementPreset("Red Number", EditorTool.Number, "#FFFF0000", "#FFCC0000", 2, null, 12),
    };
}
