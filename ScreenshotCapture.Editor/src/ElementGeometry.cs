/*
 * Geometry for editor elements: hit testing, placing selection handles, moving, resizing and
 * rotating. Box-like elements keep an axis-aligned Bounds plus a Rotation in degrees about the
 * bounds centre, so most methods rotate the pointer back into that unrotated frame, work on plain
 * rectangles there, and rotate results forward again. Arrows and lines skip this path: they work
 * on their two endpoints, and Bounds is rebuilt from those. DragHandle expects the state captured
 * when the drag began and restores it on every call, so repeated pointer moves don't compound.
 * Results are rounded to integer coordinates only at the end.
 */
namespace ScreenshotCapture.Editor;

public static class ElementGeometry
{
    /// <summary>
    /// Smallest width or height a resize can produce, so dragging past the opposite edge stops at a
    /// thin box instead of giving zero or negative size.
    /// </summary>
    private const int MIN_SIZE = 4;
    internal const double MIN_FONT_SIZE = 4;
    internal const double MAX_FONT_SIZE = 400;
    private const double ROTATION_SNAP_DEGREES = 15;

    /// <summary>
    /// Each handle's position as fractions of width and height, clockwise from the top-left;
    /// Handles scales these into the bounds and then applies the rotation.
    /// </summary>
    private static readonly (SelectionHandle Handle, double X, double Y)[] BoxHandles =
    [
        (SelectionHandle.NW, 0, 0),
        (SelectionHandle.N, 0.5, 0),
        (SelectionHandle.NE, 1, 0),
        (SelectionHandle.E, 1, 0.5),
        (SelectionHandle.SE, 1, 1),
        (SelectionHandle.S, 0.5, 1),
        (SelectionHandle.SW, 0, 1),
        (SelectionHandle.W, 0, 0.5)
    ];

    /// <summary>
    /// Only these kinds get a Rotate handle from Handles; other box elements can still be resized.
    /// </summary>
    public static bool CanRotate(Core.Models.EditorElement element) =>
        element is Elements.RectangleElement
            or Elements.EllipseElement
            or Elements.TextElement
            or Elements.NumberElement;

    public static bool HasEndpoints(Core.Models.EditorElement element) =>
        element is Elements.ArrowElement or Elements.LineElement;

    public static CanvasPoint Center(Core.Models.ScreenRect b) => new(b.X + b.Width / 2.0, b.Y + b.Height / 2.0);

    /// <summary>
    /// Standard rotation matrix; with y growing downward, positive degrees turn clockwise on
    /// screen. Example: (10,0) about (0,0) by 90 gives cos 0, sin 1, so (0,10).
    /// </summary>
    public static CanvasPoint RotateAround(CanvasPoint p, CanvasPoint center, double degrees)
    {
        var radians = degrees * Math.PI / 180.0;
        double cos = Math.Cos(radians), sin = Math.Sin(radians);
        double dx = p.X - center.X, dy = p.Y - center.Y;
        return new CanvasPoint(center.X + dx * cos - dy * sin, center.Y + dx * sin + dy * cos);
    }

    public static bool Contains(Core.Models.EditorElement element, double x, double y, double tolerance)
    {
        if (TryGetEndpoints(element, out var start, out var end))
        {
            // Half the stroke is added so a click on the visible edge of a thick line counts, not
            // only one near its centre line.
            var reach = tolerance + element.StrokeThickness / 2.0;
            return DistanceToSegment(new CanvasPoint(x, y), start, end) <= reach;
        }

        var bounds = element.Bounds;
        // Undoing the rotation lets an ordinary rectangle test, widened by tolerance, handle
        // rotated shapes.
        var local = RotateAround(new CanvasPoint(x, y), Center(bounds), -element.Rotation);
        return local.X >= bounds.X - tolerance && local.X <= bounds.Right + tolerance
               && local.Y >= bounds.Y - tolerance && local.Y <= bounds.Bottom + tolerance;
    }

