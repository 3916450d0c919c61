/*
 * Checks how HotkeyBinding names itself and how HotkeyValidator judges a set of bindings. ToString
 * writes the modifiers in a fixed order (Ctrl, Alt, Shift, Win) whatever order the flags are
 * combined in, and falls back to a hex name for a key it doesn't know. Validate returns a map from
 * capture mode to a message; a mode with no problem has no entry.
 */
using ScreenshotCapture.Core.Enums;
using ScreenshotCapture.Core.Models;
using Xunit;

namespace ScreenshotCapture.Tests.Core;

public sealed class HotkeyTests
{
    /// <summary>
    /// Key 0 reads as "None" even with a modifier, and 0xFF has no name, so it is shown as "Key
    /// 0xFF".
    /// </summary>
    [Theory]
    [InlineData(HotkeyModifiers.None, 0x2C, "Print Screen")]
    [InlineData(HotkeyModifiers.Alt | HotkeyModifiers.Control, 0x78, "Ctrl+Alt+F9")]
    [InlineData(HotkeyModifiers.Win | HotkeyModifiers.Shift, 0x41, "Shift+Win+A")]
    [InlineData(HotkeyModifiers.Control, 0x87, "Ctrl+F24")]
    [InlineData(HotkeyModifiers.Alt, 0xFF, "Alt+Key 0xFF")]
    [InlineData(HotkeyModifiers.Control, 0, "None")]
    public void ToStringShowsModifiersInFixedOrderAndTheKeyName(HotkeyModifiers modifiers, int key, string expected) =>
        Assert.Equal(expected, new HotkeyBinding(modifiers, key).ToString());

    /// <summary>
    /// Print Screen alone and key 0 alone are accepted, so null is expected; a letter needs a
    /// modifier; a key that the validator treats as a modifier needs another key with it.
    /// </summary>
    [Theory]
    [InlineData(HotkeyModifiers.None, 0x2C, null)]
    [InlineData(HotkeyModifiers.None, 0, null)]
    [InlineData(HotkeyModifiers.None, 0x41, "A needs Ctrl, Alt, Shift or Win.")]
    [InlineData(HotkeyModifiers.None, 0xA0, "Add a key to go with the modifier.")]
    [InlineData(HotkeyModifiers.Control, 0x11, "Add a key to go with the modifier.")]
    public void ValidateChecksEachBinding(HotkeyModifiers modifiers, int key, string? expected)
    {
        var problems = HotkeyValidator.Validate(new Dictionary<CaptureMode, HotkeyBinding>
        {
            [CaptureMode.Region] = new(modifiers, key),
        });

        // GetValueOrDefault gives null when the mode has no entry, which is how "no problem" is
        // checked.
        Assert.Equal(expected, problems.GetValueOrDefault(CaptureMode.Region));
    }

    [Fact]
    public void ValidateReportsADuplicateOnEachModeButNotSharedUnassignedOnes()
    {
        // The default bindings must pass with no problems.
        Assert.Empty(HotkeyValidator.Validate(AppSettings.DefaultCaptureHotkeys()));

        // Ctrl+A on two modes is reported on both modes, while the two Unassigned bindings do not
        // count as a clash.
        var problems = HotkeyValidator.Validate(new Dictionary<CaptureMode, HotkeyBinding>
        {
            [CaptureMode.Region] = new(HotkeyModifiers.Control, 0x41),
            [CaptureMode.Window] = new(HotkeyModifiers.Control, 0x41),
            [CaptureMode.Fullscreen] = HotkeyBinding.Unassigned,
            [CaptureMode.LastRegion] = HotkeyBinding.Unassigned,
        });

        Assert.Equal([CaptureMode.Region, CaptureMode.Window], problems.Keys.Order());
        Assert.All(problems.Values, message => Assert.Equal("Ctrl+A is used more than once.", message));
    }
}
