using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using H.NotifyIcon;
using H.NotifyIcon.Core;
using ScreenshotCapture.App.Logging;
using ScreenshotCapture.Editor.Operations;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Input;
using Windows.Foundation;

namespace ScreenshotCapture.App.Services;

/// <summary>
/// System tray icon with context menu using XAML MenuFlyout.
/// </summary>
public sealed class TrayIconService : IDisposable
{
    private readonly TrayCaptureDismisser _dismisser;
    private TaskbarIcon? _taskbarIcon;
    private MenuFlyout? _contextMenu;
    private MenuFlyout? _hostedMenu;
    private MenuFlyoutItem? _updateMenuItem;
    private MenuFlyoutItem? _pasteMenuItem;
    private Icon? _icon;
    private DispatcherQueue? _dispatcher;
    private bool _disposed;

    /// <summary>Raised when the user triggers a region capture.</summary>
    public event EventHandler? CaptureRegionRequested;

    /// <summary>Raised when the user triggers a window capture.</summary>
    public event EventHandler? CaptureWindowRequested;

    /// <summary>Raised when the user triggers a fullscreen capture.</summary>
    public event EventHandler? CaptureFullscreenRequested;

    /// <summary>Raised when the user opens the editor (empty canvas).</summary>
    public event EventHandler? EditorRequested;

    /// <summary>Raised when the user triggers paste from clipboard.</summary>
    public event EventHandler? PasteFromClipboardRequested;

    /// <summary>Raised when the user opens settings.</summary>
    public event EventHandler? SettingsRequested;

    /// <summary>Raised when the user requests a manual update check.</summary>
    public event EventHandler? CheckForUpdateRequested;

    /// <summary>Raised when the user opens about dialog.</summary>
    public event EventHandler? AboutRequested;

    /// <summary>Raised when the user exits the application.</summary>
    public event EventHandler? ExitRequested;

    /// <summary>Initializes a new tray icon service.</summary>
    public TrayIconService()
    {
        _dismisser = new TrayCaptureDismisser(
            HideContextMenu,
            ShellPopupNative.HideCaptureBlockingPopups,
            null);
    }

    internal Task DismissUiBeforeCaptureAsync(CancellationToken cancellationToken)
    {
        // Calls after Dispose throw instead of touching disposed menus.
        ObjectDisposedException.ThrowIf(_disposed, this);
        return _dismisser.DismissAsync(cancellationToken);
    }

    /// <summary>
    /// Shows the tray icon and builds its MenuFlyout-backed context menu.
    /// Must be called on the UI thread after XamlRoot is attached.
    /// </summary>
    public void Show()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        // Capture the UI dispatcher so callbacks from other threads can marshal back to it.
        _dispatcher = DispatcherQueue.GetForCurrentThread();

        // Icon stays a strong root for the TaskbarIcon lifetime, so it cannot be
        // collected while the tray still reads it.
        Log.Debug("Creating app icon");
        _icon = AppIcon.CreateIcon();
        Log.Debug("App icon created");

        Log.Debug("Creating TaskbarIcon");
        // AutomationCompatibility.Enabled picks the menu mode here and, in ConfigureMenuAction,
        // whether items use commands or Click. Both choices follow the same flag.
        _taskbarIcon = new TaskbarIcon
        {
            ToolTipText = "ScreenshotCapture",
            Icon = _icon,
            ContextMenuMode = AutomationCompatibility.Enabled
                ? ContextMenuMode.PopupMenu
                : ContextMenuMode.SecondWindow,
            // Deterministic GUID from the Id string: stays stable across restarts
            // as long as this Id is unchanged.
            Id = TrayIcon.CreateUniqueGuidFromString("ScreenshotCapture.Tray"),
        };
        // A double-click on the icon opens the editor, the same as the EditorRequested event.
        var xamlDoubleClickCommand = new XamlUICommand();
        xamlDoubleClickCommand.ExecuteRequested += (_, _) => EditorRequested?.Invoke(this, EventArgs.Empty);
        _taskbarIcon.DoubleClickCommand = xamlDoubleClickCommand;
        Log.Debug("TaskbarIcon instance created");

