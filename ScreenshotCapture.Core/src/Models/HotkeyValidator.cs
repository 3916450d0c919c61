using System.Collections.Generic;
using System.Linq;
using ScreenshotCapture.Core.Enums;
using ScreenshotCapture.Core.Models;

namespace ScreenshotCapture.Core.Models;

/// <summary>
/// Checks a proposed set of capture bindings before anything is registered.
/// A hotkey can only belong to one mode &mdash; <c>RegisterHotKey</c> enforces
/// that machine-wide and would otherwise fail in a confusing way.
/// </summary>
public static class HotkeyValidator
{
    /// <summary>
    /// Returns one message per problem, keyed by the capture mode it belongs to.
    /// An empty result means the bindings are safe to register.
    /// </summary>
    public static IReadOnlyDictionary<CaptureMode, string> Validate(
        IReadOnlyDictionary<CaptureMode, HotkeyBinding> hotkeys)
    {
        ArgumentNullException.ThrowIfNull(hotkeys);

        var problems = new Dictionary<CaptureMode, string>();

        foreach (var (mode, binding) in hotkeys)
        {
            if (!binding.IsAssigned)
            {
                continue;
            }

            // A lone modifier is reported before the no-modifier rule so it gets the clearer
            // message.
            if (IsModifierKey(binding.VirtualKeyCode))
            {
                problems[mode] = "Add a key to go with the modifier.";
                continue;
            }

            if (binding.Modifiers == HotkeyModifiers.None && !CanBeUsedAlone(binding.VirtualKeyCode))
            {
                problems[mode] = $"{binding} needs Ctrl, Alt, Shift or Win.";
            }
        }

        // Bindings are compared as records, by value: the same modifiers and key code match even
        // if they are separate instances.
        var assigned = hotkeys.Where(kvp => kvp.Value.IsAssigned);
        // Several modes may share one unassigned binding, so those are filtered out before
        // grouping.
        foreach (var duplicates in assigned.GroupBy(kvp => kvp.Value, kvp => kvp.Key))
        {
            if (duplicates.Count() < 2)
            {
                continue;
            }

            foreach (var mode in duplicates)
            {
                // TryAdd keeps any earlier message for a mode, so a mode reports at most one
                // problem, checked per key first.
                problems.TryAdd(mode, $"{duplicates.Key} is used more than once.");
            }
        }

        return problems;
    }

    /// <summary>
    /// Keys that may be bound without a modifier: Pause, PrintScreen, Scroll Lock
    /// and F1&ndash;F24.
    /// </summary>
    private static bool CanBeUsedAlone(int vk) =>
        vk is 0x13 or 0x2C or 0x91 or >= 0x70 and <= 0x87;

    /// <summary>The modifier keys themselves, so a lone Ctrl can never bind.</summary>
    private static bool IsModifierKey(int vk) =>
        vk is 0x10 or 0x11 or 0x12 or 0x5B or 0x5C or >= 0xA0 and <= 0xA5;
}
