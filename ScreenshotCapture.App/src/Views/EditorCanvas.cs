using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace ScreenshotCapture.App.Views;

/// <summary>Canvas subclass that exposes the protected <see cref="UIElement.ProtectedCursor" /> setter and hosts the editor overlays.</summary>
public sealed class EditorCanvas : Canvas
{
    /// <summary>Creates the canvas. Children are drawn in this exact order: base image, selection layer, crop badge.</summary>
    /// <param name="baseImage">Image control that displays the captured bitmap; added first so it stays at the back.</param>
    public EditorCanvas(Image baseImage)
    {
        BaseImage = baseImage;

        // Not hit-testable, so pointer input passes through to the canvas beneath it.
        SelectionLayer = new Canvas { IsHitTestVisible = false };

        // Sits in the corner of the committed crop (when crop is the last edit) to show crop is in effect; hidden during live drags.
        CropBadge = new Border
        {
            IsHitTestVisible = false,
            Visibility = Visibility.Collapsed,
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(200, 0, 0, 0)),
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(2),
            Child = new FontIcon
            {
                Glyph = "\uE7A8",
                FontSize = 12,
                Foreground = new SolidColorBrush(Colors.White),
            },
        };

        // Insertion order is the z-order: later children draw on top, so the image must come
        // first.
        Children.Add(BaseImage);
        Children.Add(SelectionLayer);
        Children.Add(CropBadge);
    }

    /// <summary>Gets the image control that paints the captured bitmap or current in‑memory preview.</summary>
    public Image BaseImage { get; }

    /// <summary>Gets the transparent canvas on top of the image where rects and live previews are drawn.</summary>
    public Canvas SelectionLayer { get; }

    /// <summary>Gets the small crop indicator so it stays above rects and live previews while active.</summary>
    public Border CropBadge { get; }

    /// <summary>Exposes ProtectedCursor as a public property so we can change the mouse pointer shape at runtime.</summary>
    public InputCursor Cursor
    {
        // ProtectedCursor is protected on UIElement, so this property is the only way code outside
        // the class can set the pointer shape.
        get => base.ProtectedCursor;
        set => base.ProtectedCursor = value;
    }

    /// <summary>Keeps overlays above rect children added later (same order as the constructor).</summary>
    public void BringOverlaysToFront()
    {
        // SelectionLayer is moved before CropBadge, so the badge ends up last and draws above the
        // selection layer.
        MoveToEnd(SelectionLayer);
        MoveToEnd(CropBadge);
    }

    private void MoveToEnd(UIElement child)
    {
        var index = Children.IndexOf(child);

        // Skips the move when the child is absent (index -1) or already last, since there is
        // nothing to reorder.
        if (index >= 0 && index != Children.Count - 1)
        {
            // Moving to Count - 1 places the child last, which draws it above all other children.
            Children.Move((uint)index, (uint)(Children.Count - 1));
        }
    }
}