        Log.Debug("Building context menu");
        var contextMenu = new MenuFlyout();
        _contextMenu = contextMenu;

        var captureRegionItem = new MenuFlyoutItem { Text = "Capture Region (Ctrl+Shift+R)" };
        ConfigureMenuAction(captureRegionItem, () => RaiseCaptureRequested(CaptureRegionRequested));
        contextMenu.Items.Add(captureRegionItem);

        var captureWindowItem = new MenuFlyoutItem { Text = "Capture Window (Alt+PrtSc)" };
        ConfigureMenuAction(captureWindowItem, () => RaiseCaptureRequested(CaptureWindowRequested));
        contextMenu.Items.Add(captureWindowItem);

        var captureFullscreenItem = new MenuFlyoutItem { Text = "Capture Fullscreen (Ctrl+PrtSc)" };
        ConfigureMenuAction(captureFullscreenItem, () => RaiseCaptureRequested(CaptureFullscreenRequested));
        contextMenu.Items.Add(captureFullscreenItem);

        _pasteMenuItem = new MenuFlyoutItem { Text = "Paste Image from Clipboard" };
        ConfigureMenuAction(_pasteMenuItem, () => PasteFromClipboardRequested?.Invoke(this, EventArgs.Empty));
        contextMenu.Items.Add(_pasteMenuItem);

        contextMenu.Items.Add(new MenuFlyoutSeparator());

        var settingsItem = new MenuFlyoutItem { Text = "Settings..." };
        ConfigureMenuAction(settingsItem, () => SettingsRequested?.Invoke(this, EventArgs.Empty));
        contextMenu.Items.Add(settingsItem);

        _updateMenuItem = new MenuFlyoutItem { Text = "Check for Update" };
        ConfigureMenuAction(_updateMenuItem, () => CheckForUpdateRequested?.Invoke(this, EventArgs.Empty));
        contextMenu.Items.Add(_updateMenuItem);

        var aboutItem = new MenuFlyoutItem { Text = "About..." };
        ConfigureMenuAction(aboutItem, () => AboutRequested?.Invoke(this, EventArgs.Empty));
        contextMenu.Items.Add(aboutItem);

        contextMenu.Items.Add(new MenuFlyoutSeparator());

        var exitItem = new MenuFlyoutItem { Text = "Exit" };
        ConfigureMenuAction(exitItem, () => ExitRequested?.Invoke(this, EventArgs.Empty));
        contextMenu.Items.Add(exitItem);

        HookTrayMenuForeground(contextMenu);

        // Attach the flyout as the tray icon's context menu.
        _taskbarIcon.ContextFlyout = contextMenu;

        AutomationCompatibility.AttachCurrentThreadWindows();

