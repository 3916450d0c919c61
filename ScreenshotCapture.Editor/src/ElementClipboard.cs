namespace ScreenshotCapture.Editor;

using ScreenshotCapture.Core.Models;

/// <summary>
/// Holds a copied element for pasting within the editor. The copy only counts as current while
/// the OS clipboard is unchanged since, apart from the editor's own accepted writes.
/// </summary>
public sealed class ElementClipboard
{
    /// <summary>Each Ctrl+V paste lands this many pixels further right and down than the last.</summary>
    private const int PasteOffset = 10;

    private readonly Func<uint> _getSequenceNumber;
    private EditorElement? _element;
    private uint _sequence;
    private int _pasteCount;

    /// <param name="getSequenceNumber">Reads the OS clipboard sequence number.</param>
    public ElementClipboard(Func<uint> getSequenceNumber) => _getSequenceNumber = getSequenceNumber;

    /// <summary>Gets whether an element is kept.</summary>
    public bool HasElement => _element is not null;

    /// <summary>Gets whether an element is kept and the OS clipboard has not changed since.</summary>
    public bool IsCurrent => _element is not null && _getSequenceNumber() == _sequence;

    /// <summary>Keeps a copy of the element and the OS clipboard's sequence number now.</summary>
    public void Copy(EditorElement element)
    {
        _element = element.Clone();
        _sequence = _getSequenceNumber();
        _pasteCount = 0;
    }

    /// <summary>
    /// Accepts the editor's own clipboard write, begun at <paramref name="sequenceBefore"/>, as no
    /// change, unless something else wrote in between.
    /// </summary>
    public void AcceptOwnWrite(uint sequenceBefore)
    {
        if (sequenceBefore == _sequence)
        {
            _sequence = _getSequenceNumber();
        }
    }

    /// <summary>Returns a fresh copy offset a little further on each call, or null when none is kept.</summary>
    public EditorElement? PasteNext()
    {
        if (_element is null)
        {
            return null;
        }

        _pasteCount++;
        var copy = _element.Clone();
        ElementGeometry.Translate(copy, PasteOffset * _pasteCount, PasteOffset * _pasteCount);
        return copy;
    }

    /// <summary>Returns a fresh copy with its top-left corner at the point, or null when none is kept.</summary>
    public EditorElement? PasteAt(double x, double y)
    {
        if (_element is null)
        {
            return null;
        }

        var copy = _element.Clone();
        ElementGeometry.Translate(copy, (int)Math.Round(x) - copy.Bounds.X, (int)Math.Round(y) - copy.Bounds.Y);
        return copy;
    }

    /// <summary>Forgets the kept element.</summary>
    public void Clear() => _element = null;
}