    /// <summary>
    /// Returned in order top-left, top-right, bottom-right, bottom-left after rotation.
    /// </summary>
    public static CanvasPoint[] Corners(Core.Models.EditorElement element)
    {
        var b = element.Bounds;
        var c = Center(b);
        return
        [
            RotateAround(new CanvasPoint(b.X, b.Y), c, element.Rotation),
            RotateAround(new CanvasPoint(b.Right, b.Y), c, element.Rotation),
            RotateAround(new CanvasPoint(b.Right, b.Bottom), c, element.Rotation),
            RotateAround(new CanvasPoint(b.X, b.Bottom), c, element.Rotation)
        ];
    }

    /// <summary>
    /// rotateOffset is the distance above the top edge, measured before rotation, so the rotate
    /// handle turns with the shape.
    /// </summary>
    public static IReadOnlyList<(SelectionHandle Handle, CanvasPoint Point)> Handles(Core.Models.EditorElement element, double rotateOffset)
    {
        if (TryGetEndpoints(element, out var start, out var end))
        {
            return
            [
                (SelectionHandle.Start, start),
                (SelectionHandle.End, end)
            ];
        }

        var b = element.Bounds;
        var c = Center(b);
        // Capacity 9 covers the eight box handles plus the optional rotate handle.
        var handles = new List<(SelectionHandle, CanvasPoint)>(9);
        foreach (var (handle, fx, fy) in BoxHandles)
        {
            handles.Add((handle, RotateAround(new CanvasPoint(b.X + b.Width * fx, b.Y + b.Height * fy), c, element.Rotation)));
        }

        if (CanRotate(element))
        {
            handles.Add((SelectionHandle.Rotate, RotateAround(new CanvasPoint(c.X, b.Y - rotateOffset), c, element.Rotation)));
        }

        return handles;
    }

    /// <summary>
    /// The hit area is a square of half-side radius, and the first match in Handles order wins, so
    /// on a tiny element where handles overlap the earlier corner takes priority over the rotate
    /// handle.
    /// </summary>
    public static SelectionHandle HitHandle(Core.Models.EditorElement element, double x, double y, double radius, double rotateOffset)
    {
        foreach (var (handle, point) in Handles(element, rotateOffset))
        {
            if (Math.Abs(point.X - x) <= radius && Math.Abs(point.Y - y) <= radius)
            {
                return handle;
            }
        }

        return SelectionHandle.None;
    }

    /// <summary>
    /// Bounds moves for every element; for lines and arrows SetEndpoints then rebuilds Bounds from
    /// the moved endpoints.
    /// </summary>
    public static void Translate(Core.Models.EditorElement element, int dx, int dy)
    {
        var b = element.Bounds;
        element.Bounds = new Core.Models.ScreenRect(b.X + dx, b.Y + dy, b.Width, b.Height);
        if (TryGetEndpoints(element, out var start, out var end))
        {
            SetEndpoints(element, new CanvasPoint(start.X + dx, start.Y + dy), new CanvasPoint(end.X + dx, end.Y + dy));
        }
    }