        Log.Debug("Context menu built, calling ForceCreate");
        ApplyTrayMenuMinWidth();
        CreateTrayIconWithRetry();
        // Hooked only after the icon exists. Dispose unhooks it before disposing the TaskbarIcon.
        _taskbarIcon.TrayIcon.MessageWindow.MouseEventReceived += OnTrayMouseEvent;
        HookHostedFlyoutIfMoved(contextMenu);
        // Runs again after ForceCreate because ApplyTrayMenuMinWidth prefers _hostedMenu, which is
        // only known after HookHostedFlyoutIfMoved. The first call sized the items while they were
        // still in the original flyout.
        ApplyTrayMenuMinWidth();
        Log.Info("TrayIconService.Show complete: icon visible in system tray");
    }

    private static void ConfigureMenuAction(MenuFlyoutItem item, Action action)
    {
        // Each item is bound one way only, either a command or a Click handler, so an action fires
        // once per selection.
        if (AutomationCompatibility.Enabled)
        {
            var command = new XamlUICommand();
            command.ExecuteRequested += (_, _) => action();
            item.Command = command;
            return;
        }

        item.Click += (_, _) => action();
    }

    private void CreateTrayIconWithRetry()
    {
        if (_taskbarIcon is null)
        {
            return;
        }

        try
        {
            _taskbarIcon.ForceCreate(enablesEfficiencyMode: false);
        }
        catch (InvalidOperationException ex)
        {
            Log.Warn(
                $"ForceCreate failed ({ex.Message}); removing leftover icon and retrying");
            // The Id is the same on every run, so an icon still registered under it can make
            // creation fail. There is only one retry: a second failure propagates out of Show.
            _taskbarIcon.TrayIcon.TryRemove();
            _taskbarIcon.ForceCreate(enablesEfficiencyMode: false);
        }
    }

    private void HookTrayMenuForeground(MenuFlyout flyout)
    {
        flyout.Opening += OnTrayMenuOpening;
        flyout.Opened += OnTrayMenuOpened;
    }

    private void HookHostedFlyoutIfMoved(MenuFlyout original)
    {
        // ForceCreate can leave the items under a different MenuFlyout than the one built in Show;
        // the update item's parent reveals that. The Opening and Opened handlers are then hooked
        // there too, and Dispose unhooks them. This only works when called after
        // CreateTrayIconWithRetry.
        if (_updateMenuItem?.Parent is MenuFlyout hostedMenu && !ReferenceEquals(hostedMenu, original))
        {
            _hostedMenu = hostedMenu;
            HookTrayMenuForeground(hostedMenu);
        }
    }

    /// <summary>
    /// Dismisses shell overflow flyouts when the tray menu opens so they cannot sit on top of it.
    /// See <see cref="ShellPopupNative.HideOverflowFlyouts"/>.
    /// </summary>
    private void OnTrayMenuOpening(object? sender, object args)
    {
        Log.Debug($"Tray flyout opening: thread={Environment.CurrentManagedThreadId}, dispatcherAccess={_dispatcher?.HasThreadAccess}");
        ShellPopupNative.HideOverflowFlyouts();
    }

    private void OnTrayMouseEvent(object? sender, MessageWindow.MouseEventReceivedEventArgs args)
    {
        if (args.MouseEvent is MouseEvent.IconLeftMouseUp or MouseEvent.IconMiddleMouseDown)
        {
            Log.Debug($"Tray mouse {args.MouseEvent}: thread={Environment.CurrentManagedThreadId}, dispatcherAccess={_dispatcher?.HasThreadAccess}");
        }

        // Re-evaluate the clipboard image state so the paste item reflects it.
        if (args.MouseEvent is not (MouseEvent.IconLeftMouseUp or MouseEvent.IconRightMouseDown) || _pasteMenuItem == null)
        {
            return;
        }

        // The clipboard is read on a left button release and on the right button press that comes
        // before the context menu opens. Other mouse events leave the paste item as it is.
        var hasImage = InsertOperation.ClipboardHasImage();
        Log.Debug($"Tray paste availability checked: hasImage={hasImage}");

        // MenuFlyoutItem is a DependencyObject — call on UI thread
        if (_dispatcher is not null && !_dispatcher.HasThreadAccess)
        {
            // hasImage was read on this thread. Only the property set is marshalled. If TryEnqueue
            // fails, the update is dropped and the previous state stays.
            _dispatcher.TryEnqueue(() => _pasteMenuItem.IsEnabled = hasImage);
        }
        else
        {
            _pasteMenuItem.IsEnabled = hasImage;
            Log.Debug("Tray paste availability applied");
        }
    }

    private void OnTrayMenuOpened(object? sender, object args)
    {
        Log.Debug($"Tray flyout opened: thread={Environment.CurrentManagedThreadId}, dispatcherAccess={_dispatcher?.HasThreadAccess}");
        if (_dispatcher is not null)
        {
            // Queued at Low priority so it runs after higher-priority work already queued on the
            // UI thread for the opening flyout. Without a dispatcher it runs at once.
            _dispatcher.TryEnqueue(
                DispatcherQueuePriority.Low,
                ShellPopupNative.BringTrayMenuToFront);
        }
        else
        {
            ShellPopupNative.BringTrayMenuToFront();
        }
    }

    /// <summary>
    /// Floors every menu item's MinWidth at the widest label width plus chrome,
    /// scaled for the highest-DPI monitor, so no label is clipped.
    /// </summary>
    private void ApplyTrayMenuMinWidth()
    {
        var flyout = _hostedMenu ?? _contextMenu;
        if (flyout is null)
        {
            return;
        }

        var labels = new List<string>();
        var items = new List<MenuFlyoutItem>();
        foreach (var entry in flyout.Items)
        {
            if (entry is not MenuFlyoutItem item)
            {
                continue;
            }

            items.Add(item);
            // Items with empty text still receive the MinWidth but are not measured.
            if (!string.IsNullOrEmpty(item.Text))
            {
                labels.Add(item.Text);
            }
        }

        // Size against the highest monitor scale so labels fit on any monitor.
        double minWidth = TrayMenuLayout.ComputeItemMinWidth(
            labels, 1d, ShellPopupNative.GetMaxMonitorScale(), TrayMenuLabelMeasurer.Measure);
        // A result of 0 means no label has a measurable width, so existing MinWidth values are
        // left alone.
        if (minWidth <= 0d)
        {
            return;
        }

        foreach (var item in items)
        {
            // All items get the same floor so the menu keeps one column width.
            item.MinWidth = minWidth;
        }
    }

    /// <summary>
    /// Invokes the capture handler after hiding the tray context menu window.
    /// </summary>
    /// <param name="handler">The handler to invoke.</param>
    private void RaiseCaptureRequested(EventHandler? handler)
    {
        HideContextMenu();
        handler?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Hides the MenuFlyout without relying on timing sleeps before a capture starts.
    /// </summary>
    private void HideContextMenu()
    {
        // Flyout UI is XAML; hide it on its UI dispatcher when called from worker callbacks.
        if (_dispatcher is not null && !_dispatcher.HasThreadAccess)
        {
            // This only queues the hide and returns. A caller on another thread, including
            // RaiseCaptureRequested, cannot rely on the menu being gone when this returns.
            _dispatcher.TryEnqueue(HideContextMenuCore);
            return;
        }

        HideContextMenuCore();
    }

    private void HideContextMenuCore()
    {
        try
        {
            // The hosted menu is hidden before the original. If its Hide throws, the original's
            // Hide is skipped. Exceptions are logged and swallowed so a failed hide never stops
            // the capture.
            _hostedMenu?.Hide();
            _contextMenu?.Hide();
        }
        catch (Exception ex)
        {
            Log.Debug($"Tray context menu Hide skipped: {ex.GetType().Name}");
        }
    }

    /// <summary>
    /// Sets the Check for Update menu item text.
    /// </summary>
    /// <param name="text">The menu label text.</param>
    public void SetUpdateMenuText(string text)
    {
        if (_updateMenuItem is not null)
        {
            _updateMenuItem.Text = text;
            // The label changed: re-measure item widths.
            ApplyTrayMenuMinWidth();
        }
    }

    /// <summary>
    /// Releases resources.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Set first so a repeated or re-entrant Dispose returns at once.
        _disposed = true;
        Log.Debug("TrayIconService.Dispose: cleaning up");

        if (_contextMenu is not null)
        {
            _contextMenu.Opening -= OnTrayMenuOpening;
            _contextMenu.Opened -= OnTrayMenuOpened;
        }

        if (_hostedMenu is not null)
        {
            _hostedMenu.Opening -= OnTrayMenuOpening;
            _hostedMenu.Opened -= OnTrayMenuOpened;
        }

        if (_taskbarIcon is not null)
        {
            _taskbarIcon.TrayIcon.MessageWindow.MouseEventReceived -= OnTrayMouseEvent;
        }

        // The icon is disposed after the TaskbarIcon that reads it.
        _taskbarIcon?.Dispose();
        _icon?.Dispose();

        Log.Debug("TrayIconService disposed");
    }
}

