using ScreenshotCapture.Core.Enums;
using ScreenshotCapture.Core.Models;

namespace ScreenshotCapture.Editor.Elements;

/// <summary>Straight line from StartPoint to EndPoint.</summary>
public sealed class LineElement : EditorElement
{
    public override EditorTool ToolType => EditorTool.Line;

    /// <summary>Start point, stored as a zero-size rect.</summary>
    public ScreenRect StartPoint { get; set; }

    /// <summary>End point, stored as a zero-size rect.</summary>
    public ScreenRect EndPoint { get; set; }
}
