/*
 * Base for shapes drawn in the editor, holding shared geometry, colors, rotation and stacking
 * order, with each subclass naming its tool.
 */
using ScreenshotCapture.Core.Enums;

namespace ScreenshotCapture.Core.Models;

public abstract class EditorElement
{
    public Guid Id { get; private set; } = Guid.NewGuid();

    public ScreenRect Bounds { get; set; }

    public string StrokeColor { get; set; } = "#FFFF0000";

    public double StrokeThickness { get; set; } = 2;

    public string? FillColor { get; set; }

    public bool IsSelected { get; set; }

    public int ZOrder { get; set; }

    public double Rotation { get; set; }

    public abstract EditorTool ToolType { get; }

    /// <summary>
    /// MemberwiseClone copies fields shallowly, so the copy gets a fresh Id and starts unselected
    /// while every other value matches the source.
    /// </summary>
    public EditorElement Clone()
    {
        var clone = (EditorElement)MemberwiseClone();
        clone.Id = Guid.NewGuid();
        clone.IsSelected = false;
        return clone;
    }
}
