using ScreenshotCapture.Core.Enums;
using ScreenshotCapture.Core.Models;

namespace ScreenshotCapture.Editor.Elements;

/// <summary>Rectangle drawn inside its bounds, with an optional fill.</summary>
public sealed class RectangleElement : EditorElement
{
    public override EditorTool ToolType => EditorTool.Rectangle;
}
