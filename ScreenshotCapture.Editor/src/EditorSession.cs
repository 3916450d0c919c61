namespace ScreenshotCapture.Editor;

using ScreenshotCapture.Core.Enums;
using ScreenshotCapture.Core.Models;
using ScreenshotCapture.Editor.Elements;
using ScreenshotCapture.Editor.Operations;
using ScreenshotCapture.Editor.Rendering;

/// <summary>
/// Represents the complete editing state for a single screenshot. Holds the
/// base image, an ordered list of editor elements forming the
/// ephemeral overlay layer, the undo/redo history, and UI state such as the
/// currently active tool, zoom level, and pan position.
/// </summary>
public sealed class EditorSession
{
    /// <summary>
    /// Kept in insertion order; display order comes from ZOrder, so readers go through GetElements
    /// rather than this list.
    /// </summary>
    private readonly List<EditorElement> _elements = new();
    private readonly UndoRedoManager _undoRedo = new();

    private const double MinZoom = 0.1;
    private const double MaxZoom = 10.0;

    /// <summary>
    /// Replaced wholesale by crop, rotate, blur, pixelate and flatten, never written into, so undo
    /// can keep old arrays by reference.
    /// </summary>
    private byte[] _currentImage;
    private double _zoomLevel = 1.0;
    private double _strokeThickness = 2.0;
    private double _fontSize = 16.0;
    /// <summary>
    /// Starts at 0, so the first number handed out is 1; 0 on a NumberElement means "not yet
    /// numbered".
    /// </summary>
    private int _numberSequence;

    /// <summary>
    /// Initializes a new <see cref="EditorSession"/> with the given base image.
    /// </summary>
    /// <param name="baseImage">
    /// The screenshot to edit. The bytes are referenced directly; callers must
    /// not mutate the array while the session is alive.
    /// </param>
    public EditorSession(byte[] baseImage)
    {
        ArgumentNullException.ThrowIfNull(baseImage);

        if (baseImage.Length == 0)
        {
            throw new ArgumentException("Base image must not be empty.", nameof(baseImage));
        }

        _currentImage = baseImage;
    }

    /// <summary>
    /// Raised after a bitmap mutation such as crop or rotate completes.
    /// </summary>
    public event EventHandler? ImageChanged;

    /// <summary>
    /// Gets the base screenshot. To access the effective image with
    /// all elements rendered, call <see cref="FlattenToImage"/>.
    /// </summary>
    public byte[] CurrentImage => _currentImage;

    /// <summary>Gets the width of the current base image in physical pixels.</summary>
    public int ImageWidth
    {
        get
        {
            // The image is decoded on every read, so callers reading both sizes in a loop pay for
            // two full decodes each time.
            using var ms = new MemoryStream(_currentImage);
            using var image = System.Drawing.Image.FromStream(ms);
            return image.Width;
        }
    }

    /// <summary>Gets the height of the current base image in physical pixels.</summary>
    public int ImageHeight
    {
        get
        {
            using var ms = new MemoryStream(_currentImage);
            using var image = System.Drawing.Image.FromStream(ms);
            return image.Height;
        }
    }

    /// <summary>
    /// Gets or sets the current zoom level. 1.0 = 100%. Values below <c>0.1</c>
    /// or above <c>10.0</c> are clamped.
    /// </summary>
    public double ZoomLevel
    {
        get => _zoomLevel;
        // Clamped rather than rejected, so a zoom of 0 or a negative wheel step becomes 0.1
        // instead of an error.
        set => _zoomLevel = Math.Clamp(value, MinZoom, MaxZoom);
    }

    /// <summary>
    /// Gets or sets the horizontal pan offset in logical pixels.
    /// </summary>
    public double PanX { get; set; }

    /// <summary>Gets or sets the vertical pan offset in logical pixels.</summary>
    public double PanY { get; set; }

    /// <summary>Gets the currently selected editor tool.</summary>
    public EditorTool ActiveTool { get; private set; }

