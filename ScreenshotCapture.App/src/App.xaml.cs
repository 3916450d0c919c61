/*
 * Runs the tray-resident screenshot app from launch to exit, as the WinUI application object.
 * OnLaunched starts InitializeAsync, which shows the tray icon, loads settings and builds the
 * capture, destination, hotkey, shortcut and update services, then wires tray and hotkey events. A
 * capture request from the tray or a hotkey goes through the capture coordinator, which admits one
 * workflow at a time. Region mode grabs a virtual-screen frame, lets the user select on an overlay
 * and crops it; the other modes capture directly. Each result opens as a tab in a shared editor
 * window and may also be copied to the clipboard. UI work is marshalled through the dispatcher
 * queue captured at launch, and Shutdown disposes services before calling Exit.
 */
using System.Diagnostics;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using ScreenshotCapture.App.Logging;
using ScreenshotCapture.App.Services;
using ScreenshotCapture.App.Views;
using ScreenshotCapture.Capture;
using ScreenshotCapture.Capture.Native;
using ScreenshotCapture.Core.Configuration;
using ScreenshotCapture.Core.Enums;
using ScreenshotCapture.Core.Interfaces;
using ScreenshotCapture.Core.Models;
using ScreenshotCapture.Core.Updates;
using ScreenshotCapture.Destinations;
using ScreenshotCapture.Destinations.Handlers;
using ScreenshotCapture.Editor;

namespace ScreenshotCapture.App;

