/*
 * Turns a Windows virtual-key code into a label for showing hotkeys. The fixed table is checked
 * first, then numeric ranges handle letters, digits, numpad digits and function keys, and any
 * other code falls back to a hex form.
 */
using System.Globalization;

namespace ScreenshotCapture.Core.Models;

/// <summary>
/// Readable names of Windows virtual-key codes, as hotkeys show them.
/// </summary>
public static class VirtualKeyNames
{
    /// <summary>
    /// Named keys and punctuation; none of these keys falls inside the ranges below.
    /// </summary>
    private static readonly Dictionary<int, string> Names = new()
    {
        [0x08] = "Backspace", [0x09] = "Tab", [0x0D] = "Enter", [0x13] = "Pause", [0x14] = "Caps Lock",
        [0x1B] = "Esc", [0x20] = "Space", [0x21] = "Page Up", [0x22] = "Page Down", [0x23] = "End",
        [0x24] = "Home", [0x25] = "Left", [0x26] = "Up", [0x27] = "Right", [0x28] = "Down",
        [0x2C] = "Print Screen", [0x2D] = "Insert", [0x2E] = "Delete", [0x90] = "Num Lock",
        [0x91] = "Scroll Lock", [0x6A] = "Num *", [0x6B] = "Num +", [0x6D] = "Num -", [0x6E] = "Num .",
        [0x6F] = "Num /", [0xBA] = ";", [0xBB] = "=", [0xBC] = ",", [0xBD] = "-", [0xBE] = ".",
        [0xBF] = "/", [0xC0] = "`", [0xDB] = "[", [0xDC] = "\\", [0xDD] = "]", [0xDE] = "'",
    };

    /// <summary>"Print Screen", "A", "7", "F9"; an unknown code gives "Key 0xNN".</summary>
    public static string ToDisplay(int virtualKey)
    {
        if (Names.TryGetValue(virtualKey, out var name))
        {
            return name;
        }

        // For example, 0x41 gives "A", 0x65 gives "Num 5", 0x78 gives "F9" (0x78 - 0x6F = 9), 0x87
        // gives "F24" and 0xFF gives "Key 0xFF".
        return virtualKey switch
        {
            >= 0x30 and <= 0x39 or >= 0x41 and <= 0x5A => ((char)virtualKey).ToString(),
            >= 0x60 and <= 0x69 => "Num " + (virtualKey - 0x60).ToString(CultureInfo.InvariantCulture),
            >= 0x70 and <= 0x87 => "F" + (virtualKey - 0x6F).ToString(CultureInfo.InvariantCulture),
            _ => "Key 0x" + virtualKey.ToString("X2", CultureInfo.InvariantCulture),
        };
    }
}
