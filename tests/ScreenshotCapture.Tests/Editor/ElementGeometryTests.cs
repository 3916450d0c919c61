/*
 * Checks ElementGeometry, the hit-testing and editing math behind the editor. Contains tests a
 * point against an element's box turned by its rotation, or against a line widened by half its
 * stroke, within a tolerance. HitHandle finds the grab handle under a pointer. DragHandle resizes,
 * rotates or moves a line end, always working from the state captured when the drag began.
 * Translate moves bounds and line ends together. TextLayout measuring and ElementState snapshots
 * are checked as well.
 */
using ScreenshotCapture.Core.Models;
using ScreenshotCapture.Editor;
using ScreenshotCapture.Editor.Elements;
using ScreenshotCapture.Editor.Rendering;
using Xunit;

namespace ScreenshotCapture.Tests.Editor;

public class ElementGeometryTests
{
    /// <summary>
    /// Bounds span both ends, so a line drawn leftward or upward still gets a positive width and
    /// height.
    /// </summary>
    private static LineElement Line(int x1, int y1, int x2, int y2) => new()
    {
        Bounds = new(Math.Min(x1, x2), Math.Min(y1, y2), Math.Abs(x2 - x1), Math.Abs(y2 - y1)),
        StartPoint = new(x1, y1, 0, 0),
        EndPoint = new(x2, y2, 0, 0),
    };

    [Theory]
    [InlineData(0, 90, 10, true)]
    [InlineData(0, 103, 10, true)]
    [InlineData(0, 104, 10, false)]
    [InlineData(0, 50, -30, false)]
    [InlineData(90, 50, -30, true)]
    [InlineData(90, 90, 10, false)]
    public void Contains_TestsAgainstTheRotatedBoxWithTolerance(double rotation, double x, double y, bool expected)
    {
        // With a tolerance of 3, x 103 is still a hit on the 100-wide box and x 104 is not. Turned
        // 90 degrees about its centre (50, 10), the box covers x 40 to 60 and y −40 to 60. So (50,
        // −30) is a hit only when rotated, and (90, 10) only when not.
        var rect = new RectangleElement { Bounds = new(0, 0, 100, 20), Rotation = rotation };

        Assert.Equal(expected, ElementGeometry.Contains(rect, x, y, 3));
    }

    [Theory]
    [InlineData(50, 5, true)]
    [InlineData(50, 6, false)]
    [InlineData(104, 0, true)]
    [InlineData(106, 0, false)]
    public void Contains_ReachesHalfTheStrokeBeyondTheToleranceAroundALine(double x, double y, bool expected)
    {
        // Half the stroke, 2, is added to the tolerance of 3, for a reach of 5: y 5 is a hit and y
        // 6 is not. The same reach applies past the end of the line, so x 104 is a hit and x 106
        // is not.
        var line = Line(0, 0, 100, 0);
        line.StrokeThickness = 4;

        Assert.Equal(expected, ElementGeometry.Contains(line, x, y, 3));
    }

    [Theory]
    [InlineData(50, 30, SelectionHandle.SE)]
    [InlineData(30, 10, SelectionHandle.N)]
    [InlineData(30, -10, SelectionHandle.Rotate)]
    [InlineData(30, 20, SelectionHandle.None)]
    public void HitHandle_FindsTheHandleUnderThePointer(double x, double y, SelectionHandle expected)
    {
        // The box runs from (10, 10) to (50, 30). SE is at (50, 30), N sits mid-top at (30, 10),
        // and Rotate sits 20 above N at (30, −10). The centre (30, 20) is inside the box but on no
        // handle.
        var rect = new RectangleElement { Bounds = new(10, 10, 40, 20) };

        Assert.Equal(expected, ElementGeometry.HitHandle(rect, x, y, radius: 4, rotateOffset: 20));
    }

    [Fact]
    public void SessionHitTest_ReturnsTheTopmostElement()
    {
        var session = new EditorSession(EditorImages.Pattern());
        var lower = new RectangleElement { Bounds = new(10, 10, 40, 40) };
        var upper = new RectangleElement { Bounds = new(30, 30, 40, 40) };
        session.AddElement(lower);
        session.AddElement(upper);

        // (40, 40) lies in both rectangles, and the one added later wins. (15, 15) lies only in
        // the lower one, and (90, 5) in neither.
        Assert.Same(upper, session.HitTest(40, 40));
        Assert.Same(lower, session.HitTest(15, 15));
        Assert.Null(session.HitTest(90, 5));
    }

    [Theory]
    [InlineData(SelectionHandle.E, 70, 99, 10, 10, 60, 20)]
    [InlineData(SelectionHandle.W, 0, 99, 0, 10, 50, 20)]
    [InlineData(SelectionHandle.SE, 60, 40, 10, 10, 50, 30)]
    // Dragged past the opposite corner: the minimum size, held against that corner.
    [InlineData(SelectionHandle.NW, 100, 100, 46, 26, 4, 4)]
    public void DragHandle_ResizesFromTheOppositeEdge(SelectionHandle handle, double x, double y, int ex, int ey, int ew, int eh)
    {
        // Resizing keeps the opposite edge fixed. E dragged to x 70 gives width 70 − 10 = 60, with
        // y ignored for a side handle. W dragged to 0 gives 50 − 0 = 50. SE dragged to (60, 40)
        // gives 50×30. NW dragged past the opposite corner (50, 30) is held at the 4×4 minimum
        // against that corner, so it starts at (46, 26).
        var rect = new RectangleElement { Bounds = new(10, 10, 40, 20) };

        ElementGeometry.DragHandle(rect, ElementState.Capture(rect), handle, x, y, snap: false);

        Assert.Equal(new ScreenRect(ex, ey, ew, eh), rect.Bounds);
    }

