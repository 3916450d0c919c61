using ScreenshotCapture.Core.Enums;
using ScreenshotCapture.Core.Models;

namespace ScreenshotCapture.Editor.Elements;

/// <summary>Ellipse drawn inside its bounds, with an optional fill.</summary>
public sealed class EllipseElement : EditorElement
{
    public override EditorTool ToolType => EditorTool.Ellipse;
}
