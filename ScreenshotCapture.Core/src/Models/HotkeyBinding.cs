/*
 * Represents a capture shortcut as a set of modifiers plus a key code, with 0 meaning unassigned.
 * ToString builds the display label by joining the modifier names in a fixed order with the key
 * name from VirtualKeyNames.
 */
using System.Text.Json.Serialization;
using ScreenshotCapture.Core.Enums;

namespace ScreenshotCapture.Core.Models;

/// <summary>
/// A capture shortcut. An unassigned binding has <see cref="VirtualKeyCode"/> 0 &mdash;
/// <c>RegisterHotKey</c> rejects that, so it is safe to filter.
/// </summary>
public sealed record HotkeyBinding(HotkeyModifiers Modifiers, int VirtualKeyCode)
{
    public static HotkeyBinding Unassigned { get; } = new(HotkeyModifiers.None, 0);

    /// <summary>
    /// JsonIgnore keeps this computed flag out of serialized settings, since it follows from the
    /// key code alone.
    /// </summary>
    [JsonIgnore]
    public bool IsAssigned => VirtualKeyCode != 0;

    /// <summary>"Print Screen", "Ctrl+Alt+F9", or "None".</summary>
    public override string ToString()
    {
        if (!IsAssigned)
        {
            return "None";
        }

        var key = VirtualKeyNames.ToDisplay(VirtualKeyCode);
        return Modifiers == HotkeyModifiers.None
            ? key
            : $"{FormatModifiers(Modifiers)}+{key}";
    }

    /// <summary>
    /// Emits modifiers in Ctrl, Alt, Shift, Win order however the flags were combined, so
    /// Alt|Control becomes "Ctrl+Alt". No flags yields an empty string.
    /// </summary>
    public static string FormatModifiers(HotkeyModifiers modifiers)
    {
        var parts = new List<string>();
        if (modifiers.HasFlag(HotkeyModifiers.Control))
        {
            parts.Add("Ctrl");
        }

        if (modifiers.HasFlag(HotkeyModifiers.Alt))
        {
            parts.Add("Alt");
        }

        if (modifiers.HasFlag(HotkeyModifiers.Shift))
        {
            parts.Add("Shift");
        }

        if (modifiers.HasFlag(HotkeyModifiers.Win))
        {
            parts.Add("Win");
        }

        return string.Join("+", parts);
    }
}