    [Theory]
    [InlineData(150, 0, false, 63.43)]
    [InlineData(150, 0, true, 60)]
    [InlineData(40, -100, false, 356.19)]
    [InlineData(40, -100, true, 0)]
    public void DragHandle_RotatesTowardsThePointer_SnappingTo15Degrees(double x, double y, bool snap, double expected)
    {
        // The angle is taken clockwise from straight up, about the centre (50, 50). The pointer
        // (150, 0) is 100 to the right and 50 up, so atan2(100, 50) gives 63.43, which snaps to
        // 60. The pointer (40, −100) gives −3.81, wrapped to 356.19, which snaps to 360 and is
        // stored as 0.
        var rect = new RectangleElement { Bounds = new(0, 0, 100, 100) };

        ElementGeometry.DragHandle(rect, ElementState.Capture(rect), SelectionHandle.Rotate, x, y, snap);

        Assert.Equal(expected, rect.Rotation, 2);
    }

    [Fact]
    public void DragHandle_MovesOneEndOfALineAndRebuildsItsBounds()
    {
        var line = Line(0, 0, 10, 10);

        // Only the start point moves. The bounds are then rebuilt to span x 10 to 40 and y 10 to
        // 20.
        ElementGeometry.DragHandle(line, ElementState.Capture(line), SelectionHandle.Start, 40, 20, snap: false);

        Assert.Equal(new ScreenRect(40, 20, 0, 0), line.StartPoint);
        Assert.Equal(new ScreenRect(10, 10, 0, 0), line.EndPoint);
        Assert.Equal(new ScreenRect(10, 10, 30, 10), line.Bounds);
    }

    [Fact]
    public void DragHandle_OnTextScalesTheFontAndRefitsTheBox()
    {
        var text = new TextElement { Text = "Hi", FontSize = 12 };
        // FitText sizes Bounds to the measured text, which gives the starting box.
        ElementGeometry.FitText(text);
        var small = text.Bounds;

        // Dragging the bottom edge to twice the box height scales the font by the same factor,
        // from 12 to 24. The box is then refitted to the measured size of the larger text.
        ElementGeometry.DragHandle(text, ElementState.Capture(text), SelectionHandle.S, 0, small.Y + 2 * small.Height, snap: false);

        Assert.Equal(24, text.FontSize, 6);
        Assert.Equal(TextLayout.Measure(text), (text.Bounds.Width, text.Bounds.Height));
        Assert.True(text.Bounds.Height > small.Height);
    }

    [Fact]
    public void Translate_MovesALinesEndpointsWithItsBounds()
    {
        var line = Line(0, 0, 10, 20);

        // Translate shifts Bounds, StartPoint and EndPoint by the same (5, −5).
        ElementGeometry.Translate(line, 5, -5);

        Assert.Equal(new ScreenRect(5, -5, 0, 0), line.StartPoint);
        Assert.Equal(new ScreenRect(15, 15, 0, 0), line.EndPoint);
        Assert.Equal(new ScreenRect(5, -5, 10, 20), line.Bounds);
    }

    [Fact]
    public void TextLayoutMeasure_GrowsWithTextLinesAndFontSize()
    {
        var one = TextLayout.Measure(new TextElement { Text = "a" });

        Assert.True(TextLayout.Measure(new TextElement { Text = "aaaa" }).Width > one.Width);
        // A trailing newline still measures the empty last line.
        Assert.True(TextLayout.Measure(new TextElement { Text = "a\n" }).Height > one.Height);
        Assert.True(TextLayout.Measure(new TextElement { Text = "a", FontSize = 32 }).Height > one.Height);
        // Even an empty text element measures a positive height, so its box never collapses to
        // zero height.
        Assert.True(TextLayout.Measure(new TextElement()).Height > 0);
    }

    [Fact]
    public void ElementState_ApplyToRestoresWhatCaptureTook()
    {
        var line = Line(0, 0, 10, 10);
        var text = new TextElement { Text = "old", FontSize = 12, Bounds = new(1, 2, 3, 4) };
        var lineState = ElementState.Capture(line);
        var textState = ElementState.Capture(text);

        ElementGeometry.Translate(line, 5, 5);
        line.Rotation = 30;
        text.Text = "new";
        text.FontSize = 500;
        text.Bounds = default;
        lineState.ApplyTo(line);
        textState.ApplyTo(text);

        // A fresh capture after ApplyTo equals the first snapshot, so ElementState compares by
        // value and ApplyTo brings back every captured field.
        Assert.Equal(lineState, ElementState.Capture(line));
        Assert.Equal(new ScreenRect(10, 10, 0, 0), line.EndPoint);
        Assert.Equal(("old", 12.0, new ScreenRect(1, 2, 3, 4)), (text.Text, text.FontSize, text.Bounds));
    }
}
