using ScreenshotCapture.Core.Enums;
using ScreenshotCapture.Core.Models;

namespace ScreenshotCapture.Editor.Elements;

/// <summary>Numbered circular marker.</summary>
public sealed class NumberElement : EditorElement
{
    public override EditorTool ToolType => EditorTool.Number;

    /// <summary>The shown number; 0 means not yet numbered, and the session assigns the next one.</summary>
    public int Number { get; set; }
}
