/*
 * Builds the editor window and manages its tabs: each tab wraps an EditorSession in a TabViewItem
 * whose content is a zooming ScrollViewer around an EditorCanvas, whose pointer events go to the
 * shared handlers in the commands part. Selecting a tab rebinds the _active* fields, moves the
 * ImageChanged subscription to the new session and clears the previous tab's selection and gesture
 * state. A new tab fits its image to the viewport once layout gives the ScrollViewer a size.
 * Window bounds are tracked as they change and saved to the config store when the window closes.
 */
using System.ComponentModel;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using ScreenshotCapture.App.Logging;
using ScreenshotCapture.App.Models;
using ScreenshotCapture.App.Services;
using ScreenshotCapture.Core.Enums;
using ScreenshotCapture.Core.Interfaces;
using ScreenshotCapture.Core.Models;
using ScreenshotCapture.Destinations;
using ScreenshotCapture.Editor;
using ScreenshotCapture.Editor.Elements;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace ScreenshotCapture.App.Views;

/// <summary>
/// Multi-tab annotation editor window.
/// </summary>
public sealed partial class EditorWindow : Window
{
    private readonly IConfigStore _configStore;
    private readonly DestinationService _destinations;
    /// <summary>
    /// The clipboard's sequence-number reader is passed in as a delegate, not as a value read once.
    /// </summary>
    private readonly ElementClipboard _elementClipboard = new(ShellNative.GetClipboardSequenceNumber);

    /// <summary>
    /// These four are set together in OnTabSelectionChanged and cleared together when no tab is
    /// selected; handlers check them before use.
    /// </summary>
    private EditorTab? _activeTab;
    private ScrollViewer? _activeScrollViewer;
    private EditorCanvas? _activeCanvas;
    private Image? _activeBaseImage;
    /// <summary>
    /// Kept in step with EditorTabView's items: AddTabCore adds to both and CloseTabs removes from
    /// both.
    /// </summary>
    private readonly List<EditorTab> _tabs = new();
    private Windows.Foundation.Point _dragStart;
    private UIElement? _dragPreview;
    private int _tabCounter;
    private bool _isClosed;
    /// <summary>
    /// Last bounds seen while the window was not minimized; OnEditorWindowClosed saves this.
    /// </summary>
    private WindowPlacement? _lastKnownPlacement;

    private EditorElement? _selectedElement;
    /// <summary>
    /// Null forces the next SetCanvasCursor call to set the cursor even when the shape matches.
    /// </summary>
    private Microsoft.UI.Input.InputSystemCursorShape? _cursorShape;
    private TextBox? _textEditor;
    private EditorCanvas? _textEditorHost;
    private TextElement? _editingText;
    private bool _editingIsNew;
    private ElementState _editingBefore;
    /// <summary>
    /// True only while SyncFontSizeCombo is setting the combo, so the handler can ignore those
    /// changes.
    /// </summary>
    private bool _syncingFontSizeCombo;

    /// <summary>True once the window has closed; async post-actions should not touch it then.</summary>
    public bool IsClosed => _isClosed;

    /// <summary>Raised when the user clicks the About button; the host opens the About surface.</summary>
    public event EventHandler? AboutRequested;

    /// <summary>
    /// Initializes a new instance of the <see cref="EditorWindow"/> class.
    /// </summary>
    /// <param name="configStore">Provides the save path and format settings used by the editor.</param>
    /// <param name="destinations">Handles clipboard, printer, and email delivery from the editor toolbar.</param>
    public EditorWindow(IConfigStore configStore, DestinationService destinations)
    {
        ArgumentNullException.ThrowIfNull(configStore);
        ArgumentNullException.ThrowIfNull(destinations);

        _configStore = configStore;
        _destinations = destinations;
        // InitializeComponent must run first: the code below uses elements declared in markup,
        // such as FontSizeCombo.
        InitializeComponent();
        Title = "ScreenshotCapture Editor";
        AppIcon.ApplyToWindow(this);
        RegisterOemKeyAccelerators();

        // The combo's items are the FontSizeSteps values, so its SelectedIndex and the array index
        // are the same number.
        FontSizeCombo.ItemsSource = FontSizeSteps;

        // Before any tab is added: the first load then fits the restored bounds.
        WindowPlacementService.RestorePlacement(this, configStore.Current.EditorWindowPlacement);
        // Closing, bounds changes and activation together keep _lastKnownPlacement current for
        // saving.
        Closed += OnEditorWindowClosed;
        AppWindow.Changed += OnAppWindowChanged;
        Activated += OnEditorActivated;
    }

