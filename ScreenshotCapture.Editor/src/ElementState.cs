namespace ScreenshotCapture.Editor;

using ScreenshotCapture.Core.Models;
using ScreenshotCapture.Editor.Elements;

/// <summary>
/// Snapshot of an element's mutable properties, captured for undo/redo.
/// Stores only plain value types and strings (not references to live objects).
/// </summary>
/// <param name="Bounds">Current bounding rectangle.</param>
/// <param name="Start">Start point (ArrowElement/LineElement) or default.</param>
/// <param name="End">End point (ArrowElement/LineElement) or default.</param>
/// <param name="Rotation">Current rotation angle in degrees.</param>
/// <param name="FontSize">Font size for TextElement, or 0 for others.</param>
/// <param name="Text">Text content for TextElement, or empty for others.</param>
public readonly record struct ElementState(
    ScreenRect Bounds,
    ScreenRect Start,
    ScreenRect End,
    double Rotation,
    double FontSize,
    string Text)
{
    /// <summary>
    /// Captures the mutable state of the given element at its current moment.
    /// Supports all element types; properties irrelevant to the type are
    /// left at their default empty values.
    /// </summary>
    /// <param name="element">The element to snapshot.</param>
    /// <returns>An immutable state record.</returns>
    public static ElementState Capture(EditorElement element)
    {
        return new ElementState(
            Bounds: element.Bounds,
            Start: (element as ArrowElement)?.StartPoint ?? (element as LineElement)?.StartPoint ?? default,
            End: (element as ArrowElement)?.EndPoint ?? (element as LineElement)?.EndPoint ?? default,
            Rotation: element.Rotation,
            FontSize: (element as TextElement)?.FontSize ?? 0,
            Text: (element as TextElement)?.Text ?? string.Empty);
    }

    /// <summary>
    /// Applies this state snapshot back onto the given element, restoring
    /// all captured property values. Type-mismatched properties are ignored.
    /// </summary>
    public void ApplyTo(EditorElement element)
    {
        // Bounds and rotation are restored on every element type before the type-specific fields.
        element.Bounds = Bounds;
        element.Rotation = Rotation;

        if (element is ArrowElement arrow)
        {
            arrow.StartPoint = Start;
            arrow.EndPoint = End;
            // Returns early, so an element that is both an arrow and a text element never gets its
            // text restored.
            return;
        }

        if (element is LineElement line)
        {
            line.StartPoint = Start;
            line.EndPoint = End;
            return;
        }

        if (element is TextElement text)
        {
            // Written back as captured, without CurrentFontSize's 4–400 clamp.
            text.FontSize = FontSize;
            text.Text = Text;
        }
    }
}
