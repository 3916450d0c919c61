/*
 * A WinUI row control that records a keyboard shortcut for one capture mode: the user focuses a
 * text box and presses keys. Initialize fills in the mode, label, default binding and current
 * binding without raising BindingChanged. Later changes from recording, Clear or Reset go through
 * SetBinding, which does raise it. Gaining and losing focus raise RecordingStarted and
 * RecordingEnded. While focused, the box shows a prompt; otherwise it shows the stored binding.
 * Modifier state is read from the thread's keyboard source rather than from the key event.
 */
using ScreenshotCapture.Core.Enums;
using ScreenshotCapture.Core.Models;

using Microsoft.UI.Input;

using Microsoft.UI.Xaml.Controls;

using Microsoft.UI.Xaml.Input;

using Windows.System;

using Windows.UI.Core;

namespace ScreenshotCapture.App.Views;

using Microsoft.UI.Xaml;

public sealed partial class HotkeySettingRow : UserControl
{
    /// <summary>
    /// Stored binding; the box falls back to this text whenever recording is cancelled or focus
    /// leaves.
    /// </summary>
    private HotkeyBinding _binding = HotkeyBinding.Unassigned;

    /// <summary>
    /// Target of Reset, assigned only by Initialize.
    /// </summary>
    private HotkeyBinding _defaultBinding = HotkeyBinding.Unassigned;

    public HotkeySettingRow()
    {
        this.InitializeComponent();
    }

    public event EventHandler? BindingChanged;

    public event EventHandler? RecordingStarted;

    public event EventHandler? RecordingEnded;

    public ScreenshotCapture.Core.Enums.CaptureMode Mode { get; private set; }

    public HotkeyBinding Binding => this._binding;

    public void Initialize(ScreenshotCapture.Core.Enums.CaptureMode mode, string label, HotkeyBinding defaultBinding, HotkeyBinding binding)
    {
        this.Mode = mode;
        this.LabelText.Text = label;
        this._defaultBinding = defaultBinding;
        // Passing false keeps the initial population from looking like a user edit to listeners.
        this.SetBinding(binding, raiseChanged: false);
    }

    public void SetBinding(HotkeyBinding binding, bool raiseChanged = true)
    {
        this._binding = binding;
        this.RecorderBox.Text = binding.ToString();

        if (raiseChanged)
        {
            this.BindingChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public void ShowMessage(string? error, string? warning)
    {
        // An error wins over a warning when both are given, and both null hides the text.
        var message = error ?? warning;
        this.MessageText.Text = message ?? string.Empty;
        this.MessageText.Visibility = message == null ? Visibility.Collapsed : Visibility.Visible;

        if (message != null)
        {
            // Theme brush looked up in application resources: critical colour for errors, caution
            // colour for warnings.
            var resourceKey = error != null ? "SystemFillColorCriticalBrush" : "SystemFillColorCautionBrush";
            this.MessageText.Foreground = (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources[resourceKey];
        }
    }

    private void OnRecorderGotFocus(object sender, RoutedEventArgs e)
    {
        this.RecorderBox.Text = "Press a shortcut…";
        this.RecordingStarted?.Invoke(this, EventArgs.Empty);
    }

    private void OnRecorderLostFocus(object sender, RoutedEventArgs e)
    {
        this.RecorderBox.Text = this._binding.ToString();
        this.RecordingEnded?.Invoke(this, EventArgs.Empty);
    }

    private void OnRecorderPreviewKeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Modifiers are sampled at key-down, so pressing S while holding Ctrl and Shift yields
        // Control|Shift with S.
        var modifiers = CurrentModifiers();

        // Only a bare Tab passes through; Shift+Tab has a modifier and is recorded as a shortcut.
        if (e.Key == VirtualKey.Tab && modifiers == HotkeyModifiers.None)
        {
            // Pass Tab onward for keyboard navigation.
            return;
        }

        // Every key from here on is swallowed so it cannot type into the box.
        e.Handled = true;

        // A bare Escape restores the stored text without changing the binding or raising events.
        if (e.Key == VirtualKey.Escape && modifiers == HotkeyModifiers.None)
        {
            this.RecorderBox.Text = this._binding.ToString();
            return;
        }

        // A lone modifier only updates the preview with a trailing "+…" and waits for a
        // non-modifier key.
        if (IsModifier(e.Key))
        {
            this.RecorderBox.Text = HotkeyBinding.FormatModifiers(modifiers) + "+…";
            return;
        }

        if (e.Key == VirtualKey.Snapshot)
        {
            // PrintScreen is recorded on key release.
            return;
        }

        this.Record(modifiers, e.Key);
    }

    private void OnRecorderPreviewKeyUp(object sender, KeyRoutedEventArgs e)
    {
        // Only PrintScreen is handled on release; other keys were already dealt with on key-down.
        if (e.Key != VirtualKey.Snapshot)
        {
            return;
        }

        e.Handled = true;
        this.Record(CurrentModifiers(), e.Key);
    }

    private void Record(HotkeyModifiers modifiers, VirtualKey key)
    {
        // The VirtualKey is stored as its integer value, and SetBinding raises BindingChanged.
        this.SetBinding(new HotkeyBinding(modifiers, (int)key));
    }

    private void OnClearClicked(object sender, RoutedEventArgs e)
    {
        this.SetBinding(HotkeyBinding.Unassigned);
    }

    private void OnResetClicked(object sender, RoutedEventArgs e)
    {
        this.SetBinding(this._defaultBinding);
    }

    private static HotkeyModifiers CurrentModifiers()
    {
        var modifiers = HotkeyModifiers.None;

        if (IsDown(VirtualKey.Control))
        {
            modifiers |= HotkeyModifiers.Control;
        }

        if (IsDown(VirtualKey.Menu))
        {
            modifiers |= HotkeyModifiers.Alt;
        }

        if (IsDown(VirtualKey.Shift))
        {
            modifiers |= HotkeyModifiers.Shift;
        }

        // Either Windows key counts, because VirtualKey has no combined Windows value.
        if (IsDown(VirtualKey.LeftWindows) || IsDown(VirtualKey.RightWindows))
        {
            modifiers |= HotkeyModifiers.Win;
        }

        return modifiers;
    }

    private static bool IsDown(VirtualKey key)
    {
        // HasFlag is used because the state can combine Down with Locked for toggle keys.
        return InputKeyboardSource.GetKeyStateForCurrentThread(key).HasFlag(CoreVirtualKeyStates.Down);
    }

    private static bool IsModifier(VirtualKey key)
    {
        return key is VirtualKey.Shift or VirtualKey.Control or VirtualKey.Menu
            or VirtualKey.LeftShift or VirtualKey.RightShift
            or VirtualKey.LeftControl or VirtualKey.RightControl
            or VirtualKey.LeftMenu or VirtualKey.RightMenu
            or VirtualKey.LeftWindows or VirtualKey.RightWindows;
    }
}