    // Track bounds as the user drags/resizes so OnEditorWindowClosed can persist
    // without depending on AppWindow.Position/Size still being current at close
    // time. Skipped while minimized: position/size then don't describe the
    // bounds the window should be restored to.
    private void OnAppWindowChanged(Microsoft.UI.Windowing.AppWindow sender,
        Microsoft.UI.Windowing.AppWindowChangedEventArgs args)
    {
        // Other AppWindow changes, such as presenter or visibility, do not touch the saved bounds.
        if (!args.DidPositionChange && !args.DidSizeChange)
        {
            return;
        }

        if (sender.Presenter is Microsoft.UI.Windowing.OverlappedPresenter presenter
            && presenter.State == Microsoft.UI.Windowing.OverlappedPresenterState.Minimized)
        {
            return;
        }

        // A maximized window records its current bounds along with IsMaximized set to true.
        _lastKnownPlacement = new WindowPlacement
        {
            X = sender.Position.X,
            Y = sender.Position.Y,
            Width = sender.Size.Width,
            Height = sender.Size.Height,
            IsMaximized = sender.Presenter is Microsoft.UI.Windowing.OverlappedPresenter p
                && p.State == Microsoft.UI.Windowing.OverlappedPresenterState.Maximized,
        };
    }

    private void OnEditorWindowClosed(object sender, WindowEventArgs args)
    {
        // Set first so async work that checks IsClosed stops touching the window; saving runs
        // without being awaited.
        _isClosed = true;
        _ = PersistPlacementAsync();
    }

    private async Task PersistPlacementAsync()
    {
        try
        {
            var placement = _lastKnownPlacement;
            // Null means the window was never activated and never moved, so no placement is saved.
            if (placement is null)
            {
                return;
            }

            var settings = _configStore.Current;
            settings.EditorWindowPlacement = placement;
            await _configStore.SaveAsync(settings).ConfigureAwait(false);
            Log.Debug($"Editor placement saved: ({placement.X},{placement.Y}) {placement.Width}x{placement.Height} maximized={placement.IsMaximized}");
        }
        catch (Exception ex)
        {
            // A failed save only logs a warning; the window is already closed.
            Log.Warn($"Failed to persist editor window placement: {ex.Message}");
        }
    }

    private void OnEditorActivated(object sender, WindowActivatedEventArgs args)
    {
        // Seed an initial snapshot at first activation so a window that's opened
        // and closed without moving still records its placement (AppWindow.Changed
        // doesn't always fire for "no actual change" sequences).
        if (args.WindowActivationState == WindowActivationState.Deactivated)
        {
            return;
        }

        // ??= keeps the first snapshot; later moves and resizes overwrite it through
        // OnAppWindowChanged.
        _lastKnownPlacement ??= WindowPlacementService.CapturePlacement(this);
    }

    /// <summary>
    /// Adds a new tab containing the supplied editor session.
    /// </summary>
    /// <param name="session">The editor session to display in the new tab.</param>
    /// <param name="title">The tab header title.</param>
    public void AddTab(EditorSession session, string title)
        => AddTabCore(session, title);

    private void AddTabCore(EditorSession session, string title, int? index = null)
    {
        // A null session throws before anything is added.
        ArgumentNullException.ThrowIfNull(session);

        _tabCounter++;

        var tab = new EditorTab(session, title);
        _tabs.Add(tab);

        var tabItem = CreateTabViewItem(tab);
        // A null index appends the tab; DuplicateTab passes the source's index plus one.
        EditorTabView.TabItems.Insert(index ?? EditorTabView.TabItems.Count, tabItem);
        // Selecting the new item makes it the active tab.
        EditorTabView.SelectedItem = tabItem;

        // The placeholder is hidden as soon as any tab exists.
        EmptyHint.Visibility = Visibility.Collapsed;
    }