    public static void DragHandle(Core.Models.EditorElement element, ElementState original, SelectionHandle handle, double x, double y, bool snap)
    {
        // Restoring the drag-start state first makes each call depend only on the current pointer,
        // not on earlier moves.
        original.ApplyTo(element);

        switch (handle)
        {
            case SelectionHandle.None:
                return;
            case SelectionHandle.Rotate:
                element.Rotation = RotationTowards(Center(original.Bounds), new CanvasPoint(x, y), snap);
                return;
            case SelectionHandle.Start or SelectionHandle.End:
                DragEndpoint(element, handle, new CanvasPoint(x, y));
                return;
        }

        var b = original.Bounds;
        // The pointer is mapped into the original unrotated frame so each edge can be compared on
        // a single axis.
        var local = RotateAround(new CanvasPoint(x, y), Center(b), -original.Rotation);
        var (dirX, dirY) = Direction(handle);

        // Example: bounds X=100, Width=50; pointer at local x 170 on the E handle gives width 70,
        // while on the W handle it gives 150-170=-20, which MIN_SIZE then lifts to 4.
        double width = dirX switch { > 0 => local.X - b.X, < 0 => b.Right - local.X, _ => b.Width };
        double height = dirY switch { > 0 => local.Y - b.Y, < 0 => b.Bottom - local.Y, _ => b.Height };
        width = Math.Max(MIN_SIZE, width);
        height = Math.Max(MIN_SIZE, height);

        // Text derives its width from its contents, so a side handle scales the
        // font size instead; otherwise the user could never grow it vertically.
        if (element is Elements.TextElement text)
        {
            // Handles that move vertically (N, S and corners) scale by the height ratio, E and W
            // by the width ratio; Max(1, ...) avoids dividing by zero. Example: height 20 dragged
            // to 30 turns font 12 into 18.
            var factor = dirY != 0 ? height / Math.Max(1, b.Height) : width / Math.Max(1, b.Width);
            text.FontSize = Math.Clamp(original.FontSize * factor, MIN_FONT_SIZE, MAX_FONT_SIZE);
            (width, height) = Rendering.TextLayout.Measure(text);
        }

        // The measured text size replaces the dragged size, so the box is anchored on the opposite
        // edge but sized by the content.
        element.Bounds = AnchoredBounds(b, original.Rotation, dirX, dirY, width, height);
    }

    /// <summary>Re-measures a text element so its box fits the current content.</summary>
    public static void FitText(Elements.TextElement text)
    {
        var (width, height) = Rendering.TextLayout.Measure(text);
        // Direction (1,1) keeps the top-left fixed, so text grows right and down along its own
        // rotated axes.
        text.Bounds = AnchoredBounds(text.Bounds, text.Rotation, 1, 1, width, height);
    }

    // The edge opposite the dragged handle stays fixed: the new box is rebuilt
    // around that anchor in unrotated space and mapped back through the element's
    // rotation, so growing a rotated shape does not wander off its own axis.
    private static Core.Models.ScreenRect AnchoredBounds(Core.Models.ScreenRect b, double rotation, int dirX, int dirY, double width, double height)
    {
        // Example: W handle with X=100, Width=50 and new width 70 gives left = 150-70 = 80,
        // keeping the right edge at 150; direction 0 keeps the box centred on that axis.
        double left = dirX switch { > 0 => b.X, < 0 => b.Right - width, _ => b.X + (b.Width - width) / 2.0 };
        double top = dirY switch { > 0 => b.Y, < 0 => b.Bottom - height, _ => b.Y + (b.Height - height) / 2.0 };

        var center = Center(b);
        // The new centre is found in unrotated space and turned about the old centre, because the
        // stored rectangle is rotated about its own centre; rounding can move the anchor by up to
        // half a pixel.
        var newCenter = RotateAround(new CanvasPoint(left + width / 2.0, top + height / 2.0), center, rotation);
        return new Core.Models.ScreenRect(
            (int)Math.Round(newCenter.X - width / 2.0),
            (int)Math.Round(newCenter.Y - height / 2.0),
            (int)Math.Round(width),
            (int)Math.Round(height));
    }

    /// <summary>
    /// Screen-space unit direction: -1 points up or left. None, Rotate, Start and End map to (0,0).
    /// </summary>
    private static (int X, int Y) Direction(SelectionHandle handle) => handle switch
    {
        SelectionHandle.N => (0, -1),
        SelectionHandle.NE => (1, -1),
        SelectionHandle.E => (1, 0),
        SelectionHandle.SE => (1, 1),
        SelectionHandle.S => (0, 1),
        SelectionHandle.SW => (-1, 1),
        SelectionHandle.W => (-1, 0),
        SelectionHandle.NW => (-1, -1),
        _ => (0, 0)
    };

    /// <summary>Cursor angle (degrees clockwise from the positive x axis) for a resize handle on an element.</summary>
    public static double HandleAngle(Core.Models.EditorElement element, SelectionHandle handle)
    {
        var (dirX, dirY) = Direction(handle);
        // Example: SE gives atan2(1,1) = 45 degrees, plus the element's rotation.
        return Math.Atan2(dirY, dirX) * 180.0 / Math.PI + element.Rotation;
    }

