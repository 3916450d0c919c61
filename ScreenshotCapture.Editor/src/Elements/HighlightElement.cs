using ScreenshotCapture.Core.Enums;
using ScreenshotCapture.Core.Models;

namespace ScreenshotCapture.Editor.Elements;

/// <summary>Highlighted region, drawn according to <see cref="Mode"/>.</summary>
public sealed class HighlightElement : EditorElement
{
    public override EditorTool ToolType => EditorTool.Highlight;

    public HighlightMode Mode { get; set; }

    /// <summary>Enlargement for <see cref="HighlightMode.Magnify"/>; the renderer clamps it to 1.5–5.</summary>
    public double MagnifyFactor { get; set; } = 2.0;
}
