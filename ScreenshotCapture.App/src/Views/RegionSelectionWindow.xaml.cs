/*
 * Shows the frozen full-screen frame in a borderless, topmost window that covers every monitor,
 * and turns a left-button drag into a rectangle in frame pixels. PrepareAsync puts the encoded
 * frame on screen. The pointer handlers share _dragStart to track the drag, and the release
 * handler scales the drag from DIPs to pixels. Finish, the Escape accelerator, a right click or
 * closing the window by any other means all complete one TaskCompletionSource that
 * GetSelectionAsync exposes. Only the first result counts.
 */
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media.Imaging;
using ScreenshotCapture.Capture;
using ScreenshotCapture.Core.Models;
using Windows.Foundation;

namespace ScreenshotCapture.App.Views;

/// <summary>
/// Borderless, topmost overlay over the whole virtual screen that shows the frozen frame and lets
/// the user drag a rectangle on it. The result is in the frame's pixel coordinates.
/// </summary>
public sealed partial class RegionSelectionWindow : Window
{
    private readonly ScreenFrame _frame;
    /// <summary>
    /// Continuations run asynchronously so an awaiter does not run inline inside Finish or the
    /// Closed handler; TrySetResult makes the first result win.
    /// </summary>
    private readonly TaskCompletionSource<ScreenRect?> _selection = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Null whenever no left-button drag is in progress.
    /// </summary>
    private Point? _dragStart;
    /// <summary>
    /// Keeps Close from being called again after the window has already closed.
    /// </summary>
    private bool _closed;

    public RegionSelectionWindow(ScreenFrame frame)
    {
        _frame = frame ?? throw new ArgumentNullException(nameof(frame));
        InitializeComponent();
        Title = "Select a region";
        Closed += (_, _) =>
        {
            _closed = true;
            // A window closed by other means yields null; if Finish already set a result, this
            // call has no effect.
            _selection.TrySetResult(null);
        };

        if (AppWindow.Presenter is OverlappedPresenter presenter)
        {
            presenter.SetBorderAndTitleBar(false, false);
            presenter.IsAlwaysOnTop = true;
            presenter.IsResizable = false;
        }

        ScreenRect bounds = WindowEnumerator.GetVirtualScreenBounds();
        // The virtual screen spans all monitors, so its X and Y can be negative when a monitor
        // sits left of or above the primary one.
        AppWindow.MoveAndResize(new Windows.Graphics.RectInt32(bounds.X, bounds.Y, bounds.Width, bounds.Height));
        AppWindow.IsShownInSwitchers = false;
    }

    /// <summary>Encodes the frozen frame and sets it as the window's background image.</summary>
    public async Task PrepareAsync(CancellationToken cancellationToken)
    {
        // Encoding the whole frame runs off the UI thread.
        byte[] png = await Task.Run(
            () => PngFrameEncoder.EncodeCrop(_frame, new ScreenRect(0, 0, _frame.Width, _frame.Height)),
            cancellationToken);
        // The token passed to Task.Run only stops a task that has not started, so cancellation is
        // checked again after encoding.
        cancellationToken.ThrowIfCancellationRequested();
        var bitmap = new BitmapImage();
        using var stream = new MemoryStream(png);
        await bitmap.SetSourceAsync(stream.AsRandomAccessStream());
        FrameImage.Source = bitmap;
    }

    /// <summary>The selected rectangle, or null when cancelled or empty.</summary>
    public Task<ScreenRect?> GetSelectionAsync() => _selection.Task;

    public void CancelSelection() => Finish(null);

    private void OnPointerPressed(object sender, PointerRoutedEventArgs e)
    {
        PointerPoint point = e.GetCurrentPoint(RootGrid);
        if (point.Properties.IsRightButtonPressed)
        {
            Finish(null);
            return;
        }

        if (point.Properties.IsLeftButtonPressed)
        {
            _dragStart = point.Position;
            // Capturing the pointer makes the release arrive even if it happens outside the grid.
            RootGrid.CapturePointer(e.Pointer);
            UpdateRectangle(point.Position);
            SelectionRect.Visibility = Visibility.Visible;
        }
    }

    private void OnPointerMoved(object sender, PointerRoutedEventArgs e)
    {
        if (_dragStart is not null)
        {
            UpdateRectangle(e.GetCurrentPoint(RootGrid).Position);
        }
    }

    private void OnPointerReleased(object sender, PointerRoutedEventArgs e)
    {
        if (_dragStart is not Point start)
        {
            return;
        }

        _dragStart = null;
        RootGrid.ReleasePointerCapture(e.Pointer);
        Point end = e.GetCurrentPoint(RootGrid).Position;

        // The image is stretched over the window, so DIPs map to frame pixels by the size ratio.
        double scaleX = _frame.Width / RootGrid.ActualWidth;
        double scaleY = _frame.Height / RootGrid.ActualHeight;
        // Min and Max normalise the corners, so a drag in any direction gives a positive width and
        // height.
        int left = (int)Math.Round(Math.Min(start.X, end.X) * scaleX);
        int top = (int)Math.Round(Math.Min(start.Y, end.Y) * scaleY);
        int right = (int)Math.Round(Math.Max(start.X, end.X) * scaleX);
        int bottom = (int)Math.Round(Math.Max(start.Y, end.Y) * scaleY);
        var region = new ScreenRect(left, top, right - left, bottom - top);
        // An empty rectangle reports null, the same result as cancelling.
        Finish(region.IsEmpty ? null : region);
    }

    private void OnEscapeInvoked(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
    {
        args.Handled = true;
        Finish(null);
    }

    private void UpdateRectangle(Point current)
    {
        // With no drag start, the rectangle collapses to a zero-size box at the pointer.
        Point start = _dragStart ?? current;
        Microsoft.UI.Xaml.Controls.Canvas.SetLeft(SelectionRect, Math.Min(start.X, current.X));
        Microsoft.UI.Xaml.Controls.Canvas.SetTop(SelectionRect, Math.Min(start.Y, current.Y));
        SelectionRect.Width = Math.Abs(current.X - start.X);
        SelectionRect.Height = Math.Abs(current.Y - start.Y);
    }

    private void Finish(ScreenRect? result)
    {
        _selection.TrySetResult(result);
        if (!_closed)
        {
            _closed = true;
            Close();
        }
    }
}