    /// <summary>
    /// Gets or sets the default stroke thickness applied to newly created
    /// elements. Clamped to the range 1.0–20.0.
    /// </summary>
    public double CurrentStrokeThickness
    {
        get => _strokeThickness;
        set => _strokeThickness = Math.Clamp(value, 1.0, 20.0);
    }

    /// <summary>
    /// Gets or sets the default font size applied to newly created text
    /// elements. Clamped to the range 4–400.
    /// </summary>
    public double CurrentFontSize
    {
        get => _fontSize;
        set => _fontSize = Math.Clamp(value, ElementGeometry.MIN_FONT_SIZE, ElementGeometry.MAX_FONT_SIZE);
    }

    /// <summary>
    /// Gets the undo/redo history for this session.
    /// </summary>
    public UndoRedoManager UndoRedo => _undoRedo;

    /// <summary>Reverts the most recent mutation in the history, if any.</summary>
    public void Undo() => _undoRedo.Undo();

    /// <summary>Re-applies the most recently undone mutation, if any.</summary>
    public void Redo() => _undoRedo.Redo();

    /// <summary>Sets the currently active editor tool.</summary>
    public void SetTool(EditorTool tool) => ActiveTool = tool;

    /// <summary>
    /// Creates a deep copy of this session — useful for "Save As" workflows
    /// where editing continues on a clone while the original is persisted.
    /// </summary>
    public EditorSession Duplicate()
    {
        // The clone shares the same image array; this holds only because image operations always
        // swap in a new array rather than changing one in place.
        var clone = new EditorSession(_currentImage)
        {
            ActiveTool = ActiveTool,
            CurrentStrokeThickness = CurrentStrokeThickness,
            CurrentFontSize = CurrentFontSize,
            ZoomLevel = ZoomLevel,
            _numberSequence = _numberSequence,
        };

        // Elements are copied in ZOrder, which may differ from this list's order; ZOrder values
        // travel with the clones, so rendering order is kept. Undo history and pan are not copied,
        // so the clone starts with an empty history.
        foreach (var element in GetElements())
        {
            clone._elements.Add(element.Clone());
        }

        return clone;
    }

    /// <summary>
    /// Returns the next sequential number for the Number tool, incrementing
    /// the internal counter. Always unique within the session.
    /// </summary>
    public int GetNextNumber() => Interlocked.Increment(ref _numberSequence);

    /// <summary>
    /// Adds an element to the session's overlay layer and records the
    /// operation in the undo/redo history.
    /// </summary>
    public void AddElement(EditorElement element)
    {
        ArgumentNullException.ThrowIfNull(element);

        // An explicit nonzero number is kept as given, so duplicates are possible when callers set
        // one.
        if (element is NumberElement number && number.Number == 0)
        {
            number.Number = GetNextNumber();
        }

        // One above the current highest, not Count, so gaps left by removals do not cause clashes;
        // e.g. ZOrders 0 and 5 give 6.
        element.ZOrder = _elements.Count == 0 ? 0 : _elements.Max(e => e.ZOrder) + 1;

        // The element is only added when Push runs the redo action; if Push does not execute it,
        // nothing appears.
        _undoRedo.Push(new UndoableAction(
            $"Add {element.ToolType}",
            () => _elements.Add(element),
            () => _elements.Remove(element)));
    }

    // ---- Z-order & layer management ----

    /// <summary>
    /// Removes the specified element from the overlay layer and records the
    /// operation in the undo/redo history.
    /// </summary>
    public void RemoveElement(EditorElement element)
    {
        ArgumentNullException.ThrowIfNull(element);

        var index = _elements.IndexOf(element);
        if (index < 0)
        {
            return;
        }

        _undoRedo.Push(new UndoableAction(
            $"Remove {element.ToolType}",
            () => _elements.Remove(element),
            () => _elements.Insert(Math.Min(index, _elements.Count), element)));
    }