    private static Microsoft.UI.Xaml.Media.Brush? GetThemeBrushSafe(string resourceKey)
    {
        try
        {
            // Returns the resource only when it is a Brush; a missing key, another type or a
            // lookup exception all give null.
            if (Microsoft.UI.Xaml.Application.Current.Resources.TryGetValue(resourceKey, out var brush)
                && brush is Microsoft.UI.Xaml.Media.Brush result)
            {
                return result;
            }
        }
        catch
        {
            // ignore
        }

        return null;
    }

    private TabViewItem CreateTabViewItem(EditorTab tab)
    {
        // Stretch None shows the image at its natural pixel size, leaving all scaling to the
        // ScrollViewer's zoom.
        var image = new Image { Stretch = Microsoft.UI.Xaml.Media.Stretch.None };
        var canvas = new EditorCanvas(image);
        // Every tab's canvas uses the same handlers, which act on the _active* fields.
        canvas.PointerPressed += OnCanvasPointerPressed;
        canvas.PointerMoved += OnCanvasPointerMoved;
        canvas.PointerReleased += OnCanvasPointerReleased;
        canvas.PointerExited += OnCanvasPointerExited;
        canvas.PointerCaptureLost += OnCanvasPointerCaptureLost;
        canvas.RightTapped += OnCanvasRightTapped;
        canvas.DoubleTapped += OnCanvasDoubleTapped;

        // Falls back to a dark grey when the theme resource isn't a usable brush.
        var surfaceBrush = GetThemeBrushSafe("SystemChromeMediumColor")
                           ?? new Microsoft.UI.Xaml.Media.SolidColorBrush(
                               Windows.UI.Color.FromArgb(255, 32, 32, 32));
        var scrollViewer = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            ZoomMode = ZoomMode.Enabled,
            MinZoomFactor = (float)ViewportFit.MinZoom,
            MaxZoomFactor = (float)ViewportFit.MaxZoom,
            Background = surfaceBrush,
            Content = canvas,
        };

        // Adorner sizes depend on the zoom through ToImage, so a zoom or scroll on the active tab
        // redraws them; other tabs are ignored.
        scrollViewer.ViewChanged += (_, _) =>
        {
            if (scrollViewer == _activeScrollViewer)
            {
                UpdateSelectionAdorner();
            }
        };

        var tabItem = new TabViewItem
        {
            Header = tab.Title,
            Content = scrollViewer,
            Tag = tab,
            IsClosable = true,
        };

        ToolTipService.SetToolTip(tabItem, tab.Tooltip);
        // Each tab gets its own menu, bound to this item when the menu is built.
        tabItem.ContextFlyout = CreateTabContextMenu(tabItem);

        // The raw CurrentImage is shown until the tab is selected, when OnTabSelectionChanged
        // loads the rendered preview.
        LoadImageToCanvas(tab.Session, image, canvas);
        ScheduleFitToViewport(tab.Session, scrollViewer);