/// <summary>
/// Provides application-specific behavior to supplement the default Application class.
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// Gates capture workflows, so a request made while another capture is running is turned away
    /// rather than queued; it is disposed in Shutdown.
    /// </summary>
    private readonly CaptureWorkflowCoordinator _captureCoordinator = new();
    private TrayIconService? _trayService;
    private GlobalHotkeyService? _hotkeyService;
    private HotkeyRegistrar? _hotkeyRegistrar;
    private IConfigStore? _configStore;
    private ICaptureService? _captureService;
    private DestinationService? _destinationService;
    private IShortcutManager? _startupShortcut;
    private IShortcutManager? _startMenuShortcut;
    private UpdateService? _updateService;
    /// <summary>
    /// The single editor window that capture tabs are added to; the window's Closed handler resets
    /// it to null so the next capture creates a new one.
    /// </summary>
    private EditorWindow? _editorWindow;
    /// <summary>
    /// UI-thread queue captured in OnLaunched; every window creation and tray or editor update
    /// below is posted through it, because much of the code runs on thread-pool continuations.
    /// </summary>
    private Microsoft.UI.Dispatching.DispatcherQueue? _dispatcherQueue;
    /// <summary>
    /// Replaced on each settings change; cancelling the previous source drops the hotkey
    /// re-registration that was still waiting.
    /// </summary>
    private CancellationTokenSource? _settingsChangedDebounce;
    /// <summary>
    /// Number of tracked editor and settings windows still open; a nonzero count defers applying an
    /// update.
    /// </summary>
    private int _openWindowCount;
    /// <summary>
    /// Set when an update was requested while windows were open; the close handler in TrackWindow
    /// clears it when it applies the update.
    /// </summary>
    private bool _pendingUpdateApply;

    /// <summary>
    /// Initializes the singleton application object.  This is the first line of authored code
    /// executed, and as such is the logical equivalent of main() or WinMain().
    /// </summary>
    public App()
    {
        Log.Debug("App constructor starting");
        // Loads the XAML-defined resources; the unhandled-exception handler is attached after
        // that.
        this.InitializeComponent();
        this.UnhandledException += OnUnhandledException;
        Log.Debug("App constructor complete (InitializeComponent + UnhandledException handler wired)");
    }

    /// <summary>
    /// Invoked when the application is launched.
    /// </summary>
    /// <param name="args">Details about the launch request and process.</param>
    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        Log.Info("OnLaunched starting");
        // The tray keeps running with no window open; only Shutdown's Exit ends the program.
        DispatcherShutdownMode = DispatcherShutdownMode.OnExplicitShutdown;
        // Must be read here on the UI thread: GetForCurrentThread returns the queue of the calling
        // thread, and later code that runs on the thread pool could not obtain it.
        _dispatcherQueue = Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread();
        Log.Debug($"DispatcherQueue obtained: {_dispatcherQueue != null}");
        Log.Debug("Firing InitializeAsync (not awaited, runs on dispatcher)");
        // Not awaited, so OnLaunched returns at once; InitializeAsync catches and logs its own
        // failures, so none escape this call.
        _ = InitializeAsync();
    }

    private async Task InitializeAsync()
    {
        Log.Info("InitializeAsync starting");

        // Any exception before the post-tray block is logged and stops initialization, leaving the
        // tray icon visible but services partly null; later handlers check for null before using
        // them.
        try
        {
            // Show the tray icon first, before any heavy initialization
            ShowTrayIconImmediately();

            // Load config
            string settingsPath = SettingsPathResolver.GetSettingsFilePath();
            Log.Debug($"Loading config from: {settingsPath}");
            var configStore = new JsonConfigStore(settingsPath);
            // Settings must be loaded before any handler or hotkey reads configStore.Current; the
            // field is assigned only after loading succeeds.
            await configStore.LoadAsync();
            _configStore = configStore;
            Log.Info("Config loaded successfully");

            _captureService = new CaptureService();

            // Build destination service with all built-in handlers
            var handlers = new List<IDestinationHandler>
            {
                new FileDestination(configStore),
                new ClipboardDestination(),
                new PrinterDestination(),
                new EmailDestination(),
                new ExternalCommandDestination(configStore),
            };
            // Built before the settings handler is attached; CaptureAndEditAsync and
            // ShowEditorFromTray refuse to run while this field is null.
            _destinationService = new DestinationService(handlers);
            Log.Info($"DestinationService created with {handlers.Count} handlers");

            // Wire settings change to re-register hotkeys
            configStore.SettingsChanged += OnSettingsChanged;

            // Create hotkey service off main thread (creates hidden window)
            GlobalHotkeyService hotkeyService = await Task.Run(() =>
            {
                // Constructed on a thread-pool thread. Because of ConfigureAwait(false), the code
                // after this await also runs off the UI thread, which is why the tray wiring below
                // is posted to the dispatcher.
                return new GlobalHotkeyService();
            }).ConfigureAwait(false);
            _hotkeyService = hotkeyService;
            _hotkeyService.HotkeyPressed += OnHotkeyPressed;
            Log.Debug($"GlobalHotkeyService created, IsReady={_hotkeyService.IsReady}");

            // Register configured global hotkeys.
            _hotkeyRegistrar = new HotkeyRegistrar(hotkeyService);
            // Not awaited; hotkey registration finishes in the background while startup continues.
            _ = _hotkeyRegistrar.ApplyAsync(configStore.Current.CaptureHotkeys);

            // Shortcut COM IO is comparatively expensive and not needed for capture attention.
            // Initialize after the tray/hotkeys are already usable.
            _ = Task.Run(() =>
            {
                // A failure here leaves both shortcut managers null; SyncShortcut then logs a
                // warning on each settings change instead of throwing.
                try
                {
                    _startupShortcut = ShellShortcutManager.ForStartup();
                    _startMenuShortcut = ShellShortcutManager.ForStartMenu();
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Shortcut managers could not be created");
                    return;
                }
                // Applies the startup and Start Menu checkboxes as they are at startup, so the
                // shortcuts on disk match the settings.
                SyncShortcuts(configStore.Current);
            });
            // Tray menu events, the update service and update-related handlers are created on the
            // UI thread; if the queue is null or rejects the work, none of them are set up.
            _dispatcherQueue?.TryEnqueue(() =>
            {
                try
                {
                    WireTrayMenuEvents();
                    _updateService = new UpdateService();
                    _updateService.StatusChanged += OnUpdateStatusChanged;
                    // The update service may raise this from any thread, so Shutdown is posted
                    // back to the UI thread.
                    _updateService.ShutdownRequested += () =>
                        _dispatcherQueue?.TryEnqueue(Shutdown);
                    // The tray's check-for-update command either installs an available update or
                    // runs a fresh check, as decided in OnCheckForUpdateRequestedAsync.
                    _trayService!.CheckForUpdateRequested += async (_, _) =>
                        await OnCheckForUpdateRequestedAsync();
                    // Checks every 12 hours, and the next line also checks once right away instead
                    // of waiting for the first interval.
                    _updateService.StartPeriodicCheck(TimeSpan.FromHours(12));
                    _ = _updateService.CheckForUpdateAsync();
                    Log.Info("UpdateService created and periodic check started");

                    Log.Info("=== Application initialization complete ===");
                }
                catch (Exception ex)
                {
                    // Failures here are only logged; the tray icon and hotkeys registered earlier
                    // keep working.
                    Log.Error(ex, "Post-tray initialization failed");
                }
            });
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Initialization failed");
        }
    }

    private void ShowTrayIconImmediately()
    {
        Log.Debug("Creating TrayIconService (fast path)");
        // Created before config loading so the icon shows even if later initialization fails; its
        // menu commands stay unwired until WireTrayMenuEvents runs.
        _trayService = new TrayIconService();
        _trayService.Show();
        Log.Info("Tray icon shown");
    }

    private void WireTrayMenuEvents()
    {
        // Returns without wiring when no tray service exists, so menu commands then do nothing.
        if (_trayService is null)
        {
            return;
        }

        // Tray-started captures pass dismissTrayUi: true so the menu is closed before the frame is
        // taken and does not appear in the screenshot.
        _trayService.CaptureRegionRequested += (_, _) => _ = RunCaptureSafelyAsync(CaptureMode.Region, dismissTrayUi: true);
        _trayService.CaptureWindowRequested += (_, _) => _ = RunCaptureSafelyAsync(CaptureMode.Window, dismissTrayUi: true);
        _trayService.CaptureFullscreenRequested += (_, _) => _ = RunCaptureSafelyAsync(CaptureMode.Fullscreen, dismissTrayUi: true);
        _trayService.EditorRequested += (_, _) => ShowEditorFromTray(pasteClipboard: false);
        _trayService.PasteFromClipboardRequested += (_, _) => ShowEditorFromTray(pasteClipboard: true);
        _trayService.SettingsRequested += (_, _) => ShowSettings();
        _trayService.AboutRequested += (_, _) => ShowAbout();
        _trayService.ExitRequested += (_, _) => OnExitRequested();

        Log.Debug("Tray menu events wired");
    }

    /// <summary>
    /// Runs on each saved settings change. The debug-logging flag and shortcuts are applied at
    /// once, and hotkey re-registration is debounced.
    /// </summary>
    private void OnSettingsChanged(object? sender, AppSettings settings)
    {
        Log.Debug("Settings changed event received; debouncing hotkey re-registration");
        Log.IsEnabled = settings.EnableDebugLogging;

        // Sync startup shortcuts explicitly so a startup-only checkbox toggle does not have to wait for the hotkey debounce.
        SyncShortcuts(settings);

        // Cancel any pending debounce and schedule a new one
        _settingsChangedDebounce?.Cancel();
        // A fresh source for each event: if events arrive at 0 ms and 100 ms, the first delay is
        // cancelled and only the second registers hotkeys, at about 300 ms.
        _settingsChangedDebounce = new CancellationTokenSource();
        CancellationToken token = _settingsChangedDebounce.Token;
        _ = DebounceRegisterHotkeysAsync(settings, token);
    }

    private void SyncShortcuts(AppSettings settings)
    {
        SyncShortcut(_startupShortcut, "Startup", settings.LaunchOnStartup);
        SyncShortcut(_startMenuShortcut, "Start Menu", settings.AddStartMenuShortcut);
    }

    /// <summary>
    /// Reports failure by logging only, so one broken shortcut does not stop the other from being
    /// synced.
    /// </summary>
    private static void SyncShortcut(IShortcutManager? shortcut, string name, bool shouldBeEnabled)
    {
        if (shortcut is null)
        {
            // A null manager means the background creation has not finished or it failed; that
            // sync is skipped, and the next settings change tries again.
            Log.Warn($"{name} shortcut manager is not ready, skipping sync");
            return;
        }
        try
        {
            shortcut.SyncState(shouldBeEnabled);
            Log.Info($"{name} shortcut synced: shouldBeEnabled={shouldBeEnabled}, IsEnabled={shortcut.IsEnabled}");
        }
        catch (Exception ex)
        {
            Log.Error(ex, $"Failed to sync {name} shortcut");
        }
    }

    private async Task DebounceRegisterHotkeysAsync(AppSettings settings, CancellationToken token)
    {
        try
        {
            // Waits 200 ms; cancellation by a newer settings event ends the wait with
            // TaskCanceledException, caught below.
            await Task.Delay(200, token).ConfigureAwait(false);
        }
        catch (TaskCanceledException)
        {
            Log.Debug("Settings debounce cancelled (newer event arrived)");
            return;
        }

        Log.Info("Settings debounce elapsed; re-registering hotkeys");
        if (_hotkeyRegistrar is not null)
        {
            // Applies the hotkeys from the settings object passed with the event that survived the
            // debounce, not from the store's current value.
            await _hotkeyRegistrar.ApplyAsync(settings.CaptureHotkeys).ConfigureAwait(false);
        }
    }

    private void OnHotkeyPressed(object? sender, HotkeyPressedEventArgs e)
    {
        Log.Info($"Hotkey pressed: Name={e.Name}");
        // The hotkey name has to match a CaptureMode member name exactly (for example "Region" or
        // "LastRegion"); any other name is logged and ignored.
        if (!Enum.TryParse(e.Name, out CaptureMode mode))
        {
            Log.Warn($"Could not parse hotkey name '{e.Name}' to CaptureMode");
            return;
        }

        // The comparison with true treats a missing dispatcher and a rejected enqueue the same
        // way. Hotkey captures pass dismissTrayUi: false because no tray menu is open.
        if (_dispatcherQueue?.TryEnqueue(() => _ = RunCaptureSafelyAsync(mode, dismissTrayUi: false)) != true)
        {
            Log.Error($"Capture request '{mode}' was rejected because the UI dispatcher is unavailable.");
        }
    }

    /// <summary>
    /// Never throws: rejection by the busy gate, cancellation and other errors all mark
    /// workflow_failed and write the timing summary before logging.
    /// </summary>
    private async Task RunCaptureSafelyAsync(CaptureMode mode, bool dismissTrayUi)
    {
        var timing = new CaptureTiming(mode);
        timing.Mark("request_received");
        try
        {
            // Returns false without running the delegate when the coordinator does not admit the
            // request; the token passed in comes from the coordinator.
            bool started = await _captureCoordinator.TryRunAsync(
                ct => CaptureAndEditAsync(mode, timing, ct, dismissTrayUi));
            if (!started)
            {
                timing.Mark("workflow_failed");
                Log.Info(timing.Complete());
                Log.Warn($"Capture request '{mode}' ignored because another capture is active.");
            }
        }
        catch (OperationCanceledException)
        {
            timing.Mark("workflow_failed");
            Log.Info(timing.Complete());
            Log.Info($"Capture request '{mode}' was cancelled.");
        }
        catch (Exception ex)
        {
            timing.Mark("workflow_failed");
            Log.Info(timing.Complete());
            Log.Error(ex, $"Capture request '{mode}' failed.");
        }
    }

    private async Task<CaptureResult?> CaptureActiveWindowAsync(CancellationToken cancellationToken)
    {
        // Captures whatever window is in the foreground when this runs, which is the window the
        // user was in when the hotkey or menu command fired.
        IntPtr foreground = NativeMethods.GetForegroundWindow();
        Log.Debug($"CaptureActiveWindowAsync: foreground handle = 0x{foreground:X}");

        // A zero handle means no foreground window; returning null follows the same path as a
        // capture the user cancelled.
        if (foreground == IntPtr.Zero)
        {
            Log.Warn("No foreground window found");
            return null;
        }

        CaptureResult? result = await _captureService!.CaptureWindowAsync(foreground, cancellationToken);
        if (result is not null)
        {
            Log.Info($"Window capture complete: '{result.WindowTitle}' {result.Width}x{result.Height}");
        }
        else
        {
            Log.Warn("CaptureWindowAsync returned null");
        }

        return result;
    }

    private async Task CaptureAndEditAsync(CaptureMode mode, CaptureTiming timing, CancellationToken cancellationToken, bool dismissTrayUi)
    {
        timing.Mark("gate_admitted");
        Log.Info($"CaptureAndEditAsync starting: mode={mode}");

        // Services are built during initialization, so a request that arrives before it finishes,
        // or after it failed, ends here with a failed timing entry.
        if (_captureService is null || _configStore is null || _destinationService is null)
        {
            Log.Error($"CaptureAndEditAsync: services not ready (capture={_captureService != null}, config={_configStore != null}, dest={_destinationService != null})");
            timing.Mark("workflow_failed");
            Log.Info(timing.Complete());
            return;
        }

        // Stops before any UI change if the coordinator cancelled the workflow while it was being
        // admitted.
        cancellationToken.ThrowIfCancellationRequested();
        if (dismissTrayUi && _trayService is not null)
        {
            await _trayService.DismissUiBeforeCaptureAsync(cancellationToken);
            timing.Mark("tray_ui_dismissed");
        }

        CaptureResult? result;
        // Region mode marks its own frame_capture_complete inside the selection path, because the
        // user's selection comes between the frame capture and the final image.
        if (mode == CaptureMode.Region)
        {
            Log.Debug("Starting region capture with selection");
            result = await CaptureRegionWithSelectionAsync(timing, cancellationToken);
        }
        else
        {
            Log.Debug($"Starting {mode} capture");
            // Any mode without its own case, including Region if it ever reached here, falls back
            // to a full-screen capture.
            result = mode switch
            {
                CaptureMode.Fullscreen => await _captureService!.CaptureFullscreenAsync(cancellationToken),
                CaptureMode.Window => await CaptureActiveWindowAsync(cancellationToken),
                CaptureMode.LastRegion => await _captureService!.CaptureLastRegionAsync(cancellationToken),
                _ => await _captureService!.CaptureFullscreenAsync(cancellationToken),
            };
            timing.Mark("frame_capture_complete");
        }

        // A null result counts as a normal outcome (cancelled selection, no foreground window), so
        // it is logged as workflow_complete rather than as a failure.
        if (result is null)
        {
            Log.Info("Capture returned null (user cancelled or no data)");
            timing.Mark("workflow_complete");
            Log.Info(timing.Complete());
            return;
        }

        Log.Info($"Capture succeeded: {result.Width}x{result.Height}, {result.ImageData.Length} bytes, mode={result.Mode}");

        // Read once here, so the flag that chooses the copy path also decides below which branch
        // completes the timing.
        bool autoCopyCapture = ShouldAutoCopyCapture(_configStore.Current);

        // With auto-copy on, the timing summary is written in copyAsync's finally block, so it is
        // logged even if the copy fails; with auto-copy off, the block after this call writes it.
        // Either way the summary is written once.
        await CaptureClipboardCoordinator.PresentEditorThenMaybeCopyAsync(
            autoCopyCapture,
            presentEditorAsync: async () =>
            {
                await ShowCaptureInEditorAsync(result).ConfigureAwait(false);
                timing.Mark("editor_activated");
            },
            copyAsync: async () =>
            {
                try
                {
                    await CopyCaptureToClipboardSafelyAsync(result.ImageData).ConfigureAwait(false);
                }
                finally
                {
                    timing.Mark("clipboard_completed");
                    timing.Mark("workflow_complete");
                    Log.Info(timing.Complete());
                }
            });

        if (!autoCopyCapture)
        {
            timing.Mark("workflow_complete");
            Log.Info(timing.Complete());
        }
    }

    internal static bool ShouldAutoCopyCapture(AppSettings settings) =>
        CaptureClipboardCoordinator.ShouldAutoCopy(settings);

    /// <summary>
    /// Skips quietly if destinations are not built; errors in the clipboard send go to the error
    /// callback, because the clipboard may be held by another process.
    /// </summary>
    private Task CopyCaptureToClipboardSafelyAsync(byte[] imageData)
    {
        if (_destinationService is null)
        {
            Log.Warn("Clipboard copy skipped: destination service is not ready");
            return Task.CompletedTask;
        }

        return CaptureClipboardCoordinator.CopySafelyAsync(
            async () =>
            {
                Log.Debug("Copying capture to clipboard");
                // The file name is passed along with the bytes as the handler's name for the
                // content; the data is already PNG-encoded.
                await _destinationService.SendToAsync(DestinationType.Clipboard, imageData, "capture.png");
                Log.Debug("Clipboard copy succeeded");
            },
            ex => Log.Error(ex, "Clipboard copy failed (may be locked)"));
    }

    /// <summary>
    /// The returned task reflects the UI-side result: it completes when the tab is shown, faults if
    /// presenting throws or the enqueue is rejected, and succeeds without showing anything if there
    /// is no dispatcher.
    /// </summary>
    private Task ShowCaptureInEditorAsync(CaptureResult result)
    {
        // Complete once the editor has actually been presented on the UI thread (RunContinuationsAsynchronously keeps
        // the continuation off the dispatcher's own stack).
        var presented = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

        // The tab title is the capture mode name, so tabs read "Region", "Window", "Fullscreen"
        // and so on.
        string tabTitle = result.Mode.ToString();
        Log.Debug("Dispatching EditorWindow tab to UI thread");
        if (_dispatcherQueue is null)
        {
            Log.Warn("ShowCaptureInEditorAsync: dispatcher unavailable — editor not shown");
            presented.TrySetResult();
            return presented.Task;
        }

        if (!_dispatcherQueue.TryEnqueue(() =>
        {
            try
            {
                Log.Debug("Creating EditorSession");
                var session = new EditorSession(result.ImageData);
                // Seed the brush thickness from the persisted editor default.
                double saved = Math.Clamp(_configStore!.Current.EditorStrokeThickness, 1d, 20d);
                session.CurrentStrokeThickness = saved;
                Log.Debug($"EditorSession created: stroke thickness={saved}");

                EditorWindow editorWindow = GetOrCreateEditorWindow();
                editorWindow.AddTab(session, tabTitle);
                editorWindow.Activate();
                Log.Info($"Tab '{tabTitle}' added to EditorWindow");
                presented.TrySetResult();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "ShowCaptureInEditorAsync failed");
                presented.TrySetException(ex);
            }
        }))
        {
            Log.Warn("ShowCaptureInEditorAsync: TryEnqueue failed");
            // Faults the task so the caller's await sees the failure instead of waiting forever
            // for a callback that will never run.
            presented.TrySetException(new InvalidOperationException("Failed to enqueue editor presentation on the UI dispatcher."));
        }

        return presented.Task;
    }

    /// <summary>
    /// Has to run on the UI thread, since it creates a window; both callers reach it through the
    /// dispatcher.
    /// </summary>
    private EditorWindow GetOrCreateEditorWindow()
    {
        // A window that has closed is not reused, even if its Closed handler has not yet cleared
        // the field.
        if (_editorWindow is not null && !_editorWindow.IsClosed)
        {
            return _editorWindow;
        }

        Log.Debug("Creating new EditorWindow");
        var window = new EditorWindow(_configStore!, _destinationService!);
        _editorWindow = window;
        // Counted as open, so an update install is held back while the editor is open.
        TrackWindow(window);
        window.Closed += (_, _) => _editorWindow = null;
        window.AboutRequested += (_, _) => ShowAbout();
        // Sets the update status text right away instead of waiting for the next status change.
        RefreshEditorUpdateStatus();
        return window;
    }

    private void ShowEditorFromTray(bool pasteClipboard)
    {
        // Does nothing until config and destinations exist, because the editor window needs both.
        if (_configStore is null || _destinationService is null)
        {
            Log.Warn("ShowEditorFromTray: services not ready");
            return;
        }

        _dispatcherQueue?.TryEnqueue(() =>
        {
            try
            {
                EditorWindow window = GetOrCreateEditorWindow();
                if (pasteClipboard)
                {
                    // Opens the clipboard contents as their own tab, next to any existing capture
                    // tabs.
                    window.PasteClipboardAsNewTab();
                }

                window.Activate();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "ShowEditorFromTray failed");
            }
        });
    }

    private async Task<CaptureResult?> CaptureRegionWithSelectionAsync(CaptureTiming timing, CancellationToken cancellationToken)
    {
        Log.Debug("CaptureRegionWithSelectionAsync: capturing virtual-screen frame");
        // The whole virtual desktop is captured before the overlay appears, so the user selects on
        // a frozen image and the overlay itself is never captured.
        ScreenFrame frame = await _captureService!.CaptureVirtualScreenFrameAsync(cancellationToken);
        timing.Mark("frame_capture_complete");
        Log.Debug($"Virtual-screen frame for region: {frame.Width}x{frame.Height}, stride={frame.Stride}");

        ScreenRect? selectedRegion = await ShowRegionSelectionOnUiThreadAsync(frame, timing, cancellationToken);
        // Both a cancelled selection (null) and a zero-sized one end the workflow with a null
        // result.
        if (selectedRegion is null || selectedRegion.Value.IsEmpty)
        {
            timing.Mark("selection_cancelled");
            Log.Info("Region selection cancelled or empty");
            return null;
        }

        ScreenRect region = selectedRegion.Value;

        timing.Mark("selection_complete");
        Log.Debug($"Region selected: ({region.X},{region.Y}) {region.Width}x{region.Height}");

        // Crop encoding completes before the editor is activated.
        byte[] croppedPng = await Task.Run(() => PngFrameEncoder.EncodeCrop(frame, selectedRegion.Value), cancellationToken);
        timing.Mark("final_crop_encoded");

        // Remember absolute coordinates relative to virtual desktop (for last-region-capture hotkey):
        // selection coordinates are offset by the virtual screen origin.
        ScreenRect virtualBounds = WindowEnumerator.GetVirtualScreenBounds();
        _captureService.RememberLastRegion(new ScreenRect
        {
            X = selectedRegion.Value.X + virtualBounds.X,
            Y = selectedRegion.Value.Y + virtualBounds.Y,
            Width = selectedRegion.Value.Width,
            Height = selectedRegion.Value.Height,
        });

        // The PNG is decoded again only to read its pixel size for the result and the log; the
        // encoded bytes are returned unchanged.
        using var ms = new MemoryStream(croppedPng);
        using System.Drawing.Image img = System.Drawing.Image.FromStream(ms);
        Log.Info($"Region capture complete: {img.Width}x{img.Height}");

        return new CaptureResult
        {
            ImageData = croppedPng,
            Width = img.Width,
            Height = img.Height,
            Mode = CaptureMode.Region,
            CaptureRegion = selectedRegion,
        };
    }

    /// <summary>
    /// Bridges from the capture workflow to the UI thread: the task finishes with the selection,
    /// null, a cancellation or an exception, as decided by ShowRegionSelectionCoreAsync or by a
    /// rejected enqueue.
    /// </summary>
    private Task<ScreenRect?> ShowRegionSelectionOnUiThreadAsync(ScreenFrame frame, CaptureTiming timing, CancellationToken cancellationToken)
    {
        // Continuations run asynchronously so that completing the task from the UI thread does not
        // run the rest of the capture workflow inline on the dispatcher.
        var tcs = new TaskCompletionSource<ScreenRect?>(TaskCreationOptions.RunContinuationsAsynchronously);
        Log.Debug("Dispatching RegionSelectionWindow to UI thread");

        if (_dispatcherQueue?.TryEnqueue(() =>
        {
            _ = ShowRegionSelectionCoreAsync(frame, timing, tcs, cancellationToken);
        }) != true)
        {
            tcs.TrySetException(new InvalidOperationException("The UI dispatcher rejected region selection."));
        }

        return tcs.Task;
    }

    /// <summary>
    /// Runs on the UI thread and always finishes tcs, either here or through the cancellation link;
    /// the window is closed on cancellation or error.
    /// </summary>
    private async Task ShowRegionSelectionCoreAsync(
        ScreenFrame frame,
        CaptureTiming timing,
        TaskCompletionSource<ScreenRect?> tcs,
        CancellationToken cancellationToken)
    {
        RegionSelectionWindow? selectionWindow = null;
        CancellationTokenRegistration cancellationRegistration = default;
        try
        {
            if (cancellationToken.IsCancellationRequested)
            {
                tcs.TrySetCanceled(cancellationToken);
                return;
            }

            Log.Debug("Creating RegionSelectionWindow");
            selectionWindow = new RegionSelectionWindow(frame);
            // Ties the workflow token to the window: on cancellation the callback closes the
            // window and then runs afterClosed. The registration is disposed in finally so it
            // cannot fire after this method ends.
            cancellationRegistration = RegionSelectionCancellation.Link(cancellationToken, tcs, afterClosed =>
            {
                // Closing must happen on the UI thread that owns RegionSelectionWindow.
                void CloseThenAfterClosed()
                {
                    try
                    {
                        selectionWindow.CancelSelection();
                    }
                    catch
                    {
                        // Best-effort close.
                    }
                    finally
                    {
                        afterClosed();
                    }
                }

                // Called directly when already on the UI thread or when there is no queue;
                // otherwise the close is posted, since the cancellation callback may run on any
                // thread.
                if (_dispatcherQueue is null || _dispatcherQueue.HasThreadAccess)
                {
                    CloseThenAfterClosed();
                    return;
                }

                if (!_dispatcherQueue.TryEnqueue(CloseThenAfterClosed))
                {
                    Log.Warn("Region selection cancel could not enqueue window close.");
                    // afterClosed still runs when the close could not be posted, so the
                    // cancellation path is not left unfinished.
                    afterClosed();
                }
            });
            // Link may have completed tcs already, for example when the token was cancelled in the
            // meantime; the method then stops before preparing the window.
            if (tcs.Task.IsCompleted)
            {
                return;
            }

            Log.Debug("Preparing RegionSelectionWindow background");
            // Prepares the frozen-frame background before the overlay is shown; cancellation here
            // goes to the OperationCanceledException handler.
            await selectionWindow.PrepareAsync(cancellationToken);
            timing.Mark("overlay_image_ready");
            if (tcs.Task.IsCompleted)
            {
                return;
            }

            // A selection that is already finished at this point is returned without activating
            // the overlay at all.
            Task<ScreenRect?> selectionTask = selectionWindow.GetSelectionAsync();
            if (selectionTask.IsCompleted)
            {
                tcs.TrySetResult(await selectionTask);
                return;
            }

            Log.Debug("Activating RegionSelectionWindow");
            selectionWindow.Activate();
            timing.Mark("overlay_activated");

            ScreenRect? result = await selectionWindow.GetSelectionAsync();
            Log.Debug($"RegionSelectionWindow result: {(result != null ? $"{result.Value.Width}x{result.Value.Height}" : "cancelled")}");
            tcs.TrySetResult(result);
        }
        catch (OperationCanceledException)
        {
            // Best-effort close; errors while closing are ignored so the task is still completed
            // as cancelled.
            try { selectionWindow?.CancelSelection(); } catch { }
            tcs.TrySetCanceled(cancellationToken);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Region selection failed");
            try { selectionWindow?.CancelSelection(); } catch { }
            tcs.TrySetException(ex);
        }
        finally
        {
            cancellationRegistration.Dispose();
        }
    }

    /// <summary>
    /// Raised by the update service, possibly off the UI thread, so the tray and editor changes are
    /// posted to the dispatcher.
    /// </summary>
    private void OnUpdateStatusChanged()
    {
        _dispatcherQueue?.TryEnqueue(() =>
        {
            if (_updateService is null)
            {
                return;
            }

            if (_trayService is not null)
            {
                // Downloading is checked before available, so while a download is in progress the
                // menu shows "Downloading update…" even when an update is also available.
                if (_updateService.IsDownloading)
                {
                    _trayService.SetUpdateMenuText("Downloading update…");
                }
                else if (_updateService.IsUpdateAvailable)
                {
                    _trayService.SetUpdateMenuText("Update Available — Install Now");
                }
                else
                {
                    _trayService.SetUpdateMenuText("Check for Update");
                }
            }

            RefreshEditorUpdateStatus();
        });
    }

    private void RefreshEditorUpdateStatus()
    {
        if (_editorWindow is null || _editorWindow.IsClosed || _updateService is null)
        {
            return;
        }

        // The editor text is built from the same flags as the tray menu, plus the installed and
        // available versions and whether the last check succeeded.
        _editorWindow.SetUpdateStatusText(UpdateStatusFormatter.Format(
            _updateService.InstalledVersion,
            _updateService.IsDownloading,
            _updateService.IsUpdateAvailable,
            _updateService.AvailableVersion,
            _updateService.LastCheckSucceeded));
    }

    private void OnExitRequested()
    {
        // Exiting while an update is available and not yet applied starts the install instead of a
        // plain exit.
        if (_updateService is { IsUpdateAvailable: true, IsUpdateApplied: false })
        {
            _updateService.ApplyUpdate(true);
            // When applying succeeds, Shutdown is not called here. Otherwise, and also when there
            // is no update or no update service, the app shuts down normally.
            if (_updateService.IsUpdateApplied)
            {
                return;
            }
        }

        Shutdown();
    }

    private async Task OnCheckForUpdateRequestedAsync()
    {
        if (_updateService is null)
        {
            return;
        }

        // Once an update is known, the same tray command installs it instead of checking again.
        if (_updateService.IsUpdateAvailable)
        {
            TryApplyUpdate();
            return;
        }

        await _updateService.CheckForUpdateAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Applies the update only when no tracked window is open; otherwise it sets the pending flag
    /// for TrackWindow's close handler.
    /// </summary>
    private void TryApplyUpdate()
    {
        if (_openWindowCount > 0)
        {
            _pendingUpdateApply = true;
            Log.Info("Update deferred -- waiting for open windows to close.");
            return;
        }

        _updateService?.ApplyUpdate(true);
    }

    /// <summary>
    /// Only editor and settings windows are tracked; the About window is not counted and does not
    /// delay updates.
    /// </summary>
    private void TrackWindow(Microsoft.UI.Xaml.Window window)
    {
        _openWindowCount++;
        window.Closed += (_, _) =>
        {
            // With the editor and settings windows open the count is 2; closing one leaves 1, and
            // closing the other reaches 0 and applies any deferred update.
            _openWindowCount--;
            if (_openWindowCount <= 0 && _pendingUpdateApply)
            {
                _pendingUpdateApply = false;
                Log.Info("Last window closed -- applying deferred update.");
                _updateService?.ApplyUpdate(true);
            }
        };
    }

    private void ShowAbout()
    {
        Log.Debug("ShowAbout requested");
        _dispatcherQueue?.TryEnqueue(() =>
        {
            try
            {
                // A new About window is created on each request; it gets the update service, which
                // may still be null early in startup.
                var aboutWindow = new AboutWindow(_updateService);
                aboutWindow.Activate();
                Log.Debug("AboutWindow activated");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to open About window");
            }
        });
    }

    private void ShowSettings()
    {
        Log.Info("ShowSettings requested");
        // Settings needs the config store and the hotkey registrar, so it cannot open before
        // hotkey setup has finished.
        if (_configStore is null || _hotkeyRegistrar is null)
        {
            Log.Warn("ShowSettings: services not ready, cannot show settings");
            return;
        }

        _dispatcherQueue?.TryEnqueue(() =>
        {
            Log.Debug("Creating and activating SettingsWindow");
            // A new settings window is created on each request and counted while open.
            var settingsWindow = new SettingsWindow(_configStore, _hotkeyRegistrar);
            TrackWindow(settingsWindow);
            settingsWindow.Activate();
            Log.Debug("SettingsWindow activated");
        });
    }

    /// <summary>
    /// Stops background update checks and releases services before Exit. Because shutdown mode is
    /// OnExplicitShutdown, this Exit call is what ends the process.
    /// </summary>
    private void Shutdown()
    {
        Log.Info("Shutdown requested");

        Log.Debug("Stopping update service");
        _updateService?.StopPeriodicCheck();

        Log.Debug("Disposing capture workflow coordinator");
        // Disposed before the hotkey and tray services, so no new capture is admitted while their
        // event sources are being released.
        _captureCoordinator.Dispose();

        Log.Debug("Disposing hotkey service");
        _hotkeyService?.Dispose();

        Log.Debug("Disposing tray service");
        _trayService?.Dispose();

        Log.Debug("Disposing config store");
        (_configStore as IDisposable)?.Dispose();

        Log.Info("Calling Application.Exit()");
        Exit();
    }

    private void OnUnhandledException(object sender, Microsoft.UI.Xaml.UnhandledExceptionEventArgs e)
    {
        Log.Fatal(e.Exception, "Unhandled WinUI exception (Handled=" + e.Handled + ")");

        // Handled is set only when IsRecoverableUnhandledException accepts the exception; the
        // fatal log entry is written in either case.
        if (IsRecoverableUnhandledException(e.Exception))
        {
            e.Handled = true;
        }
    }

    private static bool IsRecoverableUnhandledException(Exception exception)
    {
        // Throws on a null exception; for any other exception it returns false, so the handler
        // above leaves Handled unchanged.
        ArgumentNullException.ThrowIfNull(exception);
        return false;
    }
}
