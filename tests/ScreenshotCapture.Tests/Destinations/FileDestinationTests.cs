/*
 * Checks that the file handler names the saved image from the settings' pattern and format,
 * ignoring the name it is passed. Date, time, timestamp and counter tokens are filled in whatever
 * their case. Path separators become underscores, so the file always lands directly in the output
 * directory. The format maps to an extension, falling back to png. An existing file is never
 * overwritten.
 */
using ScreenshotCapture.Destinations.Handlers;
using Xunit;

namespace ScreenshotCapture.Tests.Destinations;

public sealed class FileDestinationTests
{
    [Theory]
    [InlineData("Shot_{DATE}_{time}", @"^Shot_\d{8}_\d{6}\.png$")]
    [InlineData("{timestamp}-{counter}", @"^\d{8}-\d{6}-\d+\.png$")]
    [InlineData("../../up/x", @"^\.\._\.\._up_x\.png$")]
    public async Task Pattern_ResolvesToASanitisedNameInsideTheOutputDirectory(string pattern, string expected)
    {
        using var temp = await TempSettings.CreateAsync(s => (s.FileNamePattern, s.DefaultFileFormat) = (pattern, "png"));
        var png = TempSettings.Png();

        Assert.True(await new FileDestination(temp.Store).SendAsync(png, "ignored.png"));

        // Searching all of Root, including subfolders, would also catch a file written outside
        // out, which the next assert then rejects.
        var saved = Assert.Single(Directory.GetFiles(temp.Root, "*.png", SearchOption.AllDirectories));
        Assert.Equal(temp.Out, Path.GetDirectoryName(saved));
        Assert.Matches(expected, Path.GetFileName(saved));
        Assert.Equal(png, File.ReadAllBytes(saved));
    }

    [Theory]
    [InlineData("JPEG", "shot.jpg")]
    [InlineData(".TIF", "shot.tiff")]
    [InlineData("webp", "shot.png")]
    [InlineData(null, "shot.png")]
    public async Task Format_GivesTheExtensionAndFallsBackToPng(string? format, string expected)
    {
        using var temp = await TempSettings.CreateAsync(s => (s.FileNamePattern, s.DefaultFileFormat) = ("shot", format!));

        await new FileDestination(temp.Store).SendAsync(TempSettings.Png(), "ignored.png");

        Assert.True(File.Exists(Path.Combine(temp.Out, expected)));
    }

    [Fact]
    public async Task SecondSaveUnderTheSameName_KeepsTheFirstFile()
    {
        // A fixed name, as two saves within one second get under the default per-second pattern.
        using var temp = await TempSettings.CreateAsync(s => (s.FileNamePattern, s.DefaultFileFormat) = ("shot", "png"));
        var destination = new FileDestination(temp.Store);
        var first = TempSettings.Png();

        await destination.SendAsync(first, "ignored.png");
        // The second save finds shot.png already taken, so it is written as shot_2.png instead.
        await destination.SendAsync([1, 2, 3], "ignored.png");

        Assert.Equal(first, File.ReadAllBytes(Path.Combine(temp.Out, "shot.png")));
        Assert.Equal([1, 2, 3], File.ReadAllBytes(Path.Combine(temp.Out, "shot_2.png")));
    }
}