/// <summary>
/// Measures tray menu item label widths with GDI+ at the menu font size.
/// </summary>
internal static class TrayMenuLabelMeasurer
{
    /// <summary>
    /// Menu font size in pixels.
    /// </summary>
    internal const float FontSizePixels = 14f;

    /// <summary>
    /// Measures the one-line width of a label, rounded up.
    /// </summary>
    internal static double Measure(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // An empty label returns 0 without creating any GDI+ objects.
        if (text.Length == 0)
        {
            return 0d;
        }

        // The 1×1 bitmap only supplies a Graphics context for measuring.
        using var bitmap = new Bitmap(1, 1);
        using var graphics = Graphics.FromImage(bitmap);
        graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;

        // GraphicsUnit.Pixel makes 14 a pixel size, not points. The result is an unscaled width
        // that ComputeItemMinWidth later scales.
        using var font = new Font("Segoe UI", FontSizePixels, FontStyle.Regular, GraphicsUnit.Pixel);
        var size = graphics.MeasureString(text, font);
        return Math.Ceiling(size.Width);
    }
}

/// <summary>
/// Sizing helpers for the tray MenuFlyout items.
/// </summary>
internal static class TrayMenuLayout
{
    /// <summary>
    /// Width added around the label for margins, glyph column and flyout border.
    /// </summary>
    internal const double ItemChromeWidth = 56d;

