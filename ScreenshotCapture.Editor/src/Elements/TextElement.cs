using ScreenshotCapture.Core.Enums;
using ScreenshotCapture.Core.Models;

namespace ScreenshotCapture.Editor.Elements;

/// <summary>Text drawn in the stroke colour from the top-left of its bounds.</summary>
public sealed class TextElement : EditorElement
{
    public override EditorTool ToolType => EditorTool.Text;

    public string Text { get; set; } = string.Empty;

    /// <summary>Font size in points; <see cref="Rendering.TextLayout"/> converts it to pixels.</summary>
    public double FontSize { get; set; } = 16;

    public string FontFamily { get; set; } = "Segoe UI";

    public bool Bold { get; set; }

    public bool Italic { get; set; }
}
