using ScreenshotCapture.Core.Models;
using ScreenshotCapture.Editor;
using ScreenshotCapture.Editor.Elements;
using static ScreenshotCapture.Tests.Editor.EditorImages;
using Xunit;

namespace ScreenshotCapture.Tests.Editor;

public class EditorSessionTests
{
    /// <summary>
    /// Box covers x 20 to 79 and y 30 to 69, well inside the 100×100 pattern, so any spill past its
    /// edges is still on the image and gets caught.
    /// </summary>
    private static readonly ScreenRect Box = new(20, 30, 60, 40);

    public static TheoryData<EditorElement> DrawnElements => new()
    {
        new RectangleElement { Bounds = Box },
        new EllipseElement { Bounds = Box },
        new ArrowElement { Bounds = new(20, 50, 60, 0), StartPoint = new(20, 50, 0, 0), EndPoint = new(80, 50, 0, 0) },
        new LineElement { Bounds = new(20, 50, 60, 0), StartPoint = new(20, 50, 0, 0), EndPoint = new(80, 50, 0, 0) },
        new TextElement { Bounds = Box, Text = "Hi" },
        new NumberElement { Bounds = new(40, 40, 24, 24) },
        new HighlightElement { Bounds = Box },
        new HighlightElement { Bounds = Box, Mode = HighlightMode.Magnify },
        new ObfuscateElement { Bounds = Box },
        new BlurElement { Bounds = Box },
    };

    [Theory]
    [MemberData(nameof(DrawnElements))]
    public void AddElement_RendersItAtItsBounds(EditorElement element)
    {
        var session = new EditorSession(Pattern());
        session.AddElement(element);

        // Comparing with CurrentImage, which the preview leaves alone, means every changed pixel
        // comes from drawing the element.
        var changed = Changed(session.CurrentImage, session.RenderPreview());

        Assert.Contains(element, session.GetElements());
        Assert.NotEmpty(changed);
        // Strokes and the arrowhead may spill a few pixels past the bounds, no further.
        Assert.All(changed, p => Assert.True(Inside(element.Bounds, p, 8), $"{p}"));
    }

    [Theory]
    [InlineData(HighlightMode.Grayscale)]
    [InlineData(HighlightMode.Blur)]
    public void HighlightMode_ChangesOnlyOutsideItsRegion(HighlightMode mode)
    {
        var session = new EditorSession(Pattern());
        // These highlight modes alter the image around the region and leave the region itself
        // untouched, unlike the default highlight in DrawnElements.
        session.AddElement(new HighlightElement { Bounds = Box, Mode = mode });

        var changed = Changed(session.CurrentImage, session.RenderPreview());

        Assert.NotEmpty(changed);
        Assert.DoesNotContain(changed, p => Inside(Box, p));
    }

    [Fact]
    public void UndoRedo_RevertsAndReappliesAddChangeAndRemove()
    {
        var session = new EditorSession(Pattern());
        var rect = new RectangleElement { Bounds = Box };
        session.AddElement(rect);
        session.Undo();
        Assert.False(session.Contains(rect));
        session.Redo();
        Assert.True(session.Contains(rect));

        // The snapshot is taken before the move. RecordElementChange then pairs it with the
        // element's current state to make one undoable step.
        var before = ElementState.Capture(rect);
        ElementGeometry.Translate(rect, 5, 0);
        session.RecordElementChange(rect, before);
        // An unchanged element records nothing, so the next undo reverts the move.
        session.RecordElementChange(rect, ElementState.Capture(rect));
        session.Undo();
        Assert.Equal(Box, rect.Bounds);
        session.Redo();
        // Redo reapplies the state after the move: Box.X of 20 plus 5 gives 25.
        Assert.Equal(25, rect.Bounds.X);

        session.RemoveElement(rect);
        Assert.False(session.Contains(rect));
        session.Undo();
        Assert.True(session.Contains(rect));

        // A new edit drops what was undone.
        session.Undo();
        // The undo just before reverted the move, putting rect back at Box. This add clears the
        // redo stack; without that, the Redo below would move rect back to X 25.
        session.AddElement(new EllipseElement());
        session.Redo();
        Assert.Equal(Box, rect.Bounds);
    }

    [Fact]
    public void AddElement_NumbersMarkersUpward_KeepingAGivenNumber()
    {
        var session = new EditorSession(Pattern());
        // A marker with no number gets the next one counting up from 1. A number set before adding
        // is kept and does not advance the count, so the third marker gets 2 and the next number
        // is 3.
        NumberElement first = new(), given = new() { Number = 7 }, second = new();

        session.AddElement(first);
        session.AddElement(given);
        session.AddElement(second);

        Assert.Equal((1, 7, 2), (first.Number, given.Number, second.Number));
        Assert.Equal(3, session.GetNextNumber());
    }

    [Fact]
    public void ApplyCrop_BurnsElementsIn_AndUndoRestoresThem()
    {
        var original = Pattern();
        var session = new EditorSession(original);
        var rect = new RectangleElement { Bounds = new(10, 10, 20, 20), FillColor = "#FF0000FF" };
        session.AddElement(rect);
        var changes = 0;
        // The crop and its undo each raise ImageChanged once, which gives the 2 asserted below.
        session.ImageChanged += (_, _) => changes++;

        // The filled rectangle at (10, 10) is burnt in and shifted to (0, 0) by the crop, so pixel
        // (10, 10) of the 50×40 result is its centre.
        session.ApplyCrop(new ScreenRect(10, 10, 50, 40));

        Assert.Equal((50, 40), (session.ImageWidth, session.ImageHeight));
        Assert.Empty(session.GetElements());
        Assert.Equal(Blue, Pixel(session.CurrentImage, 10, 10));

        session.Undo();
        // Undo brings back the very same byte array and the same element object, not copies of
        // them.
        Assert.Same(original, session.CurrentImage);
        Assert.Same(rect, Assert.Single(session.GetElements()));
        Assert.Equal(2, changes);

        // A region running off the image keeps only the part over it.
        session.ApplyCrop(new ScreenRect(90, 80, 50, 50));
        Assert.Equal((10, 20), (session.ImageWidth, session.ImageHeight));

        // A drag along one axis leaves nothing to keep, so the image stays as it is.
        session.ApplyCrop(new ScreenRect(0, 5, 8, 0));
        Assert.Equal((10, 20), (session.ImageWidth, session.ImageHeight));
    }

