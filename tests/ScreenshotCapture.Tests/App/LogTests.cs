/*
 * Tests the static Log against a fresh temporary directory. ConfigureForTests sets the directory
 * and a byte limit per file, and each Initialize call starts a new session file, whose path
 * CurrentLogPathForTests exposes. Because Log is process-wide, Dispose turns logging off and
 * restores the defaults before deleting the directory, so later tests start from a clean logger.
 * The shared collection stops these tests from running in parallel with the console tests.
 */
using ScreenshotCapture.App.Logging;
using Xunit;

namespace ScreenshotCapture.Tests.App;

/// <summary>Session files, rotation and pruning of the app log, in a temporary directory.</summary>
[Collection(nameof(ProcessWideState))]
public sealed class LogTests : IDisposable
{
    private readonly string _directory = Path.Combine(Path.GetTempPath(), "app-log-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        Log.IsEnabled = false;
        Log.RestoreDefaultsForTests();
        Directory.Delete(_directory, recursive: true);
    }

    /// <summary>
    /// Ordinal order makes the list comparable with the expected array in the pruning test.
    /// </summary>
    private string[] LogFiles() => Directory.GetFiles(_directory, "*.log").Order(StringComparer.Ordinal).ToArray();

    [Fact]
    public void EachStart_OpensItsOwnSessionFile()
    {
        Log.ConfigureForTests(_directory, 1024);
        Log.Initialize(enabled: true);
        string first = Log.CurrentLogPathForTests;
        Log.Info("first session");
        // A second Initialize must start a new file and leave the first one's contents on disk.
        Log.Initialize(enabled: true);

        Assert.NotEqual(first, Log.CurrentLogPathForTests);
        Assert.Equal(2, LogFiles().Length);
        Assert.Contains("first session", File.ReadAllText(first));
    }

    [Fact]
    public void WritePastTheSizeLimit_RotatesToANewFile()
    {
        // With a 200-byte limit, one 120-character line fits, but a second would take the file
        // past 200, so the second Info goes to a new file and the first file ends with exactly one
        // line.
        Log.ConfigureForTests(_directory, 200);
        Log.Initialize(enabled: true);
        string first = Log.CurrentLogPathForTests;
        string message = new('x', 120);

        Log.Info(message);
        Log.Info(message);

        Assert.NotEqual(first, Log.CurrentLogPathForTests);
        Assert.Single(File.ReadAllLines(first));
        Assert.Contains(message, File.ReadAllText(Log.CurrentLogPathForTests));
    }

    [Fact]
    public void Start_KeepsOnlyTheNewestFiveSessions()
    {
        Log.ConfigureForTests(_directory, 1024);
        // Six older session files whose names sort ordinally ahead of the file the new session
        // opens.
        string[] old = Enumerable.Range(1, 6)
            .Select(day => Path.Combine(_directory, $"200001{day:D2}T000000000Z.log"))
            .ToArray();
        foreach (string path in old)
        {
            File.WriteAllText(path, "old");
        }

        // Even with logging off, the start prunes to five files and creates the current session
        // file: the two oldest go, and the four newest old files plus the new one remain.
        Log.Initialize(enabled: false);

        Assert.Equal([.. old[2..], Log.CurrentLogPathForTests], LogFiles());
    }
}