        return tabItem;
    }

    // Fits the image to the viewport once it has a real layout size: right away if it
    // already has one, otherwise on Loaded or the first usable SizeChanged.
    private void ScheduleFitToViewport(EditorSession session, ScrollViewer scrollViewer)
    {
        // Fits at once if the viewer already has a size; otherwise waits for Loaded and then for
        // the first SizeChanged with a usable size.
        if (TryApplyFitToViewport(session, scrollViewer))
        {
            return;
        }

        scrollViewer.Loaded += OnLoaded;

        void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Each local handler detaches itself once it is done, so the fit happens once and no
            // handler stays attached.
            scrollViewer.Loaded -= OnLoaded;
            if (TryApplyFitToViewport(session, scrollViewer))
            {
                return;
            }

            scrollViewer.SizeChanged += OnSizeChanged;
        }

        void OnSizeChanged(object sender, SizeChangedEventArgs args)
        {
            if (!TryApplyFitToViewport(session, scrollViewer))
            {
                return;
            }

            scrollViewer.SizeChanged -= OnSizeChanged;
        }
    }

    private bool TryApplyFitToViewport(EditorSession session, ScrollViewer scrollViewer)
    {
        // Before layout the size is zero, and the fit is deferred.
        if (scrollViewer.ActualWidth <= 0 || scrollViewer.ActualHeight <= 0)
        {
            return false;
        }

        // ViewportFit.ComputeZoom picks the zoom for the viewport and image sizes; the session and
        // the viewer both get it.
        var fitZoom = ViewportFit.ComputeZoom(
            scrollViewer.ActualWidth,
            scrollViewer.ActualHeight,
            session.ImageWidth,
            session.ImageHeight);

        session.ZoomLevel = fitZoom;
        scrollViewer.ChangeView(null, null, (float)fitZoom);

        // Only the active tab's status bar is updated; a background tab's zoom shows when it is
        // selected.
        if (session == ActiveSession)
        {
            UpdateStatusBar();
        }

        return true;
    }

    private void OnTabSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Commits while the _active* fields still point at the previous tab, so the edit lands in
        // its own session.
        CommitTextEdit();

        if (_activeTab is not null)
        {
            // Only one session is subscribed to ImageChanged at a time; the previous one is
            // detached here.
            _activeTab.Session.ImageChanged -= OnImageChanged;
        }

        // Drops the previous tab's selection, gesture and cursor cache before the new tab is
        // bound.
        ClearPerTabState();

        if (EditorTabView.SelectedItem is TabViewItem tabItem && tabItem.Tag is EditorTab tab)
        {
            _activeTab = tab;
            _activeScrollViewer = tabItem.Content as ScrollViewer;
            _activeCanvas = _activeScrollViewer?.Content as EditorCanvas;
            _activeBaseImage = _activeCanvas?.BaseImage;
            tab.Session.ImageChanged += OnImageChanged;

            SyncThicknessComboFromSession();
            SyncFontSizeCombo();
            UpdateToolCursor();
            UpdateToolButtons();

            if (_activeBaseImage is not null && _activeCanvas is not null)
            {
                // Loads the rendered preview, elements included, in place of the raw image the tab
                // was created with.
                var imageData = tab.Session.RenderPreview();
                LoadImageToCanvas(tab.Session, _activeBaseImage, _activeCanvas, imageData);
            }

            UpdateStatusBar();
        }
        else
        {
            _activeTab = null;
            _activeScrollViewer = null;
            _activeCanvas = null;
            _activeBaseImage = null;
        }
    }

    private void OnTabCloseRequested(TabView sender, TabViewTabCloseRequestedEventArgs args)
        => CloseTabs([args.Tab]);

    private void OnCloseCurrentTab(Microsoft.UI.Xaml.Input.KeyboardAccelerator sender, Microsoft.UI.Xaml.Input.KeyboardAcceleratorInvokedEventArgs args)
    {
        // The shortcut is consumed even when no tab is selected.
        args.Handled = true;
        if (EditorTabView.SelectedItem is TabViewItem item)
        {
            CloseTabs([item]);
        }
    }

    private void ClearPerTabState()
    {
        // Resets the gesture without recording any undo step.
        _gesture = PointerGesture.None;
        ActiveSession?.SelectElement(null);
        _selectedElement = null;
        _dragPreview = null;
        // Forces SetCanvasCursor to set the cursor on the newly active canvas.
        _cursorShape = null;
    }

    private EditorSession? ActiveSession => _activeTab?.Session;

    private void SyncThicknessComboFromSession()
    {
        if (ActiveSession is null)
        {
            return;
        }

        // Rounded and clamped to 1–20 before lookup; 25 becomes 20, index 7.
        var current = (int)Math.Round(ActiveSession.CurrentStrokeThickness);
        // ThicknessSteps matches the XAML combo items in order, so the index found here is the
        // combo's SelectedIndex.
        var index = Array.IndexOf(ThicknessSteps, Math.Clamp(current, 1, 20));
        // Off-preset thicknesses fall back to index 1: 4 is no preset, so the combo shows the
        // second item.
        ThicknessCombo.SelectedIndex = index >= 0 ? index : 1;
    }
}
