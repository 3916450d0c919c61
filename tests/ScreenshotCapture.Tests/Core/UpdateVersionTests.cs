/*
 * Checks SemVerThreePart and UpdateStatusFormatter. Installed versions are normalised by trimming
 * whitespace, dropping "+" build metadata and dropping a fourth part of zero; a non-zero fourth
 * part is kept. A valid version is exactly three whole numbers, and Compare orders them part by
 * part as numbers, throwing on invalid input. The formatters pick the first matching state, in
 * this order: downloading, then available, then up to date, then unknown. The version number is
 * shown only when it is valid.
 */
using ScreenshotCapture.Core.Updates;
using Xunit;

namespace ScreenshotCapture.Tests.Core;

public sealed class UpdateVersionTests
{
    [Theory]
    [InlineData("1.2.3.0", "1.2.3")]
    [InlineData(" 1.2.3+abc ", "1.2.3")]
    [InlineData("1.2.3.4", "1.2.3.4")]
    public void NormalizeInstalledVersionDropsZeroRevisionAndBuildMetadata(string installed, string expected) =>
        Assert.Equal(expected, SemVerThreePart.NormalizeInstalledVersion(installed));

    /// <summary>
    /// "1.2.99999999999" fails because its last part is too large to parse as a whole number, not
    /// because of its form.
    /// </summary>
    [Theory]
    [InlineData("1.2.3", true)]
    [InlineData("10.0.25", true)]
    [InlineData(null, false)]
    [InlineData("1.2", false)]
    [InlineData("1.2.3.0", false)]
    [InlineData("1..3", false)]
    [InlineData("1.-2.3", false)]
    [InlineData("1.2.x", false)]
    [InlineData("1.2.99999999999", false)]
    public void IsValidAcceptsOnlyThreeWholeNumbers(string? version, bool expected) =>
        Assert.Equal(expected, SemVerThreePart.IsValid(version));

    [Theory]
    [InlineData("1.2.3", "1.2.3", 0)]
    [InlineData("1.10.0", "1.9.9", 1)]
    [InlineData("1.2.3", "2.0.0", -1)]
    public void CompareOrdersPartByPartAsNumbers(string left, string right, int expected)
    {
        // Parts compare as numbers, so 10 beats 9 in "1.10.0" against "1.9.9"; only the sign of
        // the result is checked.
        Assert.Equal(expected, Math.Sign(SemVerThreePart.Compare(left, right)));
        Assert.Throws<ArgumentException>(() => SemVerThreePart.Compare(left, "1.2"));
    }

    /// <summary>
    /// Downloading wins over everything else; an available version is shown even when the check
    /// flag is false; the invalid "2.0" drops the number from the text; the up-to-date text shows
    /// the normalised installed version; an unparseable installed version with a failed check reads
    /// "Version unknown".
    /// </summary>
    [Theory]
    [InlineData("1.2.3.0", true, true, "2.0.0", true, "Downloading update…")]
    [InlineData("1.2.3.0", false, true, "2.0.0", false, "New version 2.0.0 available — will be installed when restarted")]
    [InlineData("1.2.3.0", false, true, "2.0", true, "New version available — will be installed when restarted")]
    [InlineData("1.2.3+abc", false, false, null, true, "Up to date — 1.2.3")]
    [InlineData("garbage", false, false, null, false, "Version unknown")]
    public void FormatShowsTheFirstMatchingState(
        string installed, bool downloading, bool available, string? availableVersion, bool checkedOk, string expected) =>
        Assert.Equal(expected, UpdateStatusFormatter.Format(installed, downloading, available, availableVersion, checkedOk));

    [Theory]
    [InlineData("1.2.3.0", "Version 1.2.3")]
    [InlineData("", "Version unknown")]
    public void FormatVersionShowsTheNormalizedVersion(string installed, string expected) =>
        Assert.Equal(expected, UpdateStatusFormatter.FormatVersion(installed));

    /// <summary>
    /// Same order as Format, without the installed version; "v2" is invalid, so the number is left
    /// out.
    /// </summary>
    [Theory]
    [InlineData(true, true, "2.0.0", true, "Downloading update…")]
    [InlineData(false, true, "2.0.0", true, "Update available: 2.0.0 — installs when you restart")]
    [InlineData(false, true, "v2", true, "Update available — installs when you restart")]
    [InlineData(false, false, null, true, "You're up to date")]
    [InlineData(false, false, null, false, "Update status unknown")]
    public void FormatAboutUpdateShowsTheFirstMatchingState(
        bool downloading, bool available, string? availableVersion, bool checkedOk, string expected) =>
        Assert.Equal(expected, UpdateStatusFormatter.FormatAboutUpdate(downloading, available, availableVersion, checkedOk));
}