    /// <summary>
    /// Sets <see cref="EditorElement.IsSelected"/> to <c>true</c> on the
    /// given element and <c>false</c> on all others. Passing <c>null</c>
    /// deselects all elements.
    /// </summary>
    public void SelectElement(EditorElement element)
    {
        foreach (var item in _elements)
        {
            // Reference comparison, so an equal but distinct element is not selected, and null
            // matches nothing.
            item.IsSelected = ReferenceEquals(item, element);
        }
    }

    /// <summary>
    /// Returns a snapshot of all elements in the session, ordered by their
    /// Z-order (bottom-to-top).
    /// </summary>
    public IReadOnlyList<EditorElement> GetElements()
        => _elements.OrderBy(e => e.ZOrder).ToList().AsReadOnly();

    /// <summary>
    /// Hit-tests all elements in the session, returning the topmost element
    /// that contains the point (or <c>null</c> if none). Elements are checked
    /// in reverse Z-order (top-to-bottom).
    /// </summary>
    public EditorElement? HitTest(double x, double y, double tolerance = 3.0)
    {
        var all = GetElements();
        // Walks from the end of the bottom-to-top list, so where shapes overlap the one drawn on
        // top wins.
        for (var i = all.Count - 1; i >= 0; i--)
        {
            if (ElementGeometry.Contains(all[i], x, y, tolerance))
            {
                return all[i];
            }
        }

        return null;
    }

    /// <summary>
    /// Returns <c>true</c> if the given element is currently present in the
    /// session (not removed by undo, for example).
    /// </summary>
    public bool Contains(EditorElement element) => _elements.Contains(element);

    // ---- Element property mutation with undo tracking ----

    /// <summary>
    /// Records that an element's properties have changed, adding an undoable
    /// action that restores the element's previous state. The element's
    /// current state is captured at the time of the call.
    /// </summary>
    public void RecordElementChange(EditorElement element, ElementState before)
    {
        ArgumentNullException.ThrowIfNull(element);
        var after = ElementState.Capture(element);
        // Record equality compares every captured field; an unchanged element adds no history
        // entry.
        if (after == before)
        {
            return;
        }

        // The lambdas hold the live element, so undo affects it even if it was since removed from
        // the session.
        _undoRedo.Push(new UndoableAction(
            $"Change {element.ToolType}",
            () => after.ApplyTo(element),
            () => before.ApplyTo(element)));
    }

    /// <summary>
    /// Crops the base image to the specified region, rendering all existing
    /// elements onto the image first and clearing the element overlay.
    /// The operation is undoable.
    /// </summary>
    public void ApplyCrop(ScreenRect region)
    {
        var originalImage = _currentImage;
        // A shallow copy of the list: undo restores the same element objects, including any later
        // edits made to them.
        var originalElements = new List<EditorElement>(_elements);

        // Shapes are burned in before cutting because their coordinates would no longer line up
        // with the cropped image.
        var flattened = _elements.Count > 0
            ? ElementRenderer.RenderElements(_currentImage, GetElements())
            : _currentImage;
        // The crop is computed now, not inside the action, so redo reuses these bytes instead of
        // recomputing them.
        var cropped = CropOperation.Crop(flattened, region);

        _undoRedo.Push(new UndoableAction(
            "Crop",
            () =>
            {
                _currentImage = cropped;
                // Cleared because the shapes are now part of the pixels; keeping them would draw
                // them twice.
                _elements.Clear();
                OnImageChanged();
            },
            () =>
            {
                _currentImage = originalImage;
                _elements.Clear();
                _elements.AddRange(originalElements);
                OnImageChanged();
            }));
    }

