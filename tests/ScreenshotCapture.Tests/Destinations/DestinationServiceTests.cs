/*
 * Checks that DestinationService passes a send only to the handler registered for the requested
 * destination type. It also checks that a type with no handler, or with a handler that reports
 * itself unavailable, fails with an InvalidOperationException whose message a user can read.
 */
using ScreenshotCapture.Core.Enums;
using ScreenshotCapture.Destinations;
using ScreenshotCapture.Destinations.Handlers;
using Xunit;

namespace ScreenshotCapture.Tests.Destinations;

public sealed class DestinationServiceTests
{
    /// <summary>
    /// Builds the service over all three handlers. The email handler gets an injected draft opener,
    /// so tests can record the draft paths instead of launching a mail program.
    /// </summary>
    private static DestinationService Service(TempSettings temp, Action<string> openDraft) => new(
    [
        new FileDestination(temp.Store),
        new EmailDestination(openDraft),
        new ExternalCommandDestination(temp.Store),
    ]);

    [Fact]
    public async Task SendTo_UsesOnlyTheHandlerOfThatType()
    {
        using var temp = await TempSettings.CreateAsync(s => s.FileNamePattern = "routed");
        var drafts = new List<string>();

        // The name passed in, x.png, plays no part in the saved name; the file is named from the
        // "routed" pattern set in the settings.
        Assert.True(await Service(temp, drafts.Add).SendToAsync(DestinationType.File, TempSettings.Png(), "x.png"));

        // One file under the pattern shows the file handler ran, and an empty drafts list shows
        // the email handler did not.
        Assert.Single(Directory.GetFiles(temp.Out, "routed.*"));
        Assert.Empty(drafts);
    }

    [Theory]
    [InlineData(DestinationType.Printer, "No handler is set up for the Printer destination.")]
    [InlineData(DestinationType.ExternalCommand, "The ExternalCommand destination is not available.")]
    public async Task MissingOrUnavailableHandler_IsAReadableError(DestinationType type, string message)
    {
        // An empty command path leaves the external command handler unavailable, which gives the
        // second message. Printer has no handler registered at all, which gives the first.
        using var temp = await TempSettings.CreateAsync(s => s.ExternalCommand.CommandPath = "");

        var ex = await Assert.ThrowsAsync<InvalidOperationException>(
            () => Service(temp, _ => { }).SendToAsync(type, TempSettings.Png(), "x.png"));

        Assert.Equal(message, ex.Message);
    }
}
