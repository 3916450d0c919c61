using ScreenshotCapture.Core.Enums;
using ScreenshotCapture.Core.Models;

namespace ScreenshotCapture.Editor.Elements;

/// <summary>Straight arrow from StartPoint to an arrowhead at EndPoint.</summary>
public sealed class ArrowElement : EditorElement
{
    public override EditorTool ToolType => EditorTool.Arrow;

    /// <summary>Start point, stored as a zero-size rect.</summary>
    public ScreenRect StartPoint { get; set; }

    /// <summary>End point, stored as a zero-size rect.</summary>
    public ScreenRect EndPoint { get; set; }
}