    [Fact]
    public void ApplyRotate90_TurnsClockwise_BurningElementsIn_AndUndoRestoresThem()
    {
        var session = new EditorSession(Pattern(100, 60));
        var topLeft = Pixel(session.CurrentImage, 0, 0);
        var rect = new RectangleElement { Bounds = new(70, 10, 20, 10), FillColor = "#FF0000FF" };
        session.AddElement(rect);

        // A quarter turn clockwise maps (x, y) to (oldHeight − 1 − y, x) with an old height of 60.
        // The old top-left (0, 0) therefore lands at (59, 0), the top-right corner of the new
        // 60×100 image.
        session.ApplyRotate(90);

        Assert.Equal((60, 100), (session.ImageWidth, session.ImageHeight));
        Assert.Equal(topLeft, Pixel(session.CurrentImage, 59, 0));
        // The shape's centre (80, 15) turns to (60 - 1 - 15, 80).
        Assert.Equal(Blue, Pixel(session.CurrentImage, 44, 80));
        Assert.Empty(session.GetElements());
        session.Undo();
        Assert.Equal((100, 60), (session.ImageWidth, session.ImageHeight));
        Assert.Same(rect, Assert.Single(session.GetElements()));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void ApplyObfuscateOrBlur_ChangesOnlyTheRegion(bool blur)
    {
        var original = Pattern();
        var session = new EditorSession(original);

        if (blur)
            session.ApplyBlur(Box, 5);
        else
            session.ApplyObfuscate(Box, 10);

        // These calls change CurrentImage directly instead of adding an element, so the result is
        // compared with the original bytes.
        var changed = Changed(original, session.CurrentImage);
        Assert.NotEmpty(changed);
        // The smoothed edge of the scaled-up blur may touch the one pixel past the region.
        Assert.All(changed, p => Assert.True(Inside(Box, p, blur ? 1 : 0), $"{p}"));
        session.Undo();
        Assert.Same(original, session.CurrentImage);
    }

    [Fact]
    public void RenderPreview_LeavesOutTheElementBeingEdited()
    {
        var original = Pattern();
        var session = new EditorSession(original);
        var edited = new RectangleElement { Bounds = new(10, 10, 20, 20), FillColor = "#FF0000FF" };
        session.AddElement(edited);
        session.AddElement(new RectangleElement { Bounds = new(60, 60, 20, 20), FillColor = "#FF0000FF" });

        // The except argument skips drawing the element without removing it. Pixel (20, 20) keeps
        // its original colour while the other rectangle still shows at (70, 70).
        var preview = session.RenderPreview(except: edited);

        Assert.Equal(Pixel(original, 20, 20), Pixel(preview, 20, 20));
        Assert.Equal(Blue, Pixel(preview, 70, 70));
        Assert.Equal(2, session.GetElements().Count);
    }

    [Fact]
    public void FlattenToImage_BurnsElementsInAndClearsThem()
    {
        var original = Pattern();
        var session = new EditorSession(original);
        var rect = new RectangleElement { Bounds = new(10, 10, 20, 20), FillColor = "#FF0000FF" };
        session.AddElement(rect);

        // Flattening returns the new image, makes it CurrentImage and clears the elements, all as
        // one undoable step.
        var flat = session.FlattenToImage();

        Assert.Same(flat, session.CurrentImage);
        Assert.Empty(session.GetElements());
        Assert.Equal(Blue, Pixel(flat, 20, 20));

        // Undo and redo take the flatten back and forth, as they do a crop.
        session.Undo();
        Assert.Same(original, session.CurrentImage);
        Assert.Same(rect, Assert.Single(session.GetElements()));
        session.Redo();
        Assert.Same(flat, session.CurrentImage);
        Assert.Empty(session.GetElements());
    }

    [Fact]
    public void Duplicate_IsIndependentOfTheOriginal()
    {
        var session = new EditorSession(Pattern());
        var rect = new RectangleElement { Bounds = Box };
        session.AddElement(rect);
        // GetNextNumber takes a number and advances the counter, using 1 here. The clone copies
        // the counter, which is why it hands out 2.
        session.GetNextNumber();

        // The clone gets its own copies of the elements and an empty history, so changes to it
        // never reach the original session.
        var clone = session.Duplicate();
        var copy = Assert.Single(clone.GetElements());
        ElementGeometry.Translate(copy, 5, 0);
        clone.AddElement(new EllipseElement());
        // The clone's history starts empty, so a second undo cannot remove the copied element.
        clone.Undo();
        // The first undo removed the ellipse. This one has nothing left to undo, so the moved copy
        // stays.
        clone.Undo();

        Assert.NotSame(rect, copy);
        Assert.Equal(Box, rect.Bounds);
        Assert.Single(session.GetElements());
        Assert.Same(copy, Assert.Single(clone.GetElements()));
        Assert.Equal(2, clone.GetNextNumber());
    }
}
