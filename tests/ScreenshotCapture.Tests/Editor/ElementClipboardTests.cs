/*
 * Checks ElementClipboard, which keeps a copied element along with the system clipboard sequence
 * number read through the injected function. IsCurrent is true only while the live number equals
 * the one recorded at the copy or at an accepted write of the editor's own. Each paste returns a
 * new copy with its own Id: PasteNext places each copy further along from the original, and
 * PasteAt places one at a given point.
 */
using ScreenshotCapture.Core.Models;
using ScreenshotCapture.Editor;
using ScreenshotCapture.Editor.Elements;
using Xunit;

namespace ScreenshotCapture.Tests.Editor;

public class ElementClipboardTests
{
    [Fact]
    public void IsCurrent_SurvivesOwnWritesButNotAnotherProgramsWrite()
    {
        uint sequence = 5;
        // The lambda reads the local variable, so the test moves the clipboard sequence simply by
        // changing sequence.
        var clipboard = new ElementClipboard(() => sequence);
        Assert.False(clipboard.IsCurrent);

        clipboard.Copy(new RectangleElement());
        Assert.True(clipboard.IsCurrent);

        // The editor's own image write bumps the number, and is accepted.
        var before = sequence;
        sequence += 2;
        // AcceptOwnWrite is given the number read before the write. It equals the recorded 5, so
        // the new value 7 becomes the recorded one.
        clipboard.AcceptOwnWrite(before);
        Assert.True(clipboard.IsCurrent);

        // Another program wrote first, so the editor's next write is not accepted.
        sequence++;
        before = sequence;
        sequence++;
        // Here the number before the write is 8 while 7 is recorded, so the write is refused and
        // IsCurrent turns false. The element itself is kept until Clear.
        clipboard.AcceptOwnWrite(before);
        Assert.False(clipboard.IsCurrent);
        Assert.True(clipboard.HasElement);

        clipboard.Clear();
        Assert.False(clipboard.HasElement);
    }

    [Fact]
    public void Paste_GivesFreshCopiesFurtherOnEachTimeOrAtAPoint()
    {
        var clipboard = new ElementClipboard(() => 0);
        Assert.Null(clipboard.PasteNext());
        var line = new LineElement { Bounds = new(10, 10, 10, 0), StartPoint = new(10, 10, 0, 0), EndPoint = new(20, 10, 0, 0) };

        clipboard.Copy(line);
        // Moving the line after Copy does not affect what is pasted, so Copy keeps its own
        // snapshot of the element.
        ElementGeometry.Translate(line, 100, 100);
        var first = (LineElement)clipboard.PasteNext()!;
        var second = (LineElement)clipboard.PasteNext()!;
        // The start point goes to the given point, with 50.4 landing on the whole pixel 50.
        var placed = (LineElement)clipboard.PasteAt(50.4, 60)!;

        Assert.NotSame(first, second);
        Assert.NotEqual(first.Id, second.Id);
        // Each PasteNext moves 10 further along both axes from the copied line at (10, 10): the
        // first paste is at (20, 20) and the second at (30, 30).
        Assert.Equal(new ScreenRect(20, 20, 10, 0), first.Bounds);
        Assert.Equal(new ScreenRect(30, 20, 0, 0), first.EndPoint);
        Assert.Equal(new ScreenRect(30, 30, 10, 0), second.Bounds);
        Assert.Equal(new ScreenRect(50, 60, 0, 0), placed.StartPoint);
    }
}