    private static double RotationTowards(CanvasPoint center, CanvasPoint pointer, bool snap)
    {
        // Adding 90 makes a pointer straight above the centre (atan2 of -90) read as 0, matching
        // the rotate handle above the top edge; a pointer to the right reads 90.
        var angle = Math.Atan2(pointer.Y - center.Y, pointer.X - center.X) * 180.0 / Math.PI + 90.0;
        if (snap)
        {
            // Snapping rounds to the nearest multiple of 15 degrees before normalising.
            angle = Math.Round(angle / ROTATION_SNAP_DEGREES) * ROTATION_SNAP_DEGREES;
        }

        // C# % keeps the sign of the dividend, so negatives are shifted into [0, 360); -30 becomes
        // 330.
        angle %= 360.0;
        return angle < 0 ? angle + 360.0 : angle;
    }

    // Each end of a line is its own handle and moves on its own; the shared
    // bounds are rebuilt from them so hit testing and selection stay consistent.
    private static void DragEndpoint(Core.Models.EditorElement element, SelectionHandle handle, CanvasPoint pointer)
    {
        // Elements without endpoints stay as they were restored.
        if (!TryGetEndpoints(element, out var start, out var end))
        {
            return;
        }

        if (handle == SelectionHandle.Start)
        {
            start = pointer;
        }
        else
        {
            end = pointer;
        }

        SetEndpoints(element, start, end);
    }

    private static bool TryGetEndpoints(Core.Models.EditorElement element, out CanvasPoint start, out CanvasPoint end)
    {
        // Endpoints are held as ScreenRect values, and only X and Y are read; other elements get
        // default rects, so their out points are (0,0) and the result is false.
        var (points, isLine) = element switch
        {
            Elements.ArrowElement arrow => ((arrow.StartPoint, arrow.EndPoint), true),
            Elements.LineElement line => ((line.StartPoint, line.EndPoint), true),
            _ => ((default(Core.Models.ScreenRect), default(Core.Models.ScreenRect)), false)
        };

        start = new CanvasPoint(points.Item1.X, points.Item1.Y);
        end = new CanvasPoint(points.Item2.X, points.Item2.Y);
        return isLine;
    }

    private static void SetEndpoints(Core.Models.EditorElement element, CanvasPoint a, CanvasPoint b)
    {
        // Endpoints are rounded to whole pixels and stored with zero size.
        var start = new Core.Models.ScreenRect((int)Math.Round(a.X), (int)Math.Round(a.Y), 0, 0);
        var end = new Core.Models.ScreenRect((int)Math.Round(b.X), (int)Math.Round(b.Y), 0, 0);

        switch (element)
        {
            case Elements.ArrowElement arrow:
                arrow.StartPoint = start;
                arrow.EndPoint = end;
                break;
            case Elements.LineElement line:
                line.StartPoint = start;
                line.EndPoint = end;
                break;
        }

        // Bounds is the tight box around both endpoints, so a horizontal line has height 0.
        var x = Math.Min(start.X, end.X);
        var y = Math.Min(start.Y, end.Y);
        element.Bounds = new Core.Models.ScreenRect(x, y, Math.Abs(end.X - start.X), Math.Abs(end.Y - start.Y));
    }

    private static double DistanceToSegment(CanvasPoint p, CanvasPoint a, CanvasPoint b)
    {
        var dx = b.X - a.X;
        var dy = b.Y - a.Y;
        var lengthSquared = dx * dx + dy * dy;
        // t projects p onto the line and is clamped to the segment; a zero-length segment uses t
        // 0, the distance to a. Example: a(0,0), b(10,0), p(15,3): t = 150/100, clamped to 1, so
        // the distance to (10,0) is about 5.83.
        var t = lengthSquared == 0 ? 0 : Math.Clamp(((p.X - a.X) * dx + (p.Y - a.Y) * dy) / lengthSquared, 0, 1);
        var cdx = a.X + t * dx - p.X;
        var cdy = a.Y + t * dy - p.Y;
        return Math.Sqrt(cdx * cdx + cdy * cdy);
    }
}