    /// <summary>
    /// Rotates the base image by the specified number of degrees, rendering all
    /// existing elements onto the image first and clearing the element overlay,
    /// as a crop does. The operation is undoable.
    /// </summary>
    public void ApplyRotate(float degrees)
    {
        var before = _currentImage;
        var originalElements = new List<EditorElement>(_elements);
        // Shapes are burned in before turning because their coordinates would no longer line up
        // with the rotated image.
        var flattened = _elements.Count > 0
            ? ElementRenderer.RenderElements(_currentImage, GetElements())
            : _currentImage;
        // Computed once up front, so repeated undo and redo swap between the same two arrays.
        var after = RotateOperation.Rotate(flattened, degrees);

        _undoRedo.Push(new UndoableAction(
            $"Rotate {degrees}°",
            () =>
            {
                _currentImage = after;
                _elements.Clear();
                OnImageChanged();
            },
            () =>
            {
                _currentImage = before;
                _elements.Clear();
                _elements.AddRange(originalElements);
                OnImageChanged();
            }));
    }

    /// <summary>
    /// Applies pixelate obfuscation to the specified region of the base image.
    /// The operation is undoable.
    /// </summary>
    public void ApplyObfuscate(ScreenRect region, int pixelSize)
    {
        var before = _currentImage;
        // Undoing restores the unpixelated bytes, so the hidden region is readable again through
        // undo.
        var after = ObfuscateOperation.Pixelate(_currentImage, region, pixelSize);

        _undoRedo.Push(new UndoableAction(
            "Obfuscate region",
            () =>
            {
                _currentImage = after;
                OnImageChanged();
            },
            () =>
            {
                _currentImage = before;
                OnImageChanged();
            }));
    }

    /// <summary>
    /// Applies blur to the specified region of the base image.
    /// The operation is undoable.
    /// </summary>
    public void ApplyBlur(ScreenRect region, int blurRadius)
    {
        var before = _currentImage;
        var after = BlurOperation.Apply(_currentImage, region, blurRadius);

        _undoRedo.Push(new UndoableAction(
            "Blur region",
            () =>
            {
                _currentImage = after;
                OnImageChanged();
            },
            () =>
            {
                _currentImage = before;
                OnImageChanged();
            }));
    }

    /// <summary>
    /// Renders the current base image with the current element set (excluding
    /// <paramref name="except"/> if specified) and returns the rendered
    /// bytes without changing the session.
    /// </summary>
    /// <param name="except">
    /// Optional element to exclude from the render (e.g. the element being
    /// edited during a canvas drag).
    /// </param>
    /// <returns>The rendered image bytes, or the base image if no elements remain.</returns>
    public byte[] RenderPreview(EditorElement? except = null)
    {
        // Matched by reference, so only the exact instance being dragged is left out.
        var elements = except is null
            ? GetElements()
            : GetElements().Where(e => !ReferenceEquals(e, except)).ToList();

        if (elements.Count == 0)
        {
            // Returns the stored array itself, not a copy.
            return _currentImage;
        }

        return ElementRenderer.RenderElements(_currentImage, elements);
    }

    /// <summary>
    /// Renders the current base image with all elements onto a new image and
    /// updates <see cref="CurrentImage"/>. All elements are cleared after the
    /// flatten operation completes. The operation is undoable, as a crop is.
    /// </summary>
    /// <returns>The flattened image bytes.</returns>
    public byte[] FlattenToImage()
    {
        var before = _currentImage;
        var originalElements = new List<EditorElement>(_elements);
        // Pushed to history like crop, so undo brings the image and the elements back before any
        // earlier entry that refers to them runs.
        var rendered = ElementRenderer.RenderElements(_currentImage, GetElements());
        _undoRedo.Push(new UndoableAction(
            "Flatten",
            () =>
            {
                _currentImage = rendered;
                _elements.Clear();
                OnImageChanged();
            },
            () =>
            {
                _currentImage = before;
                _elements.Clear();
                _elements.AddRange(originalElements);
                OnImageChanged();
            }));
        return rendered;
    }

    private void OnImageChanged() => ImageChanged?.Invoke(this, EventArgs.Empty);
}
