/*
 * Checks that the email handler writes the image into a .eml draft in the temp folder, named after
 * the screenshot. It also checks the draft is marked unsent, takes its subject from the file name
 * without extension, carries the PNG byte for byte, and has its path passed to the injected
 * opener.
 */
using MimeKit;
using ScreenshotCapture.Destinations.Handlers;
using Xunit;

namespace ScreenshotCapture.Tests.Destinations;

public sealed class EmailDestinationTests
{
    [Fact]
    public async Task Send_OpensAnUnsentDraftWithTheImageAttached()
    {
        var png = TempSettings.Png();
        // The GUID keeps each run's draft file name unique in the shared temp folder.
        var name = $"Screenshot_{Guid.NewGuid():N}.png";
        string? opened = null;

        Assert.True(await new EmailDestination(path => opened = path).SendAsync(png, name));

        Assert.Equal(Path.Combine(Path.GetTempPath(), Path.ChangeExtension(name, ".eml")), opened);
        var message = MimeMessage.Load(opened!);
        File.Delete(opened!);
        // The handler sets the X-Unsent header to 1, which marks the message as a draft.
        Assert.Equal("1", message.Headers["X-Unsent"]);
        Assert.Equal(Path.GetFileNameWithoutExtension(name), message.Subject);
        var attachment = Assert.IsType<MimePart>(Assert.Single(message.Attachments));
        Assert.Equal((name, "image/png"), (attachment.FileName, attachment.ContentType.MimeType));
        using var decoded = new MemoryStream();
        // The attachment is stored transfer-encoded inside the message, so it is decoded before
        // its bytes are compared with the source image.
        attachment.Content!.DecodeTo(decoded);
        Assert.Equal(png, decoded.ToArray());
    }
}
