using ScreenshotCapture.Core.Enums;
using ScreenshotCapture.Core.Models;

namespace ScreenshotCapture.Editor.Elements;

/// <summary>Blurred region.</summary>
public sealed class BlurElement : EditorElement
{
    public override EditorTool ToolType => EditorTool.Blur;

    /// <summary>Blur strength; the renderer downscales the region by this factor.</summary>
    public int BlurRadius { get; set; } = 5;
}
