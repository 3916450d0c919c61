/*
 * Runs CliHandler.TryHandleCliAsync on a command line split at spaces, with Console.Out and
 * Console.Error sent into StringWriters, then checks the returned flag and what was written. A
 * true result means the command line was consumed; false means startup goes on to the tray
 * program. The constructor swaps the writers in and Dispose puts the originals back, so each test
 * reads only its own output. The collection keeps these tests from running in parallel with the
 * log tests, which also change process-wide state.
 */
using ScreenshotCapture.App;
using Xunit;

namespace ScreenshotCapture.Tests.App;

/// <summary>The command line as Program.Main runs it, before any UI.</summary>
[Collection(nameof(ProcessWideState))]
public sealed class CliHandlerTests : IDisposable
{
    /// <summary>
    /// Kept so Dispose can restore the real writers; a test that left Console pointing at a
    /// disposed StringWriter would break later output.
    /// </summary>
    private readonly TextWriter _originalOut = Console.Out;
    private readonly TextWriter _originalError = Console.Error;
    private readonly StringWriter _out = new();
    private readonly StringWriter _error = new();

    public CliHandlerTests()
    {
        Console.SetOut(_out);
        Console.SetError(_error);
    }

    public void Dispose()
    {
        Console.SetOut(_originalOut);
        Console.SetError(_originalError);
    }

    /// <summary>
    /// Empty entries are dropped, so "" becomes an empty argument array rather than one empty
    /// argument.
    /// </summary>
    private static Task<bool> Run(string commandLine) =>
        CliHandler.TryHandleCliAsync(commandLine.Split(' ', StringSplitOptions.RemoveEmptyEntries));

    [Theory]
    [InlineData("/help", "/capture window")]
    [InlineData("--smoke-test", "smoke-test: ok")]
    public async Task InformationCommands_PrintAndAreConsumed(string commandLine, string expected)
    {
        Assert.True(await Run(commandLine));
        Assert.Contains(expected, _out.ToString());
    }

    [Fact]
    public async Task RegionCapture_IsRefusedWithItsMessage()
    {
        // The upper-case mode still reaches the region refusal, so the mode is matched without
        // regard to case, and a refusal still counts as consumed.
        Assert.True(await Run("/capture REGION"));
        Assert.Contains("region capture needs interactive selection", _error.ToString());
    }

    [Theory]
    [InlineData("/capture sideways", "Unknown capture mode 'sideways'")]
    [InlineData("/capture", "requires a mode argument")]
    public async Task UnknownOrMissingMode_IsReportedAndConsumed(string commandLine, string expected)
    {
        // Errors go to the error stream, yet the command line is still consumed and never falls
        // through to the tray.
        Assert.True(await Run(commandLine));
        Assert.Contains(expected, _error.ToString());
    }

    [Theory]
    [InlineData("")]
    [InlineData("/tray")]
    public async Task NoOrUnknownCommand_FallsThroughToTheTrayProgram(string commandLine)
    {
        Assert.False(await Run(commandLine));
        // Falling through must write nothing to either stream.
        Assert.Empty(_out.ToString() + _error.ToString());
    }
}

/// <summary>The console and the log are process-wide, so tests that redirect them run alone.</summary>
[CollectionDefinition(nameof(ProcessWideState), DisableParallelization = true)]
public sealed class ProcessWideState;