    /// <summary>
    /// 100% DPI.
    /// </summary>
    internal const uint BaselineDpi = 96u;

    /// <summary>
    /// The rasterization scale a window's effective DPI implies: max(1, dpi / 96),
    /// or 1 when the DPI is unknown (0).
    /// </summary>
    internal static double ScaleFromEffectiveDpi(uint effectiveDpi)
    {
        // A DPI of 0 means unknown, so no scaling is applied.
        if (effectiveDpi == 0)
        {
            return 1d;
        }
        // For example, 144 DPI gives 1.5. 72 DPI gives 0.75, which is raised to 1, so the scale is
        // never below 1.
        return Math.Max(1d, effectiveDpi / (double)BaselineDpi);
    }

    /// <summary>
    /// Worst-case scale across monitors: sizing for the highest-DPI panel keeps
    /// every label whole on any monitor.
    /// </summary>
    internal static double MaxScaleFromEffectiveDpis(IEnumerable<uint> effectiveDpis)
    {
        ArgumentNullException.ThrowIfNull(effectiveDpis);
        // Starting at 1 means an empty sequence yields 1.
        double max = 1d;
        foreach (var dpi in effectiveDpis)
        {
            max = Math.Max(max, ScaleFromEffectiveDpi(dpi));
        }
        return max;
    }

    /// <summary>
    /// The item width floor: widest measured label plus chrome, multiplied by
    /// targetRasterizationScale / hostRasterizationScale (at least 1) and rounded up.
    /// Returns 0 when no label has a positive width.
    /// </summary>
    internal static double ComputeItemMinWidth(
        IReadOnlyList<string> labels,
        double hostRasterizationScale,
        double targetRasterizationScale,
        Func<string, double> measureLabelWidth)
    {
        ArgumentNullException.ThrowIfNull(labels);
        ArgumentNullException.ThrowIfNull(measureLabelWidth);
        // NaN, infinity, zero or a negative scale throws ArgumentOutOfRangeException.
        EnsurePositiveFinite(hostRasterizationScale, nameof(hostRasterizationScale));
        EnsurePositiveFinite(targetRasterizationScale, nameof(targetRasterizationScale));

        double widest = 0d;
        foreach (var label in labels)
        {
            // The measurer is never called with a null or empty label.
            if (string.IsNullOrEmpty(label))
            {
                continue;
            }
            var width = measureLabelWidth(label);
            if (width > widest)
            {
                widest = width;
            }
        }

        // This also covers a measurer that returned only zero or negative widths.
        if (widest <= 0d)
        {
            return 0d;
        }

        var unscaledWidth = widest + ItemChromeWidth;
        var ratio = targetRasterizationScale / hostRasterizationScale;
        // The ratio is clamped at 1 so the result never drops below the unscaled width. For
        // example, a target of 1.25 on a host of 1.5 gives 0.83, which becomes 1.
        if (ratio < 1d)
        {
            ratio = 1d;
        }
        // Rounded up so fractional widths never clip a label by a pixel.
        return Math.Ceiling(unscaledWidth * ratio);
    }

    private static void EnsurePositiveFinite(double value, string paramName)
    {
        if (double.IsNaN(value) || double.IsInfinity(value) || value <= 0d)
        {
            throw new ArgumentOutOfRangeException(paramName, value, "Scale must be a finite number greater than 0.");
        }
    }
}
