using ScreenshotCapture.Core.Enums;
using ScreenshotCapture.Core.Models;

namespace ScreenshotCapture.Editor.Elements;

/// <summary>Region pixelated into square blocks.</summary>
public sealed class ObfuscateElement : EditorElement
{
    public override EditorTool ToolType => EditorTool.Obfuscate;

    /// <summary>Block size in pixels.</summary>
    public int PixelSize { get; set; } = 10;
}
