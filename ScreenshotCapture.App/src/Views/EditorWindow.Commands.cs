/*
 * Provides the editor window's commands as one part of a partial class. Toolbar, keyboard and
 * context-menu handlers act on the active tab's EditorSession, and a pointer-gesture state machine
 * on the canvas draws new elements or moves and reshapes the selected one, recording one undo step
 * per finished gesture. A TextBox laid over the canvas handles typing into text elements. Most
 * commands first commit any pending inline text edit, then change the session, then call
 * RefreshPreview, which reloads the bitmap, redraws the selection adorner and may auto-copy. The
 * fields _selectedElement, _gesture, _gestureBefore, _editingText and _textEditor carry state
 * between these handlers, and stroke and font sizes move along fixed preset arrays.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using ScreenshotCapture.App.Logging;
using ScreenshotCapture.App.Models;
using ScreenshotCapture.App.Services;
using ScreenshotCapture.Core.Enums;
using ScreenshotCapture.Core.Models;
using ScreenshotCapture.Editor;
using ScreenshotCapture.Editor.Elements;
using ScreenshotCapture.Editor.Operations;
using ScreenshotCapture.Editor.Rendering;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace ScreenshotCapture.App.Views;

/// <summary>Editor commands: paste new tab, thickness/zoom/navigation, file and destination actions.</summary>
public sealed partial class EditorWindow
{
    // ---- paste ----

    private void OnPasteAsNewTab(Microsoft.UI.Xaml.Input.KeyboardAccelerator sender, Microsoft.UI.Xaml.Input.KeyboardAcceleratorInvokedEventArgs args)
    {
        // The shortcut fires before the inline editor's own handling, so Ctrl+V
        // pastes into the text being composed rather than opening a new tab.
        if (_textEditor is not null)
        {
            return;
        }

        // Leaving Handled false in the branch above lets the key press continue to the focused
        // TextBox; from here on the shortcut is consumed whichever paste path runs.
        args.Handled = true;
        // An element copied inside the editor wins over the OS clipboard image only while
        // _elementClipboard reports it as current and a tab is open; otherwise the clipboard image
        // opens in a new tab.
        if (_elementClipboard.IsCurrent && ActiveSession is not null)
        {
            // PasteNext supplies the element to add; AddPastedElement ignores a null result and
            // otherwise adds, selects and re-renders it.
            AddPastedElement(_elementClipboard.PasteNext());
            return;
        }

        PasteClipboardAsNewTab();
    }

    /// <summary>
    /// The toolbar button always takes the image path, even when an element copied in the editor is
    /// waiting.
    /// </summary>
    private void OnPasteButtonClicked(object sender, Microsoft.UI.Xaml.RoutedEventArgs e) =>
        PasteClipboardAsNewTab();

    /// <summary>Pastes the full clipboard image into a fresh tab (Windows-style paste).</summary>
    public void PasteClipboardAsNewTab()
    {
        var imageData = InsertOperation.InsertFromClipboard();
        // A null or zero-length result both mean no usable image, so only the status text changes
        // and no tab is created.
        if (imageData is null || imageData.Length == 0)
        {
            StatusTool.Text = "No image on clipboard";
            return;
        }

        // The stored default is clamped to the 1–20 range the thickness combo offers, so a saved 0
        // starts the tab at 1 and a saved 35 starts it at 20.
        var thickness = Math.Clamp(_configStore.Current.EditorStrokeThickness, 1, 20);
        var session = new EditorSession(imageData)
        {
            CurrentStrokeThickness = thickness,
        };
        // AddTab appends the tab and selects it, so the pasted image becomes the active session.
        AddTab(session, "Pasted Image");
    }

    /// <summary>
    /// Runs whenever the combo's selection changes, including when SyncThicknessComboFromSession
    /// sets SelectedIndex in code, so it also repeats values that are already applied.
    /// </summary>
    private void OnThicknessSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (ActiveSession is null)
        {
            return;
        }

        if (ThicknessCombo.SelectedItem is not ComboBoxItem selected)
        {
            return;
        }

        var raw = selected.Content;
        // Combo items can carry their size as an int or as text: "5" parses to 5, and anything
        // that does not parse becomes 0, which the range check below rejects.
        var value = raw is int i ? i
            : raw is string s && int.TryParse(s, out var n) ? n
            : 0;
        if (value is < 1 or > 20)
        {
            return;
        }

        // The new value becomes the session default for later shapes and is also pushed straight
        // onto any selected element.
        ActiveSession.CurrentStrokeThickness = value;
        UpdateStatusBar();

        // Adjust the thickness of the currently selected element (live).
        if (_selectedElement is not null)
        {
            _selectedElement.StrokeThickness = value;
            RefreshPreview();
        }

        // The returned task is not awaited; PersistStrokeThicknessAsync catches its own failures,
        // so none escape from here.
        PersistStrokeThicknessAsync(value);
    }

    // Ctrl+= / Ctrl+- on the main keyboard change stroke thickness.
    private void RegisterOemKeyAccelerators()
    {
        // Both accelerators are attached to RootGrid in code, and each handler marks the press
        // handled in every branch.
        var increase = new Microsoft.UI.Xaml.Input.KeyboardAccelerator
        {
            Key = (Windows.System.VirtualKey)0xBB,
            Modifiers = Windows.System.VirtualKeyModifiers.Control,
        };
        increase.Invoked += OnIncreaseThickness;

        var decrease = new Microsoft.UI.Xaml.Input.KeyboardAccelerator
        {
            Key = (Windows.System.VirtualKey)0xBD,
            Modifiers = Windows.System.VirtualKeyModifiers.Control,
        };
        decrease.Invoked += OnDecreaseThickness;

        RootGrid.KeyboardAccelerators.Add(increase);
        RootGrid.KeyboardAccelerators.Add(decrease);
    }

    // ---- tool selection ----

    private void OnToolSelected(object sender, RoutedEventArgs e)
    {
        // The button's Tag must be the exact name of an EditorTool value; buttons whose tag does
        // not parse are ignored.
        if (sender is FrameworkElement element && element.Tag is string tag
            && Enum.TryParse<EditorTool>(tag, out var tool))
        {
            SetActiveTool(tool);
        }
    }

    private void SetActiveTool(EditorTool tool)
    {
        if (ActiveSession is null)
        {
            return;
        }

        // The inline edit is committed before the tool changes, so the text typed so far is stored
        // with the tool it was started under.
        CommitTextEdit();
        ActiveSession.SetTool(tool);
        UpdateToolCursor();
        UpdateToolButtons();
        UpdateStatusBar();
    }

    private void UpdateToolButtons()
    {
        // With no active tab this is null, no button tag can match it, and every button is drawn
        // as inactive.
        var active = ActiveSession?.ActiveTool;
        foreach (var button in ToolButtons.Children.OfType<Button>())
        {
            // Uses the same Tag-to-EditorTool parsing as OnToolSelected, so the highlighted button
            // is the one that selects the current tool.
            var isActive = button.Tag is string tag
                           && Enum.TryParse<EditorTool>(tag, out var tool)
                           && tool == active;
            button.Background = isActive ? ActiveToolBackground : TransparentBrush;
            button.BorderBrush = isActive ? AdornerAccent : TransparentBrush;
            button.BorderThickness = new Thickness(isActive ? 1 : 0);
        }
    }

    // ---- toolbar ----

    private void OnRotateClicked(object sender, RoutedEventArgs e) =>
        ActiveSession?.ApplyRotate(90);

    /// <summary>
    /// Committing first turns a pending inline edit into its own undo step before Undo runs,
    /// instead of leaving the TextBox over a state that no longer matches it.
    /// </summary>
    private void OnUndoClicked(object sender, RoutedEventArgs e)
    {
        if (ActiveSession is null)
        {
            return;
        }

        CommitTextEdit();
        ActiveSession.Undo();
        RefreshPreview();
        // Undo can change the font size of the selected text element, so the combo is re-read from
        // the element that is now current.
        SyncFontSizeCombo();
    }

    private void OnRedoClicked(object sender, RoutedEventArgs e)
    {
        if (ActiveSession is null)
        {
            return;
        }

        CommitTextEdit();
        ActiveSession.Redo();
        RefreshPreview();
        // Same order as undo: commit, step the history, re-render, then re-read the font size.
        SyncFontSizeCombo();
    }

    // Steps snap onto the same size sets as the toolbar controls so the size shown there
    // changes on every step, instead of creeping along one-unit increments.
    private static readonly int[] ThicknessSteps = { 1, 2, 3, 5, 8, 10, 15, 20 };

    /// <summary>
    /// Must stay sorted ascending, because ApplyFontSizeStep looks sizes up with
    /// Array.BinarySearch; it is also the font-size combo's ItemsSource, so positions here are the
    /// combo's indexes.
    /// </summary>
    private static readonly double[] FontSizeSteps =
        { 8, 10, 12, 14, 16, 18, 20, 24, 28, 32, 36, 42, 48, 56, 64, 72 };

    /// <summary>
    /// Brushes for tool buttons and selection adorners, created once per type and reused on every
    /// redraw rather than allocated each time.
    /// </summary>
    private static readonly SolidColorBrush ActiveToolBackground = new(Windows.UI.Color.FromArgb(70, 0, 120, 215));
    private static readonly SolidColorBrush TransparentBrush = new(Microsoft.UI.Colors.Transparent);
    private static readonly SolidColorBrush AdornerAccent = new(Windows.UI.Color.FromArgb(255, 0, 120, 215));
    private static readonly SolidColorBrush AdornerLight = new(Microsoft.UI.Colors.White);
    private static readonly SolidColorBrush AdornerDark = new(Windows.UI.Color.FromArgb(200, 0, 0, 0));

    // TextBox visual-state resources made transparent so the canvas shows through while the
    // inline editor is focused. The foreground keys get the element's font colour instead.
    private static readonly string[] TransparentTextBoxKeys =
    {
        "TextControlBackground",
        "TextControlBackgroundPointerOver",
        "TextControlBackgroundFocused",
        "TextControlBorderBrush",
        "TextControlBorderBrushPointerOver",
        "TextControlBorderBrushFocused",
    };

    /// <summary>
    /// Applied to the inline TextBox's resources with the element's font brush in
    /// CreateInlineTextBox, so the text keeps its colour when hovered or focused.
    /// </summary>
    private static readonly string[] ForegroundTextBoxKeys =
    {
        "TextControlForeground",
        "TextControlForegroundPointerOver",
        "TextControlForegroundFocused",
    };

    // ---- keyboard ----

    private void OnIncreaseThickness(Microsoft.UI.Xaml.Input.KeyboardAccelerator sender,
        Microsoft.UI.Xaml.Input.KeyboardAcceleratorInvokedEventArgs args)
    {
        // With no session the shortcut is still marked handled, so the key does nothing at all.
        if (ActiveSession is null)
        {
            args.Handled = true;
            return;
        }

        // A text element under edit or selected takes Ctrl+plus as a font-size step instead of a
        // stroke change.
        if ((_editingText ?? _selectedElement) is TextElement textElement)
        {
            ApplyFontSizeStep(textElement, 1);
        }
        else
        {
            // Rounding maps the session thickness onto a preset: 5 is at index 3, so the next step
            // is 8; 4.6 also rounds to 5.
            var index = Array.IndexOf(ThicknessSteps, (int)Math.Round(ActiveSession.CurrentStrokeThickness));
            // Off-preset trace: 4 is not found, the largest preset below it is 3 at index 2, and
            // the step goes to 5; below 1 FindLastIndex returns -1 and the step goes to 1.
            if (index < 0)
            {
                // Not a preset: start from the largest preset below it, so the step goes up.
                index = Array.FindLastIndex(ThicknessSteps, step => step < ActiveSession.CurrentStrokeThickness);
            }

            // At the top preset, 20, the index is already last and nothing changes.
            if (index < ThicknessSteps.Length - 1)
            {
                ApplyThickness(ThicknessSteps[index + 1]);
            }
        }

        args.Handled = true;
    }

    private void OnDecreaseThickness(Microsoft.UI.Xaml.Input.KeyboardAccelerator sender,
        Microsoft.UI.Xaml.Input.KeyboardAcceleratorInvokedEventArgs args)
    {
        if (ActiveSession is null)
        {
            args.Handled = true;
            return;
        }

        if ((_editingText ?? _selectedElement) is TextElement textElement)
        {
            ApplyFontSizeStep(textElement, -1);
        }
        else
        {
            // Decrease trace: 8 is at index 4, so the step goes to 5; an off-preset value such as
            // 4 gets index 1 and goes to ThicknessSteps[0], which is 1.
            var index = Array.IndexOf(ThicknessSteps, (int)Math.Round(ActiveSession.CurrentStrokeThickness));
            if (index < 0)
            {
                index = 1;   // unknown previous value: step down to the finest size
            }

            // At 1, index 0, there is nothing smaller and the value stays.
            if (index > 0)
            {
                ApplyThickness(ThicknessSteps[index - 1]);
            }
        }

        args.Handled = true;
    }

    // Steps to the next size in either direction. An off-preset size steps onto the preset on
    // the correct side rather than skipping one.
    private void ApplyFontSizeStep(TextElement textElement, int direction)
    {
        // BinarySearch returns the bitwise complement of the insertion point when the size is
        // missing: 13 yields ~3, so up goes to index 3 (14) and down to index 2 (12); a found 14
        // at index 3 goes up to 16.
        var index = Array.BinarySearch(FontSizeSteps, textElement.FontSize);
        index = index >= 0 ? index + direction : (direction > 0 ? ~index : ~index - 1);
        // The clamp keeps the ends in place: 72 stepping up stays 72, and 6 stepping down (~0 - 1
        // = -1) lands on 8.
        index = Math.Clamp(index, 0, FontSizeSteps.Length - 1);

        ApplyFontSize(FontSizeSteps[index]);
    }

    /// <summary>
    /// Shared by the Ctrl+plus and Ctrl+minus handlers: sets the session default, changes any
    /// selected element live, moves the combo to match, then refreshes the status bar and saves the
    /// value.
    /// </summary>
    private void ApplyThickness(int value)
    {
        if (ActiveSession is null)
        {
            return;
        }

        ActiveSession.CurrentStrokeThickness = value;

        if (_selectedElement is not null)
        {
            _selectedElement.StrokeThickness = value;
            RefreshPreview();
        }

        SyncThicknessComboFromSession();

        UpdateStatusBar();
        PersistStrokeThicknessAsync(value);
    }

    /// <summary>
    /// Writes the value into the config store's Current settings and saves them; callers do not
    /// await it, and any failure is swallowed below.
    /// </summary>
    private async Task PersistStrokeThicknessAsync(double value)
    {
        try
        {
            // Track the app-wide current value (not the per-editor capture snapshot),
            // so next captures and new editors start where the user left off.
            var settings = _configStore.Current;
            // Clamped again because callers pass any double; the stored setting stays within the
            // 1–20 range that PasteClipboardAsNewTab expects.
            settings.EditorStrokeThickness = Math.Clamp(value, 1, 20);
            // ConfigureAwait(false) is harmless here because nothing after the await touches the
            // window.
            await _configStore.SaveAsync(settings).ConfigureAwait(false);
        }
        catch
        {
            // fire-and-forget; transient IO/locking failures are non-fatal
        }
    }

    private void OnZoomInClicked(object sender, RoutedEventArgs e)
    {
        if (ActiveSession is null || _activeScrollViewer is null)
        {
            return;
        }

        // Each click multiplies the zoom by 1.25 up to ViewportFit.MaxZoom, so 1.0 becomes 1.25
        // and then 1.5625.
        ActiveSession.ZoomLevel = Math.Min(ActiveSession.ZoomLevel * 1.25, ViewportFit.MaxZoom);
        // Null offsets leave the scroll position to the ScrollViewer; only the zoom factor is
        // requested.
        _activeScrollViewer.ChangeView(null, null, (float)ActiveSession.ZoomLevel);
        UpdateStatusBar();
    }

    private void OnZoomOutClicked(object sender, RoutedEventArgs e)
    {
        if (ActiveSession is null || _activeScrollViewer is null)
        {
            return;
        }

        // Divides by 1.25 down to ViewportFit.MinZoom, so 1.0 becomes 0.8 and then 0.64.
        ActiveSession.ZoomLevel = Math.Max(ActiveSession.ZoomLevel / 1.25, ViewportFit.MinZoom);
        _activeScrollViewer.ChangeView(null, null, (float)ActiveSession.ZoomLevel);
        UpdateStatusBar();
    }

    private void OnFitToScreenClicked(object sender, RoutedEventArgs e)
    {
        if (ActiveSession is null || _activeScrollViewer is null)
        {
            return;
        }

        // A zero dimension would make the divisions below produce infinity, so fitting is skipped.
        if (ActiveSession.ImageWidth <= 0 || ActiveSession.ImageHeight <= 0)
        {
            return;
        }

        var zoomX = _activeScrollViewer.ActualWidth / ActiveSession.ImageWidth;
        var zoomY = _activeScrollViewer.ActualHeight / ActiveSession.ImageHeight;
        // The smaller ratio fits the whole image: an 800x600 viewport and a 1600x900 image give
        // 0.5 and 0.667, so the zoom is 0.5.
        ActiveSession.ZoomLevel = Math.Min(zoomX, zoomY);
        _activeScrollViewer.ChangeView(null, null, (float)ActiveSession.ZoomLevel);
        UpdateStatusBar();
    }

    // ---- save / copy / print / email ----

    private async void OnSaveClicked(object sender, RoutedEventArgs e) =>
        await RunToolbarCommandAsync("Save",
            () => ActiveSession is null ? Task.CompletedTask : SaveSessionAsync(ActiveSession));

    /// <summary>
    /// Throws on failure rather than catching; callers wrap it in RunToolbarCommandAsync, which
    /// logs the error and shows it in the status bar.
    /// </summary>
    private async Task SaveSessionAsync(EditorSession session)
    {
        var picker = new FileSavePicker();
        var hwnd = WindowNative.GetWindowHandle(this);
        // A desktop WinUI window must hand its handle to the picker before showing it;
        // PickSaveFileAsync fails without that.
        InitializeWithWindow.Initialize(picker, hwnd);
        picker.SuggestedStartLocation = PickerLocationId.PicturesLibrary;
        // The suggested name uses the local time, so two saves within the same second propose the
        // same name.
        picker.SuggestedFileName = $"Screenshot_{DateTime.Now:yyyyMMdd_HHmmss}";
        picker.FileTypeChoices.Add("JPEG Image", [".jpg"]);
        picker.FileTypeChoices.Add("PNG Image", [".png"]);
        picker.FileTypeChoices.Add("Bitmap Image", [".bmp"]);
        picker.FileTypeChoices.Add("GIF Image", [".gif"]);
        picker.FileTypeChoices.Add("TIFF Image", [".tiff"]);

        var file = await picker.PickSaveFileAsync();
        // A cancelled picker returns null and nothing is written.
        if (file is not null)
        {
            // Saved files use the same codec as auto-saved captures; the clipboard keeps PNG.
            var bytes = ImageFileEncoder.Encode(
                session.RenderPreview(), file.FileType, _configStore.Current.JpegQuality);
            // The extension the user picked, passed as file.FileType above, decides which encoder
            // ImageFileEncoder uses, and the whole buffer is written to the chosen file.
            await Windows.Storage.FileIO.WriteBytesAsync(file, bytes);
        }
    }

    /// <summary>
    /// async void is required by the event signature; CopyToClipboardAsync catches its own
    /// failures, so none reach this handler.
    /// </summary>
    private async void OnCopyClicked(object sender, RoutedEventArgs e) =>
        await CopyImageExplicitlyAsync(ActiveSession);

    /// <summary>
    /// An explicit copy is a user request, so it goes through the coordinator's explicit path
    /// rather than the automatic-copy one. Any copied elements are discarded, since the OS
    /// clipboard now holds the image.
    /// </summary>
    private async Task CopyImageExplicitlyAsync(EditorSession? session)
    {
        if (session is null)
        {
            return;
        }

        _elementClipboard.Clear();
        // The image is rendered before the coordinator runs, so the copied bytes match the session
        // at the moment of the request.
        var imageData = session.RenderPreview();
        await CaptureClipboardCoordinator.ExplicitCopyAsync(() => CopyToClipboardAsync(imageData));
    }

    private async void OnPrintClicked(object sender, RoutedEventArgs e)
    {
        if (ActiveSession is null)
        {
            return;
        }

        // Rendered and named before RunToolbarCommandAsync runs, so the printer destination gets a
        // fixed PNG-named snapshot.
        var imageData = ActiveSession.RenderPreview();
        var fileName = $"Screenshot_{DateTime.Now:yyyyMMdd_HHmmss}.png";
        await RunToolbarCommandAsync("Print",
            () => _destinations.SendToAsync(DestinationType.Printer, imageData, fileName));
    }

    private async void OnEmailClicked(object sender, RoutedEventArgs e)
    {
        if (ActiveSession is null)
        {
            return;
        }

        // Same snapshot and PNG file name as printing, sent to the email destination instead.
        var imageData = ActiveSession.RenderPreview();
        var fileName = $"Screenshot_{DateTime.Now:yyyyMMdd_HHmmss}.png";
        await RunToolbarCommandAsync("Email",
            () => _destinations.SendToAsync(DestinationType.Email, imageData, fileName));
    }

    /// <summary>
    /// Runs a fire-and-forget editor toolbar command, logging any failure so it can't
    /// fault silently.
    /// </summary>
    private async Task RunToolbarCommandAsync(string name, Func<Task> command)
    {
        try
        {
            // Awaiting inside the try is what routes asynchronous failures into the catch; a task
            // returned without being awaited would bypass it.
            await command();
        }
        catch (Exception ex)
        {
            Log.Error(ex, $"Editor {name} command failed");
            // The status bar shows the exception text until the next UpdateStatusBar call
            // overwrites StatusTool.
            StatusTool.Text = $"{name} failed: {ex.Message}";
        }
    }

    /// <summary>
    /// With no subscriber the null-conditional call does nothing.
    /// </summary>
    private void OnAboutClicked(object sender, RoutedEventArgs e) =>
        AboutRequested?.Invoke(this, EventArgs.Empty);

    private async Task CopyToClipboardAsync(byte[] imageData)
    {
        try
        {
            // The sequence number is read before the write and passed to AcceptOwnWrite; read
            // afterwards, it would already include this write.
            var sequenceBefore = ShellNative.GetClipboardSequenceNumber();
            await _destinations.SendToAsync(DestinationType.Clipboard, imageData, "clipboard.png");
            // Only reached when the send succeeded; a thrown write skips it and is swallowed
            // below.
            _elementClipboard.AcceptOwnWrite(sequenceBefore);
        }
        catch
        {
            // ignore: clipboard write is best-effort
        }
    }

    // ---- view helpers ----

    private void RefreshPreview()
    {
        // Needs an active session plus the active tab's image and canvas; with any of them missing
        // nothing renders.
        if (ActiveSession is null || _activeBaseImage is null || _activeCanvas is null)
        {
            return;
        }

        // Render off-canvas, then swap the decoded bitmap in as a single frame, exactly like
        // undo/redo.
        var imageData = ActiveSession.RenderPreview(_editingText);
        LoadImageToCanvas(ActiveSession, _activeBaseImage, _activeCanvas, imageData);
        // The adorner is rebuilt after the image because an undo or a removed element can leave
        // the selection pointing at nothing.
        UpdateSelectionAdorner();

        // Auto-copy to the clipboard after each edit, when enabled.
        if (CaptureClipboardCoordinator.ShouldAutoCopy(_configStore.Current))
        {
            // The task is discarded; CopyToClipboardAsync swallows its own errors. This runs on
            // every refresh, including each pointer move during a drag.
            _ = CopyToClipboardAsync(imageData);
        }
    }

    /// <summary>
    /// Without imageData the session's CurrentImage is loaded, as CreateTabViewItem does for a new
    /// tab; the image and canvas are sized from the session, so canvas units equal image pixels at
    /// zoom 1.
    /// </summary>
    private static void LoadImageToCanvas(EditorSession session, Microsoft.UI.Xaml.Controls.Image baseImage, Microsoft.UI.Xaml.Controls.Canvas canvas, byte[]? imageData = null)
    {
        var data = imageData ?? session.CurrentImage;
        var bitmap = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage();
        using var stream = new MemoryStream(data);
        // SetSource reads the stream synchronously, so disposing the MemoryStream when the method
        // returns comes after the decode.
        bitmap.SetSource(stream.AsRandomAccessStream());
        baseImage.Source = bitmap;
        baseImage.Width = session.ImageWidth;
        baseImage.Height = session.ImageHeight;
        canvas.Width = session.ImageWidth;
        canvas.Height = session.ImageHeight;
    }

    /// <summary>
    /// Only the active tab's session is subscribed (see OnTabSelectionChanged), and the handler
    /// re-reads ActiveSession when it runs rather than using the sender.
    /// </summary>
    private void OnImageChanged(object? sender, EventArgs e) =>
        DispatcherQueue.TryEnqueue(() =>
        {
            if (ActiveSession is null || _activeBaseImage is null || _activeCanvas is null)
            {
                return;
            }

            // Rendered with the elements, which an undone crop brings back and a rotate keeps.
            var imageData = ActiveSession.RenderPreview(_editingText);
            LoadImageToCanvas(ActiveSession, _activeBaseImage, _activeCanvas, imageData);
            // Crop, rotate and undo can change ImageWidth and ImageHeight, so the dimensions in
            // the status bar are refreshed here.
            UpdateStatusBar();

            if (CaptureClipboardCoordinator.ShouldAutoCopy(_configStore.Current))
            {
                _ = CopyToClipboardAsync(imageData);
            }
        });

    /// <summary>Updates only the right side of the footer; the edit status text stays put.</summary>
    public void SetUpdateStatusText(string text)
    {
        // A null message throws instead of clearing the footer; an empty string clears it.
        ArgumentNullException.ThrowIfNull(text);

        StatusUpdate.Text = text;
        // The status text may be ellipsized; the tooltip restores the full message.
        ToolTipService.SetToolTip(StatusUpdate, text);
    }

    // ---- status bar ----

    private void UpdateStatusBar()
    {
        // Every call rewrites StatusTool with the tool name, so messages such as "No image on
        // clipboard" last only until the next update.
        if (ActiveSession is null)
        {
            return;
        }

        StatusDimensions.Text = $"{ActiveSession.ImageWidth} x {ActiveSession.ImageHeight}";
        StatusThickness.Text = $"Stroke: {ActiveSession.CurrentStrokeThickness:F0}px";
        StatusTool.Text = ActiveSession.ActiveTool.ToString();
        // ZoomLevel is a factor, so 1.25 shows as "125%".
        StatusZoom.Text = $"{ActiveSession.ZoomLevel * 100:F0}%";
    }

    // ---- canvas pointer handling (tool operations and element manipulation) ----

    private double CanvasZoom => _activeScrollViewer?.ZoomFactor ?? 1.0;

    // Converts a size in screen pixels into canvas units at the current zoom, so
    // adorners and hit tolerances keep a fixed on-screen size.
    private double ToImage(double screenPixels) => screenPixels / CanvasZoom;

    /// <summary>
    /// None means idle and only drives hover cursors; Draw shows a preview shape until release;
    /// Move drags the selected element; Transform drags one of its handles.
    /// </summary>
    private enum PointerGesture { None, Draw, Move, Transform }

    // A press that never moves past this slop is a click rather than a drag.
    private const double ClickScreenSlop = 3;

    // Size a click-placed shape gets, centred on the click.
    private const double DefaultShapeScreenSize = 120;

    /// <summary>
    /// These sizes are in screen pixels and pass through ToImage before use; at zoom 2 the 4-pixel
    /// hit tolerance is 2 image units.
    /// </summary>
    private const double HandleScreenRadius = 6;
    /// <summary>
    /// Distance of the rotate handle from the element; the same value feeds drawing in
    /// UpdateSelectionAdorner and hit testing in HitSelectionHandle, so the two line up.
    /// </summary>
    private const double RotateScreenOffset = 24;
    private const double HitScreenTolerance = 4;

    /// <summary>
    /// Set by BeginGesture on press and reset to None on release, on capture loss and on tab
    /// change.
    /// </summary>
    private PointerGesture _gesture = PointerGesture.None;
    private SelectionHandle _gestureHandle = SelectionHandle.None;
    /// <summary>
    /// Snapshot of the selected element when the gesture began; Move, Transform and the undo record
    /// all start from it. It is only refreshed when an element is selected, and only read when one
    /// is.
    /// </summary>
    private ElementState _gestureBefore;

    private void OnCanvasPointerPressed(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        // Only left-button presses start anything; the right button is handled by
        // OnCanvasRightTapped.
        if (ActiveSession is null || _activeCanvas is null)
        {
            return;
        }

        var pointer = e.GetCurrentPoint(_activeCanvas);
        if (!pointer.Properties.IsLeftButtonPressed)
        {
            return;
        }

        // Committing first means a click elsewhere ends the current inline edit before any new
        // gesture or selection.
        CommitTextEdit();

        var position = pointer.Position;
        // The press point serves as the move origin, the preview anchor and the reference for
        // telling a click from a drag.
        _dragStart = position;

        if (_selectedElement is not null)
        {
            // Handles of the selected element are tested before the tool runs, so they can be
            // grabbed even while a drawing tool is active.
            var handle = HitSelectionHandle(position);
            if (handle != SelectionHandle.None)
            {
                _gestureHandle = handle;
                BeginGesture(PointerGesture.Transform, e);
                return;
            }
        }

        switch (ActiveSession.ActiveTool)
        {
            case EditorTool.Select:
                // Press-hit-then-drag: a click still just selects, and a drag
                // picks up and moves whatever the press landed on.
                var element = HitTestElement(position);
                // Selecting null when the press misses clears the current selection.
                Select(element);
                if (element is not null)
                {
                    BeginGesture(PointerGesture.Move, e);
                }

                break;

            case EditorTool.Text:
                // A press on an existing text element re-edits it; a press anywhere else starts a
                // new element at that point.
                BeginTextEdit(HitTestElement(position) as TextElement, position);
                e.Handled = true;
                break;

            default:
                // The default branch covers every drawing tool and Crop; the element itself is
                // only built on release.
                BeginGesture(PointerGesture.Draw, e);
                StartDragPreview();
                break;
        }
    }

    /// <summary>
    /// Starts a gesture: records its kind, snapshots the selected element for undo, and captures
    /// the pointer so moves and the release still arrive if it leaves the canvas.
    /// </summary>
    private void BeginGesture(PointerGesture gesture, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        _gesture = gesture;
        if (_selectedElement is not null)
        {
            _gestureBefore = ElementState.Capture(_selectedElement);
        }

        _activeCanvas?.CapturePointer(e.Pointer);
    }

    private void OnCanvasPointerMoved(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        if (ActiveSession is null || _activeCanvas is null)
        {
            return;
        }

        var position = e.GetCurrentPoint(_activeCanvas).Position;
        // The crop badge follows the pointer on every move, whether or not a gesture is running.
        UpdateCropBadge(position);

        switch (_gesture)
        {
            case PointerGesture.None:
                UpdateHoverCursor(position);
                break;

            case PointerGesture.Move:
                if (_selectedElement is not null)
                {
                    // Always move from the pre-drag state so the gesture mutates live
                    // geometry exactly once, no matter how many moves it fires.
                    _gestureBefore.ApplyTo(_selectedElement);
                    // Offsets are rounded to whole image units: a press at (100,100) and a pointer
                    // at (130.6,95.2) move the element by (31,-5) from its original position.
                    ElementGeometry.Translate(_selectedElement,
                        (int)Math.Round(position.X - _dragStart.X),
                        (int)Math.Round(position.Y - _dragStart.Y));
                    RefreshPreview();
                }

                break;

            case PointerGesture.Transform:
                if (_selectedElement is not null)
                {
                    // Holding Shift keeps the aspect ratio; DragHandle also gets the pre-gesture
                    // state, so each move is computed from the original geometry.
                    var keepAspect = e.KeyModifiers.HasFlag(Windows.System.VirtualKeyModifiers.Shift);
                    ElementGeometry.DragHandle(_selectedElement, _gestureBefore, _gestureHandle,
                        position.X, position.Y, keepAspect);
                    RefreshPreview();
                }

                break;

            case PointerGesture.Draw:
                // Only the overlay shape changes while drawing; no element exists until release.
                UpdateDragPreview(position);
                break;
        }
    }

    private void OnCanvasPointerReleased(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        // With no running gesture (a Select click on empty space, or a Text-tool press) release
        // does nothing.
        if (_gesture == PointerGesture.None || ActiveSession is null || _activeCanvas is null)
        {
            return;
        }

        var ended = _gesture;
        // The gesture is reset before capture is released, so the PointerCaptureLost that follows
        // finds None and records nothing a second time.
        _gesture = PointerGesture.None;
        _activeCanvas.ReleasePointerCapture(e.Pointer);

        if (ended != PointerGesture.Draw)
        {
            // One undo step per completed move/transform.
            if (_selectedElement is not null)
            {
                // Runs for every finished Move or Transform, including a press that never moved
                // the element.
                ActiveSession.RecordElementChange(_selectedElement, _gestureBefore);
                SyncFontSizeCombo();
            }

            RefreshPreview();
            return;
        }

        ClearDragPreview();
        var releasePosition = e.GetCurrentPoint(_activeCanvas).Position;
        // A release within 3 screen pixels of the press on both axes counts as a click; at zoom
        // 0.5 that is under 6 image units.
        var isClick = Math.Abs(releasePosition.X - _dragStart.X) < ToImage(ClickScreenSlop)
            && Math.Abs(releasePosition.Y - _dragStart.Y) < ToImage(ClickScreenSlop);

        var tool = ActiveSession.ActiveTool;
        // Crop needs a real drag; a click does nothing, and the crop never creates an element.
        if (tool == EditorTool.Crop)
        {
            if (!isClick)
            {
                Select(null);   // the selection would adorn the element the crop removes
                ActiveSession.ApplyCrop(ToBounds(_dragStart, releasePosition));
            }

            return;
        }

        // A click gets a default-size extent for every tool except Number, which always uses the
        // release point; a Rectangle click at (200,150) at zoom 1 spans (140,110) to (260,190).
        var (start, end) = isClick && tool != EditorTool.Number
            ? DefaultExtent(tool, _dragStart)
            : (_dragStart, releasePosition);

        var newElement = CreateElementForCurrentTool(start, end);
        // Null means the current tool has no element type in CreateElementForCurrentTool, so
        // nothing is added.
        if (newElement is null)
        {
            return;
        }

        ActiveSession.AddElement(newElement);
        Select(newElement);
        // The new element is added and selected before the refresh, so its adorner appears in the
        // same redraw.
        RefreshPreview();
    }

    /// <summary>
    /// Capture can be lost without a release, for example when the system takes the pointer; an
    /// unfinished draw is dropped, while a move or transform keeps its current geometry and still
    /// gets its undo step.
    /// </summary>
    private void OnCanvasPointerCaptureLost(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        var interrupted = _gesture;
        _gesture = PointerGesture.None;

        if (interrupted == PointerGesture.Draw)
        {
            ClearDragPreview();
        }
        else if (interrupted != PointerGesture.None && _selectedElement is not null)
        {
            // Keep whatever the drag already applied, but don't lose the undo step.
            ActiveSession?.RecordElementChange(_selectedElement, _gestureBefore);
        }
    }

    // ---- click-placed element extents ----

    private (Windows.Foundation.Point Start, Windows.Foundation.Point End) DefaultExtent(
        EditorTool tool, Windows.Foundation.Point at)
    {
        // Sized in image units so a click-placed shape is 120 screen pixels wide at any zoom; at
        // zoom 2 that is 60 units.
        var size = ToImage(DefaultShapeScreenSize);
        var half = size / 2;
        // Lines and arrows run horizontally; other shapes are centred on the click, size wide and
        // two thirds of size tall.
        return tool switch
        {
            // Lines and arrows go from the click point to a point default-size to the right.
            EditorTool.Arrow or EditorTool.Line => (at, new Windows.Foundation.Point(at.X + size, at.Y)),
            _ => (new Windows.Foundation.Point(at.X - half, at.Y - size / 3),
                  new Windows.Foundation.Point(at.X + half, at.Y + size / 3)),
        };
    }

    /// <summary>
    /// Normalises any drag direction and truncates to whole pixels: (10.7,20.2) to (5.1,30.9) gives
    /// X 5, Y 20, width 5, height 10.
    /// </summary>
    private static ScreenRect ToBounds(Windows.Foundation.Point a, Windows.Foundation.Point b) =>
        new((int)Math.Min(a.X, b.X), (int)Math.Min(a.Y, b.Y), (int)Math.Abs(b.X - a.X), (int)Math.Abs(b.Y - a.Y));

    /// <summary>
    /// Adds a temporary overlay shape to the canvas for the active tool; it always uses fixed
    /// colours, whatever the element will look like, and ClearDragPreview removes it on release.
    /// </summary>
    private void StartDragPreview()
    {
        if (ActiveSession is null || _activeCanvas is null)
        {
            return;
        }

        var strokeBrush = new Microsoft.UI.Xaml.Media.SolidColorBrush(
            Windows.UI.Color.FromArgb(255, 255, 0, 0));
        // Outline previews use the session thickness in canvas units, so they scale with zoom like
        // the element they preview.
        var thickness = ActiveSession.CurrentStrokeThickness;

        Microsoft.UI.Xaml.UIElement? preview;
        switch (ActiveSession.ActiveTool)
        {
            case EditorTool.Rectangle:
                preview = new Microsoft.UI.Xaml.Shapes.Rectangle { Stroke = strokeBrush, StrokeThickness = thickness };
                break;
            case EditorTool.Ellipse:
                preview = new Microsoft.UI.Xaml.Shapes.Ellipse { Stroke = strokeBrush, StrokeThickness = thickness };
                break;
            case EditorTool.Highlight:
                preview = new Microsoft.UI.Xaml.Shapes.Rectangle
                {
                    Fill = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(100, 255, 255, 0)),
                };
                break;
            case EditorTool.Obfuscate:
                preview = new Microsoft.UI.Xaml.Shapes.Rectangle
                {
                    Fill = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(180, 128, 128, 128)),
                };
                break;
            case EditorTool.Blur:
                preview = new Microsoft.UI.Xaml.Shapes.Rectangle
                {
                    Fill = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(120, 100, 149, 237)),
                };
                break;
            case EditorTool.Crop:
                preview = new Microsoft.UI.Xaml.Shapes.Rectangle
                {
                    Stroke = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 255, 255, 255)),
                    StrokeThickness = ToImage(1.0),
                    StrokeDashArray = new Microsoft.UI.Xaml.Media.DoubleCollection { 4, 2 },
                };
                break;
            case EditorTool.Arrow:
            case EditorTool.Line:
                preview = new Microsoft.UI.Xaml.Shapes.Line { Stroke = strokeBrush, StrokeThickness = thickness };
                break;
            default:
                // Tools without a case, such as Number, get no preview; UpdateDragPreview and
                // ClearDragPreview then have nothing to act on.
                preview = null;
                break;
        }

        // Stored even when null, so a preview left over from an earlier draw is not updated again.
        _dragPreview = preview;
        if (_dragPreview is not null)
        {
            _activeCanvas.Children.Add(_dragPreview);
        }
    }

    private void UpdateDragPreview(Windows.Foundation.Point currentPos)
    {
        // A line preview follows the exact start and end points; other shapes get a normalised
        // box, so dragging up or left also works.
        if (_dragPreview is Microsoft.UI.Xaml.Shapes.Line line)
        {
            line.X1 = _dragStart.X;
            line.Y1 = _dragStart.Y;
            line.X2 = currentPos.X;
            line.Y2 = currentPos.Y;
        }
        else if (_dragPreview is Microsoft.UI.Xaml.FrameworkElement element)
        {
            var left = Math.Min(_dragStart.X, currentPos.X);
            var top = Math.Min(_dragStart.Y, currentPos.Y);
            var width = Math.Abs(currentPos.X - _dragStart.X);
            var height = Math.Abs(currentPos.Y - _dragStart.Y);
            Microsoft.UI.Xaml.Controls.Canvas.SetLeft(element, left);
            Microsoft.UI.Xaml.Controls.Canvas.SetTop(element, top);
            element.Width = width;
            element.Height = height;
        }
    }

    /// <summary>
    /// Removes the overlay only while both the preview and the active canvas exist; after a tab
    /// change the field has already been cleared.
    /// </summary>
    private void ClearDragPreview()
    {
        if (_dragPreview is not null && _activeCanvas is not null)
        {
            _activeCanvas.Children.Remove(_dragPreview);
            _dragPreview = null;
        }
    }

    /// <summary>
    /// Builds the element for the active tool from the drag extent; it is neither added nor
    /// selected here, which the release handler does.
    /// </summary>
    private EditorElement? CreateElementForCurrentTool(Windows.Foundation.Point start, Windows.Foundation.Point end)
    {
        if (ActiveSession is null)
        {
            return null;
        }

        var bounds = ToBounds(start, end);

        EditorElement? element = ActiveSession.ActiveTool switch
        {
            EditorTool.Rectangle => new RectangleElement { Bounds = bounds },
            EditorTool.Ellipse => new EllipseElement { Bounds = bounds },
            EditorTool.Arrow => new ArrowElement
            {
                Bounds = bounds,
                StartPoint = new ScreenRect((int)start.X, (int)start.Y, 0, 0),
                EndPoint = new ScreenRect((int)end.X, (int)end.Y, 0, 0),
            },
            EditorTool.Line => new LineElement
            {
                Bounds = bounds,
                StartPoint = new ScreenRect((int)start.X, (int)start.Y, 0, 0),
                EndPoint = new ScreenRect((int)end.X, (int)end.Y, 0, 0),
            },
            EditorTool.Number => new NumberElement
            {
                Bounds = new ScreenRect((int)end.X - 12, (int)end.Y - 12, 24, 24),
                Number = ActiveSession.GetNextNumber(),
            },
            EditorTool.Highlight => new HighlightElement { Bounds = bounds },
            EditorTool.Obfuscate => new ObfuscateElement { Bounds = bounds },
            EditorTool.Blur => new BlurElement { Bounds = bounds },
            _ => null,
        };

        if (element is not null)
        {
            // Every new element takes the session's current stroke thickness.
            element.StrokeThickness = ActiveSession.CurrentStrokeThickness;
        }

        return element;
    }

    private EditorElement? HitTestElement(Windows.Foundation.Point pos)
    {
        // The tolerance is 4 screen pixels converted to image units, so thin lines stay as easy to
        // hit at any zoom.
        return ActiveSession?.HitTest(pos.X, pos.Y, tolerance: ToImage(HitScreenTolerance));
    }

    private SelectionHandle HitSelectionHandle(Windows.Foundation.Point pos)
    {
        // Returns None without a selection, so callers that get any other value can rely on
        // _selectedElement being set.
        return _selectedElement is null
            ? SelectionHandle.None
            : ElementGeometry.HitHandle(
                _selectedElement, pos.X, pos.Y,
                radius: ToImage(HandleScreenRadius),
                rotateOffset: ToImage(RotateScreenOffset));
    }

    /// <summary>
    /// One path keeps the window field, the session's own selection, the font-size combo and the
    /// adorner in agreement; passing null deselects.
    /// </summary>
    private void Select(EditorElement? element)
    {
        _selectedElement = element;
        ActiveSession?.SelectElement(element);
        SyncFontSizeCombo();
        UpdateSelectionAdorner();
    }

    private void UpdateSelectionAdorner()
    {
        if (_activeCanvas is null)
        {
            return;
        }

        // Everything on the selection layer scales with the canvas, so sizes stay
        // in screen pixels (ToImage) and positions meet the overlays in canvas space.
        var layer = _activeCanvas.SelectionLayer;
        // Cleared before any check, so deselecting or a missing session leaves no stale handles.
        layer.Children.Clear();
        // Keeps the selection layer and badge above children added since, such as a new drag
        // preview or inline TextBox.
        _activeCanvas.BringOverlaysToFront();

        var element = _selectedElement;
        if (element is null || ActiveSession is null)
        {
            return;
        }

        // An undone element must not keep its adorner. The element mid-inline-edit
        // isn't in the session yet but stays selected, so it is exempt.
        if (!ActiveSession.Contains(element) && element != _editingText)
        {
            _selectedElement = null;
            return;
        }

        // One screen pixel in canvas units, so outlines and handle borders look equally thin at
        // every zoom.
        var stroke = ToImage(1);   // hairline, handle border and connector width
        var rotateOffset = ToImage(RotateScreenOffset);
        var handles = ElementGeometry.Handles(element, rotateOffset);

        // A dark solid outline under a light dashed one stays visible on both light
        // and dark captures.
        if (ElementGeometry.HasEndpoints(element))
        {
            // Arrows and lines: no cage. The endpoint handles are the whole affordance.
        }
        else
        {
            var cornerPoints = new Microsoft.UI.Xaml.Media.PointCollection();
            foreach (var corner in ElementGeometry.Corners(element))
            {
                cornerPoints.Add(new Windows.Foundation.Point(corner.X, corner.Y));
            }

            layer.Children.Add(new Microsoft.UI.Xaml.Shapes.Polygon
            {
                Points = cornerPoints,
                Stroke = AdornerDark,
                StrokeThickness = stroke,
            });
            // The dashed polygon gets its own copy of the points rather than sharing the first
            // polygon's collection.
            layer.Children.Add(new Microsoft.UI.Xaml.Shapes.Polygon
            {
                Points = Clone(cornerPoints),
                Stroke = AdornerLight,
                StrokeThickness = stroke,
                StrokeDashArray = new Microsoft.UI.Xaml.Media.DoubleCollection { 4, 4 },
            });

            // The stem looks up the N and Rotate entries among the handles that ElementGeometry
            // returned.
            if (ElementGeometry.CanRotate(element))
            {
                // Stem from the top-centre handle to the rotate handle.
                var topCentre = handles
                    .First(h => h.Handle == SelectionHandle.N).Point;
                var rotate = handles
                    .First(h => h.Handle == SelectionHandle.Rotate).Point;
                layer.Children.Add(new Microsoft.UI.Xaml.Shapes.Line
                {
                    X1 = topCentre.X,
                    Y1 = topCentre.Y,
                    X2 = rotate.X,
                    Y2 = rotate.Y,
                    Stroke = AdornerAccent,
                    StrokeThickness = stroke,
                });
            }
        }

        const double handleScreenSize = 9;
        var size = ToImage(handleScreenSize);
        foreach (var (handle, point) in handles)
        {
            // Rotate and endpoint handles are drawn as circles, resize handles as squares.
            Microsoft.UI.Xaml.Shapes.Shape marker = handle is SelectionHandle.Rotate or SelectionHandle.Start or SelectionHandle.End
                ? new Microsoft.UI.Xaml.Shapes.Ellipse()
                : new Microsoft.UI.Xaml.Shapes.Rectangle();
            marker.Width = size;
            marker.Height = size;
            marker.Fill = AdornerLight;
            marker.Stroke = AdornerAccent;
            marker.StrokeThickness = stroke;
            // Markers are centred on their handle point, hence the half-size shift.
            Microsoft.UI.Xaml.Controls.Canvas.SetLeft(marker, point.X - size / 2);
            Microsoft.UI.Xaml.Controls.Canvas.SetTop(marker, point.Y - size / 2);
            layer.Children.Add(marker);
        }
    }

    /// <summary>
    /// Copies point values one by one; Point is a struct, so the copy shares nothing with the
    /// source.
    /// </summary>
    private static Microsoft.UI.Xaml.Media.PointCollection Clone(Microsoft.UI.Xaml.Media.PointCollection points)
    {
        var clone = new Microsoft.UI.Xaml.Media.PointCollection();
        foreach (var point in points)
        {
            clone.Add(point);
        }

        return clone;
    }

    // ---- cursor feedback ----

    private Microsoft.UI.Input.InputSystemCursorShape ToolCursorShape() => ActiveSession?.ActiveTool switch
    {
        EditorTool.Select or null => Microsoft.UI.Input.InputSystemCursorShape.Arrow,
        EditorTool.Text => Microsoft.UI.Input.InputSystemCursorShape.IBeam,
        _ => Microsoft.UI.Input.InputSystemCursorShape.Cross,
    };

    private void UpdateHoverCursor(Windows.Foundation.Point pos)
    {
        // The first arm needs the Select tool and an element under the pointer, and its order
        // matters: without it every None hover would show the tool cursor.
        var handle = HitSelectionHandle(pos);
        var shape = handle switch
        {
            SelectionHandle.None when ActiveSession?.ActiveTool == EditorTool.Select
                && HitTestElement(pos) is not null => Microsoft.UI.Input.InputSystemCursorShape.SizeAll,
            SelectionHandle.None => ToolCursorShape(),
            SelectionHandle.Rotate => Microsoft.UI.Input.InputSystemCursorShape.SizeAll,
            SelectionHandle.Start or SelectionHandle.End => Microsoft.UI.Input.InputSystemCursorShape.SizeAll,
            _ => ResizeCursor(ElementGeometry.HandleAngle(_selectedElement, handle)),
        };

        SetCanvasCursor(shape);
    }

    private static Microsoft.UI.Input.InputSystemCursorShape ResizeCursor(double degrees)
    {
        // Screen space: 0 = east-west, 90 = north-south, 45/135 = the two diagonals.
        var angle = ((degrees % 180) + 180) % 180;
        return angle switch
        {
            < 22.5 or >= 157.5 => Microsoft.UI.Input.InputSystemCursorShape.SizeWestEast,
            < 67.5 => Microsoft.UI.Input.InputSystemCursorShape.SizeNorthwestSoutheast,
            < 112.5 => Microsoft.UI.Input.InputSystemCursorShape.SizeNorthSouth,
            _ => Microsoft.UI.Input.InputSystemCursorShape.SizeNortheastSouthwest,
        };
    }

    private void SetCanvasCursor(Microsoft.UI.Input.InputSystemCursorShape shape)
    {
        // Pointer-move fires constantly over the canvas, so only set the cursor when the
        // shape actually changes.
        if (_activeCanvas is null
            || (_cursorShape == shape && _activeCanvas.Cursor is not null))
        {
            return;
        }

        // ClearPerTabState resets _cursorShape to null, which forces this assignment on the newly
        // active canvas.
        _cursorShape = shape;
        _activeCanvas.Cursor = Microsoft.UI.Input.InputSystemCursor.Create(shape);
    }

    // Shows the crop badge beside the pointer while the crop tool is active.
    private void UpdateCropBadge(Windows.Foundation.Point pos)
    {
        // Any tool other than Crop, or no session, hides the badge.
        if (ActiveSession?.ActiveTool != EditorTool.Crop || _activeCanvas is null)
        {
            HideCropBadge();
            return;
        }

        var badge = _activeCanvas.CropBadge;
        badge.Visibility = Microsoft.UI.Xaml.Visibility.Visible;

        // Scaled by the inverse zoom so the badge keeps a fixed on-screen size
        // however far the image is zoomed.
        var inverse = ToImage(1);
        badge.RenderTransform = new Microsoft.UI.Xaml.Media.ScaleTransform
        {
            ScaleX = inverse,
            ScaleY = inverse,
        };
        // The badge sits 10 screen pixels right of and below the pointer.
        Microsoft.UI.Xaml.Controls.Canvas.SetLeft(badge, pos.X + ToImage(10));
        Microsoft.UI.Xaml.Controls.Canvas.SetTop(badge, pos.Y + ToImage(10));
    }

    private void HideCropBadge()
    {
        if (_activeCanvas is not null)
        {
            _activeCanvas.CropBadge.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
        }
    }

    private void OnCanvasPointerExited(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        HideCropBadge();
    }

    /// <summary>
    /// Called on tool change and tab change, so a stale crop badge is hidden and the canvas cursor
    /// matches the new tool.
    /// </summary>
    private void UpdateToolCursor()
    {
        HideCropBadge();
        SetCanvasCursor(ToolCursorShape());
    }

    // ---- double-tap, element context menu and element shortcuts ----

    private void OnCanvasDoubleTapped(object sender, Microsoft.UI.Xaml.Input.DoubleTappedRoutedEventArgs e)
    {
        // Only the Select tool re-edits on double-tap; the Text tool already starts editing on the
        // first press.
        if (ActiveSession is null || ActiveSession.ActiveTool != EditorTool.Select || _activeCanvas is null)
        {
            return;
        }

        var position = e.GetPosition(_activeCanvas);
        if (HitTestElement(position) is TextElement textElement)
        {
            BeginTextEdit(textElement, position);
            e.Handled = true;
        }
    }

    private void OnCanvasRightTapped(object sender, Microsoft.UI.Xaml.Input.RightTappedRoutedEventArgs e)
    {
        if (ActiveSession is null || _activeCanvas is null)
        {
            return;
        }

        // Committing first means the menu acts on stored elements, not on a half-typed one.
        CommitTextEdit();

        var position = e.GetPosition(_activeCanvas);
        var hit = HitTestElement(position);
        if (hit is not null)
        {
            // Select the right-clicked element so the menu's actions act on it.
            Select(hit);
        }

        // The menu is built fresh on each right-click, and its closures capture the element hit
        // and the click position at that moment.
        var deleteItem = new Microsoft.UI.Xaml.Controls.MenuFlyoutItem
        {
            Text = "Delete",
            Icon = new Microsoft.UI.Xaml.Controls.SymbolIcon(Microsoft.UI.Xaml.Controls.Symbol.Delete),
            KeyboardAcceleratorTextOverride = "Del",
            IsEnabled = hit is not null,
        };
        // The null-forgiving hit! depends on this item being disabled when nothing was hit.
        deleteItem.Click += (_, _) => DeleteElement(hit!);

        var copyItem = new Microsoft.UI.Xaml.Controls.MenuFlyoutItem
        {
            Text = "Copy",
            Icon = new Microsoft.UI.Xaml.Controls.SymbolIcon(Microsoft.UI.Xaml.Controls.Symbol.Copy),
            IsEnabled = hit is not null,
        };
        copyItem.Click += (_, _) => _elementClipboard.Copy(hit!);

        var pasteItem = new Microsoft.UI.Xaml.Controls.MenuFlyoutItem
        {
            Text = "Paste",
            Icon = new Microsoft.UI.Xaml.Controls.SymbolIcon(Microsoft.UI.Xaml.Controls.Symbol.Paste),
            IsEnabled = _elementClipboard.HasElement,
        };
        // PasteAt gets the right-click position in canvas coordinates, so the pasted element is
        // placed there rather than wherever the pointer is when the item is clicked.
        pasteItem.Click += (_, _) => AddPastedElement(_elementClipboard.PasteAt(position.X, position.Y));

        new Microsoft.UI.Xaml.Controls.MenuFlyout
        {
            // ShowAt positions the menu relative to the canvas at the same point.
            Items = { deleteItem, copyItem, pasteItem },
        }.ShowAt(_activeCanvas, new Microsoft.UI.Xaml.Controls.Primitives.FlyoutShowOptions
        {
            Position = position,
        });

        e.Handled = true;
    }

    private void DeleteElement(EditorElement element)
    {
        if (ActiveSession is null)
        {
            return;
        }

        // Deselects after removing, so neither the adorner nor later shortcuts point at the
        // removed element.
        ActiveSession.RemoveElement(element);
        Select(null);
        RefreshPreview();
    }

    private void AddPastedElement(EditorElement? pasted)
    {
        // A null paste result is ignored, as is a paste with no open tab.
        if (ActiveSession is null || pasted is null)
        {
            return;
        }

        ActiveSession.AddElement(pasted);
        Select(pasted);
        RefreshPreview();
    }

    private async void OnCopyInvoked(Microsoft.UI.Xaml.Input.KeyboardAccelerator sender,
        Microsoft.UI.Xaml.Input.KeyboardAcceleratorInvokedEventArgs args)
    {
        // The shortcut fires before the inline editor's own handling, so Ctrl+C would
        // otherwise copy an element instead of the text being edited.
        if (_textEditor is not null)
        {
            return;
        }

        // Handled is set before the first await, because the accelerator reads it as soon as the
        // handler first yields.
        args.Handled = true;

        // A selected element takes Ctrl+C; otherwise Ctrl+C copies the whole image.
        if (_selectedElement is not null)
        {
            _elementClipboard.Copy(_selectedElement);
            // Copies the element inside the editor; the OS clipboard is left unchanged.
            StatusTool.Text = $"Copied {_selectedElement.ToolType}";
        }
        else
        {
            await CopyImageExplicitlyAsync(ActiveSession);
        }
    }

    private void OnDeselectInvoked(Microsoft.UI.Xaml.Input.KeyboardAccelerator sender,
        Microsoft.UI.Xaml.Input.KeyboardAcceleratorInvokedEventArgs args)
    {
        // While the inline editor is open, Escape is left to OnInlineTextKeyDown; with no
        // selection the press stays unhandled and continues elsewhere.
        if (_textEditor is not null || _selectedElement is null)
        {
            return;
        }

        // Esc clears the selection and also returns to the Select tool.
        Select(null);
        SetActiveTool(EditorTool.Select);
        args.Handled = true;
    }

    private void OnDeleteSelected(Microsoft.UI.Xaml.Input.KeyboardAccelerator sender, Microsoft.UI.Xaml.Input.KeyboardAcceleratorInvokedEventArgs args)
    {
        // Same guards as Escape: an open inline editor keeps Delete for the text, and with nothing
        // selected the key passes on.
        if (_textEditor is not null || _selectedElement is null)
        {
            return;
        }

        DeleteElement(_selectedElement);
        args.Handled = true;
    }

    // ---- tab management ----

    private MenuFlyout CreateTabContextMenu(TabViewItem tabItem)
    {
        // The tab is resolved once, when the menu is built for its item in CreateTabViewItem.
        var tab = (EditorTab)tabItem.Tag;

        // Wraps each action so that any inline edit is committed before the action runs.
        MenuFlyoutItem MenuItem(string text, Symbol? icon, Action action)
        {
            var item = new MenuFlyoutItem { Text = text };
            if (icon is { } symbol)
            {
                item.Icon = new Microsoft.UI.Xaml.Controls.SymbolIcon(symbol);
            }

            // Commit any inline text edit before the action runs.
            item.Click += (_, _) =>
            {
                CommitTextEdit();
                action();
            };
            return item;
        }

        var duplicateItem = MenuItem("Duplicate", Symbol.Copy, () => DuplicateTab(tabItem));
        // MenuItem takes an Action, so the task returned by the copy is discarded;
        // CopyToClipboardAsync swallows its own errors.
        var copyImageItem = MenuItem("Copy image", Symbol.Pictures, () => CopyImageExplicitlyAsync(tab.Session));
        // Wrapped like the toolbar save, so a picker or write failure is logged and shown in the
        // status bar.
        var saveAsItem = MenuItem("Save as…", Symbol.Save,
            () => RunToolbarCommandAsync("Save", () => SaveSessionAsync(tab.Session)));
        var closeItem = MenuItem("Close", Symbol.Cancel, () => CloseTabs([tabItem]));
        closeItem.KeyboardAcceleratorTextOverride = "Ctrl+W";

        // ToList snapshots the tabs first, because CloseTabs removes from EditorTabView.TabItems
        // while it walks the list it was given.
        var closeOthers = MenuItem("Close others", null,
            () => CloseTabs(TabItems().Where(t => t != tabItem).ToList()));
        var closeRight = MenuItem("Close to the right", null, () =>
        {
            // The index is read at click time, so tabs added or closed after the menu was built
            // are taken into account.
            var index = EditorTabView.TabItems.IndexOf(tabItem);
            CloseTabs(TabItems().Skip(index + 1).ToList());
        });
        var closeAll = MenuItem("Close all", null, () => CloseTabs(TabItems().ToList()));

        var menu = new MenuFlyout
        {
            Items =
            {
                duplicateItem,
                new MenuFlyoutSeparator(),
                copyImageItem,
                saveAsItem,
                new MenuFlyoutSeparator(),
                closeItem,
                closeOthers,
                closeRight,
                closeAll,
            },
        };

        // Re-check the conditions against the live tab list at the moment the menu opens
        // rather than trusting how many tabs existed when this closure was built.
        menu.Opening += (_, _) =>
        {
            // Trace: with three tabs and this one at index 2, "Close others" is enabled and "Close
            // to the right" is disabled, since 2 < 2 is false.
            var count = EditorTabView.TabItems.Count;
            closeOthers.IsEnabled = count > 1;
            closeRight.IsEnabled = EditorTabView.TabItems.IndexOf(tabItem) < count - 1;
        };

        return menu;
    }

    private IEnumerable<TabViewItem> TabItems() => EditorTabView.TabItems.OfType<TabViewItem>();

    // Inserts the copy right after the source tab.
    private void DuplicateTab(TabViewItem tabItem)
    {
        // The copy takes the session's Duplicate and a " (copy)" title, goes in at the next index,
        // and AddTabCore selects it.
        var tab = (EditorTab)tabItem.Tag;
        AddTabCore(tab.Session.Duplicate(),
            tab.Title + " (copy)",
            EditorTabView.TabItems.IndexOf(tabItem) + 1);
    }

    /// <summary>
    /// Closes the given tabs, unsubscribing and dropping them from the editor's tab list
    /// so nothing is left to re-render into a dead canvas. Closes the window when none remain.
    /// </summary>
    private void CloseTabs(IReadOnlyList<TabViewItem> items)
    {
        foreach (var item in items)
        {
            if (item.Tag is EditorTab tab)
            {
                // Removing a handler that was never added is a no-op, so this is correct for tabs
                // that are not active as well.
                tab.Session.ImageChanged -= OnImageChanged;
                _tabs.Remove(tab);
            }

            EditorTabView.TabItems.Remove(item);
        }

        // Closing the last tab closes the whole window.
        if (EditorTabView.TabItems.Count == 0)
        {
            Close();
        }
    }

    // ---- inline text editing ----

    // Existing null: click-to-type flow (empty element appears in place);
    // existing set: re-edit an element double-clicked with the Select tool.
    private void BeginTextEdit(TextElement? existing, Windows.Foundation.Point pos)
    {
        // Needs an active session and canvas; otherwise no editor is opened.
        if (ActiveSession is null || _activeCanvas is null)
        {
            return;
        }

        // A new element starts with zero size at the click point and the session's current font
        // size.
        var textElement = existing ?? new TextElement
        {
            Bounds = new ScreenRect((int)pos.X, (int)pos.Y, 0, 0),
            FontSize = ActiveSession.CurrentFontSize,
        };

        if (existing is null)
        {
            // FitText sizes the new element for its text, then it is centred vertically on the
            // click: a click at y 200 with height 30 gives Y 185.
            ElementGeometry.FitText(textElement);
            textElement.Bounds = textElement.Bounds with { Y = (int)(pos.Y - textElement.Bounds.Height / 2.0) };
        }

        _editingText = textElement;
        // A new element stays out of the session until CommitTextEdit; UpdateSelectionAdorner
        // exempts it for that reason.
        _editingIsNew = existing is null;
        // This snapshot is the undo baseline, or the restore point if the edit empties an existing
        // element.
        _editingBefore = ElementState.Capture(textElement);

        // A thin WinUI TextBox over the element, in image units so it scales with the
        // canvas. The element's rendered text stays hidden behind it until commit.
        var box = CreateInlineTextBox(textElement);
        _textEditor = box;
        _activeCanvas.Children.Add(box);
        // Remembering the host canvas lets the commit remove the box from the canvas it was added
        // to, whatever _activeCanvas points at by then.
        _textEditorHost = _activeCanvas;

        Select(textElement);   // dashed cage + handles so the element keeps its place
        RefreshPreview();      // hides the element's rendered text at the same time
    }

    // A transparent, borderless box whose text uses the element's own font and colour
    // in every visual state, including focused.
    private TextBox CreateInlineTextBox(TextElement element)
    {
        // The element's StrokeColor doubles as its font colour, parsed by ParseArgb.
        var fontBrush = new Microsoft.UI.Xaml.Media.SolidColorBrush(ParseArgb(element.StrokeColor));
        var box = new TextBox
        {
            Text = element.Text,
            AcceptsReturn = true,
            TextWrapping = Microsoft.UI.Xaml.TextWrapping.NoWrap,
            FontFamily = new Microsoft.UI.Xaml.Media.FontFamily(element.FontFamily),
            FontSize = element.FontSize * TextLayout.PointToPixel,   // points -> DIP at 96 DPI
            FontWeight = element.Bold ? Microsoft.UI.Text.FontWeights.Bold : Microsoft.UI.Text.FontWeights.Normal,
            FontStyle = element.Italic ? Windows.UI.Text.FontStyle.Italic : Windows.UI.Text.FontStyle.Normal,
            Foreground = fontBrush,
            Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Transparent),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            MinWidth = 0,
            MinHeight = 0,
            IsSpellCheckEnabled = false,
        };

        // The Background and BorderThickness set above do not cover every visual state, so the
        // state resources are overridden on this box too.
        foreach (var key in TransparentTextBoxKeys)
        {
            box.Resources[key] = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Transparent);
        }

        foreach (var key in ForegroundTextBoxKeys)
        {
            box.Resources[key] = fontBrush;
        }

        PositionInlineTextBox(box, element);

        box.TextChanged += OnInlineTextChanged;
        box.KeyDown += OnInlineTextKeyDown;
        box.PreviewKeyDown += OnInlineTextPreviewKeyDown;
        box.LostFocus += OnInlineTextLostFocus;
        // Focus waits for Loaded because the box cannot take focus before it joins the tree; the
        // caret then goes to the end of the text.
        box.Loaded += (_, _) =>
        {
            box.Focus(FocusState.Programmatic);
            box.SelectionStart = box.Text.Length;
        };

        return box;
    }

    private static void PositionInlineTextBox(TextBox box, TextElement element)
    {
        Microsoft.UI.Xaml.Controls.Canvas.SetLeft(box, element.Bounds.X);
        Microsoft.UI.Xaml.Controls.Canvas.SetTop(box, element.Bounds.Y);
        // A rotated element gets the same rotation about the centre of its bounds, so the box lies
        // over the rendered text.
        box.RenderTransform = element.Rotation == 0
            ? null
            : new Microsoft.UI.Xaml.Media.RotateTransform
            {
                Angle = element.Rotation,
                CenterX = element.Bounds.Width / 2.0,
                CenterY = element.Bounds.Height / 2.0,
            };
    }

    /// <summary>
    /// True when the key is currently held down.
    /// </summary>
    private static bool IsKeyDown(Windows.System.VirtualKey key) =>
        Microsoft.UI.Input.InputKeyboardSource.GetKeyStateForCurrentThread(key)
            .HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down);

    private void OnInlineTextChanged(object? sender, Microsoft.UI.Xaml.Controls.TextChangedEventArgs e)
    {
        // Events from a box that is no longer the current editor are ignored.
        if (sender is not TextBox box || _editingText is null || box != _textEditor)
        {
            return;
        }

        // Line breaks are normalised so the element always stores "\n": "a\r\nb\rc" becomes
        // "a\nb\nc".
        _editingText.Text = box.Text.Replace("\r\n", "\n").Replace('\r', '\n');
        ElementGeometry.FitText(_editingText);
        PositionInlineTextBox(box, _editingText);
        // No full re-render here; the TextBox already shows the text, so only the bounds, the box
        // position and the cage change.
        UpdateSelectionAdorner();
    }

    private void OnInlineTextKeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
    {
        // Escape commits what was typed rather than discarding it.
        if (e.Key == Windows.System.VirtualKey.Escape)
        {
            CommitTextEdit();
            e.Handled = true;
        }
    }

    private void OnInlineTextPreviewKeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
    {
        // Key states are read from the thread's keyboard state to find out which modifiers are
        // held with the key.
        var control = IsKeyDown(Windows.System.VirtualKey.Control);
        var shift = IsKeyDown(Windows.System.VirtualKey.Shift);

        // Enter ends editing the way it does for any other control; Shift+Enter keeps
        // a plain newline.
        if (e.Key == Windows.System.VirtualKey.Enter && !shift && !control)
        {
            CommitTextEdit();
            Select(null);
            SetActiveTool(EditorTool.Select);
            e.Handled = true;
            return;
        }

        if (!control || _editingText is null)
        {
            return;
        }

        // Handled here so the key never reaches the TextBox and becomes a typed character.
        var direction = e.Key switch
        {
            Windows.System.VirtualKey.Add or (Windows.System.VirtualKey)0xBB => 1,        // numpad + / main-keyboard plus
            Windows.System.VirtualKey.Subtract or (Windows.System.VirtualKey)0xBD => -1,   // numpad - / main-keyboard minus
            _ => 0,
        };

        if (direction == 0)
        {
            return;
        }

        // Font steps here change the element under edit live; the undo step is recorded once when
        // the edit is committed.
        ApplyFontSizeStep(_editingText, direction);
        e.Handled = true;
    }

    // Clicking a font-size combo item by mouse routes focus through FontSizeCombo;
    // committing on that LostFocus would discard the edit before the item applies.
    private void OnInlineTextLostFocus(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        // If focus moved into FontSizeCombo or anything below it in the visual tree, editing
        // continues, and OnFontSizeSelectionChanged later returns focus to the box.
        if (FocusManager.GetFocusedElement(Content.XamlRoot) is DependencyObject focused
            && IsInside(focused, FontSizeCombo))
        {
            return;
        }

        CommitTextEdit();
    }

    private static bool IsInside(DependencyObject node, DependencyObject ancestor)
    {
        // Walks up the visual parents until it meets the ancestor or runs out of parents at the
        // root.
        while (node is not null)
        {
            if (ReferenceEquals(node, ancestor))
            {
                return true;
            }

            node = VisualTreeHelper.GetParent(node);
        }

        return false;
    }

    /// <summary>
    /// Ends the inline edit with one of four outcomes: a new empty element is dropped, new text is
    /// added and selected, an existing element emptied is restored and then removed, and changed
    /// text is recorded as one change.
    /// </summary>
    private void CommitTextEdit()
    {
        if (_textEditor is null || _editingText is null || ActiveSession is null)
        {
            return;
        }

        // Detach first so a re-entrant commit (e.g. LostFocus racing Escape) no-ops and
        // no TextChanged fires while the text is copied back into the element.
        var box = _textEditor;
        var element = _editingText;
        _textEditor = null;
        _editingText = null;

        box.TextChanged -= OnInlineTextChanged;
        box.KeyDown -= OnInlineTextKeyDown;
        box.PreviewKeyDown -= OnInlineTextPreviewKeyDown;
        box.LostFocus -= OnInlineTextLostFocus;
        // Removes the box from the canvas it was added to, using _textEditorHost rather than the
        // current active canvas.
        _textEditorHost?.Children.Remove(box);
        _textEditorHost = null;

        // Empty text means the user backed out: adding nothing is cleaner than an empty element.
        var emptied = string.IsNullOrWhiteSpace(element.Text);
        if (_editingIsNew)
        {
            if (emptied)
            {
                Select(null);
            }
            else
            {
                ActiveSession.AddElement(element);
                Select(element);
            }
        }
        else if (emptied)
        {
            _editingBefore.ApplyTo(element);   // restore for a clean undo step
            ActiveSession.RemoveElement(element);
            Select(null);
        }
        else
        {
            ActiveSession.RecordElementChange(element, _editingBefore);
        }

        // Re-renders in every outcome; _editingText is already null, so the element's text is
        // drawn again.
        RefreshPreview();
    }

    // One size drives both the toolbar value and the active/selected text element;
    // shared by the combo, Ctrl+/- and typing-in-place.
    private void ApplyFontSize(double size)
    {
        // A font size needs an open tab; otherwise nothing changes.
        if (ActiveSession is null)
        {
            return;
        }

        ActiveSession.CurrentFontSize = size;
        // While editing, the element and its TextBox change together without a separate undo step,
        // because the commit records the change against _editingBefore.
        if (_editingText is not null && _textEditor is not null)
        {
            _editingText.FontSize = ActiveSession.CurrentFontSize;
            _textEditor.FontSize = _editingText.FontSize * TextLayout.PointToPixel;
            ElementGeometry.FitText(_editingText);
            PositionInlineTextBox(_textEditor, _editingText);
            UpdateSelectionAdorner();
        }
        else if (_selectedElement is TextElement selected
                 && selected.FontSize != ActiveSession.CurrentFontSize)
        {
            var before = ElementState.Capture(selected);
            selected.FontSize = ActiveSession.CurrentFontSize;
            ElementGeometry.FitText(selected);
            ActiveSession.RecordElementChange(selected, before);
            RefreshPreview();
        }

        // With no text element involved, only the session default changes, and the combo is synced
        // in every case.
        SyncFontSizeCombo();
    }

    private void SyncFontSizeCombo()
    {
        if (ActiveSession is null)
        {
            return;
        }

        // Priority: the element under edit, then a selected text element, then the session
        // default.
        var current = _editingText?.FontSize
                      ?? (_selectedElement is TextElement selected ? selected.FontSize : ActiveSession.CurrentFontSize);
        // Rounded before lookup, so 13.6 selects 14 and 10.2 selects 10; 13.4 rounds to 13, which
        // is no preset, so the index is -1.
        var index = Array.IndexOf(FontSizeSteps, Math.Round(current));
        // The flag stops OnFontSizeSelectionChanged from reapplying the size when SelectedIndex is
        // set here.
        _syncingFontSizeCombo = true;
        FontSizeCombo.SelectedIndex = index; // -1 for an unusual (imported/pasted) size
        FontSizeCombo.PlaceholderText = $"{current:0}";
        _syncingFontSizeCombo = false;
    }

    private void OnFontSizeSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Items come from FontSizeSteps, so a real selection is a double; a cleared selection (-1)
        // is not and is ignored.
        if (_syncingFontSizeCombo || FontSizeCombo.SelectedItem is not double size)
        {
            return;
        }

        ApplyFontSize(size);
        // Focus returns to the inline box so typing continues after a size is picked.
        _textEditor?.Focus(FocusState.Programmatic);
    }

    // "#RRGGBB" gets an opaque alpha; "#AARRGGBB" keeps its own.
    private static Windows.UI.Color ParseArgb(string hex)
    {
        // Hex is parsed after the leading '#' is removed; "#FF8800" has length 7 and gets alpha
        // 255, while "#80FF8800" keeps its own alpha.
        var value = Convert.ToUInt32(hex.TrimStart('#'), 16);
        if (hex.Length <= 7)
        {
            value |= 0xFF000000;
        }

        // Each byte cast keeps the low eight bits of the shifted value, giving alpha, red, green
        // and blue in that order.
        return Windows.UI.Color.FromArgb((byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value);
    }
}
