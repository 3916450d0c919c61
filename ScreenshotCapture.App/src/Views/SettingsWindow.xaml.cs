/*
 * Lets the user edit the app's settings and capture shortcuts, and writes them to the config store
 * only when Save succeeds. The constructor copies the registrar's current failure codes, fills the
 * controls from the store's current settings and wires the four shortcut rows. Every binding
 * change re-runs validation and enables Save only while no problem remains. While a row records a
 * key, the registrar is suspended once; it is resumed when recording ends, during Save, or when
 * the window closes. Save writes the store, applies the shortcuts, and keeps the window open if
 * any shortcut failed to register.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ScreenshotCapture.App.Logging;
using ScreenshotCapture.App.Services;
using ScreenshotCapture.Core.Enums;
using ScreenshotCapture.Core.Interfaces;
using ScreenshotCapture.Core.Models;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace ScreenshotCapture.App.Views;

/// <summary>
/// Settings panel.
/// Changes are applied only when Save is clicked; Cancel discards pending edits.
/// </summary>
public sealed partial class SettingsWindow : Window
{
    private readonly IConfigStore _configStore;
    private readonly HotkeyRegistrar _hotkeyRegistrar;
    private readonly HotkeySettingRow[] _hotkeyRows;
    /// <summary>
    /// Registration failure codes keyed by mode, shown as "Not active" messages. An entry is
    /// dropped when its row's binding changes, and the whole map is replaced after a Save that
    /// reports failures.
    /// </summary>
    private Dictionary<CaptureMode, int> _hotkeyFailures;

    /// <summary>
    /// True while the user is recording a shortcut.
    /// The previous shortcuts must not be active during that window, otherwise pressing one of them both records into the box and fires the capture.
    /// </summary>
    private bool _hotkeysSuspended;

    public SettingsWindow(IConfigStore configStore, HotkeyRegistrar hotkeyRegistrar)
    {
        ArgumentNullException.ThrowIfNull(configStore);
        ArgumentNullException.ThrowIfNull(hotkeyRegistrar);

        _configStore = configStore;
        _hotkeyRegistrar = hotkeyRegistrar;
        // A new dictionary, so removing entries here leaves the registrar's own map untouched.
        _hotkeyFailures = new Dictionary<CaptureMode, int>(hotkeyRegistrar.Failures);
        InitializeComponent();
        // The rows exist only after InitializeComponent. Their order must match the captures array
        // in LoadSettings, which pairs rows with modes by index.
        _hotkeyRows =
        [
            RegionHotkeyRow,
            WindowHotkeyRow,
            FullscreenHotkeyRow,
            LastRegionHotkeyRow
        ];

        Title = "ScreenshotCapture Settings";
        AppIcon.ApplyToWindow(this);
        Closed += OnClosed;
        LoadSettings();
    }

    private void LoadSettings()
    {
        var settings = _configStore.Current;

        LaunchOnStartupToggle.IsOn = settings.LaunchOnStartup;
        StartMenuShortcutToggle.IsOn = settings.AddStartMenuShortcut;
        MinimizeToTrayToggle.IsOn = settings.MinimizeToTrayOnClose;
        AutoCopyToggle.IsOn = settings.AutoCopyToClipboardOnEdit;
        FileNamePatternBox.Text = settings.FileNamePattern;
        JpegQualitySlider.Value = settings.JpegQuality;
        DebugLoggingToggle.IsOn = settings.EnableDebugLogging;

        // If no item's Tag equals the stored format, the combo keeps whatever selection it already
        // had.
        foreach (var item in FileFormatCombo.Items)
        {
            if (item is ComboBoxItem comboItem &&
                comboItem.Tag?.ToString() == settings.DefaultFileFormat)
            {
                FileFormatCombo.SelectedItem = comboItem;
                break;
            }
        }

        var defaults = AppSettings.DefaultCaptureHotkeys();
        (CaptureMode Mode, string Caption)[] captures =
        [
            (CaptureMode.Region, "Region"),
            (CaptureMode.Window, "Window"),
            (CaptureMode.Fullscreen, "Full screen"),
            (CaptureMode.LastRegion, "Last region")
        ];
        // Row i receives captures[i]; for example, index 2 pairs FullscreenHotkeyRow with
        // Fullscreen. A mode that is missing from the saved settings starts as Unassigned rather
        // than as its default.
        for (var index = 0; index < captures.Length; index++)
        {
            var row = _hotkeyRows[index];
            var (mode, caption) = captures[index];
            row.Initialize(mode, caption, defaults[mode], settings.CaptureHotkeys.GetValueOrDefault(mode, HotkeyBinding.Unassigned));
            row.BindingChanged += OnHotkeyBindingChanged;
            row.RecordingStarted += OnHotkeyRecordingStarted;
            row.RecordingEnded += OnHotkeyRecordingEnded;
        }

        RefreshHotkeyMessages();
    }

    /// <summary>
    /// ToDictionary throws on a duplicate key, so each row must hold a distinct mode, as
    /// LoadSettings assigns.
    /// </summary>
    private Dictionary<CaptureMode, HotkeyBinding> CollectHotkeys() =>
        _hotkeyRows.ToDictionary(row => row.Mode, row => row.Binding);

    private void RefreshHotkeyMessages()
    {
        var problems = HotkeyValidator.Validate(CollectHotkeys());
        foreach (var row in _hotkeyRows)
        {
            // Registration failures and validation problems are tracked separately, and each row
            // receives both, so either one can be shown without the other.
            var failure = _hotkeyFailures.TryGetValue(row.Mode, out var code)
                ? $"Not active: {HotkeyRegistrar.DescribeFailure(code)}"
                : null;
            row.ShowMessage(problems.GetValueOrDefault(row.Mode), failure);
        }

        // Save stays disabled while any row has a validation problem.
        SaveButton.IsEnabled = problems.Count == 0;
    }

    private void OnHotkeyBindingChanged(object? sender, EventArgs e)
    {
        // A fresh value still might not register, but a previously stale failure should never linger onto it.
        _hotkeyFailures.Remove(((HotkeySettingRow)sender!).Mode);
        RefreshHotkeyMessages();
    }

    private void OnHotkeyRecordingStarted(object? sender, EventArgs e)
    {
        // If a second row starts recording before the first ends, this guard keeps the registrar
        // from being suspended twice. The suspend call is not awaited.
        if (_hotkeysSuspended)
        {
            return;
        }

        _hotkeysSuspended = true;
        _ = _hotkeyRegistrar.SuspendAsync();
    }

    private void OnHotkeyRecordingEnded(object? sender, EventArgs e) => _ = ResumeHotkeysAsync();

    private async Task ResumeHotkeysAsync()
    {
        // Resumes only if this window suspended the registrar, so the repeated calls from
        // recording end, Save and Closed do nothing after the first.
        if (!_hotkeysSuspended)
        {
            return;
        }

        _hotkeysSuspended = false;
        await _hotkeyRegistrar.ResumeAsync();
    }

    private void OnResetHotkeysClicked(object sender, RoutedEventArgs e)
    {
        var defaults = AppSettings.DefaultCaptureHotkeys();
        foreach (var row in _hotkeyRows)
        {
            // Every row returns to its mode's default. Nothing is persisted until Save.
            row.SetBinding(defaults[row.Mode], true);
        }
    }

    private async void OnSaveClicked(object sender, RoutedEventArgs e)
    {
        var hotkeys = CollectHotkeys();
        // Validation runs again on the collected bindings, and Save does nothing while any problem
        // remains.
        if (HotkeyValidator.Validate(hotkeys).Count > 0)
        {
            return;
        }

        // The edits are written into the store's Current instance itself, before SaveAsync is
        // called.
        var current = _configStore.Current;
        current.LaunchOnStartup = LaunchOnStartupToggle.IsOn;
        current.AddStartMenuShortcut = StartMenuShortcutToggle.IsOn;
        current.MinimizeToTrayOnClose = MinimizeToTrayToggle.IsOn;
        current.AutoCopyToClipboardOnEdit = AutoCopyToggle.IsOn;
        current.FileNamePattern = FileNamePatternBox.Text;
        current.JpegQuality = (int)JpegQualitySlider.Value;
        current.EnableDebugLogging = DebugLoggingToggle.IsOn;
        current.CaptureHotkeys = hotkeys;

        if (FileFormatCombo.SelectedItem is ComboBoxItem selectedFormat)
        {
            // A selected item with no Tag saves "jpg". With no selection, the stored format is
            // left unchanged.
            current.DefaultFileFormat = selectedFormat.Tag?.ToString() ?? "jpg";
        }

        IReadOnlyDictionary<CaptureMode, int> failures;
        try
        {
            await _configStore.SaveAsync(current);
            // The suspension held by this window is lifted before ApplyAsync registers the new
            // shortcuts.
            await ResumeHotkeysAsync();
            failures = await _hotkeyRegistrar.ApplyAsync(hotkeys);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Settings: failed to save configuration.");
            // The window stays open and shows the error, so Save can be tried again.
            HotkeyInfoBar.Title = "Settings could not be saved";
            HotkeyInfoBar.Message = ex.Message;
            HotkeyInfoBar.IsOpen = true;
            return;
        }

        if (failures.Count > 0)
        {
            // The message lists each failed binding's text joined by commas; for example, two
            // failures give "A, B. Choose a different shortcut…". The window stays open so the
            // user can change them.
            _hotkeyFailures = new Dictionary<CaptureMode, int>(failures);
            RefreshHotkeyMessages();
            HotkeyInfoBar.Title = "Some shortcuts could not be registered";
            HotkeyInfoBar.Message = $"{string.Join(", ", failures.Keys.Select(mode => hotkeys[mode].ToString()))}. Choose a different shortcut or close the app that uses it.";
            HotkeyInfoBar.IsOpen = true;
            return;
        }

        // The window closes only when saving and every registration succeeded.
        Close();
    }

    private void OnCancelClicked(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void OnClosed(object sender, WindowEventArgs args)
    {
        // Closing during a recording would otherwise leave the shortcuts suspended.
        _ = ResumeHotkeysAsync();
    }
}
