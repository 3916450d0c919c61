using System.Diagnostics;
using System.IO;
using System.Text;
using ScreenshotCapture.Core.Enums;
using ScreenshotCapture.Core.Interfaces;

namespace ScreenshotCapture.Destinations.Handlers;

/// <summary>
/// Puts the image into a new unsent e-mail: writes a MIME draft (.eml) with the image attached to
/// the temp folder and opens it with the user's mail program.
/// </summary>
public sealed class EmailDestination : IDestinationHandler
{
    private readonly Action<string> _openDraft;

    public EmailDestination()
        : this(path => Process.Start(new ProcessStartInfo(path) { UseShellExecute = true })?.Dispose())
    {
    }

    internal EmailDestination(Action<string> openDraft)
    {
        _openDraft = openDraft ?? throw new ArgumentNullException(nameof(openDraft));
    }

    public DestinationType Type => DestinationType.Email;
    public string DisplayName => "Send by e-mail";
    public bool IsAvailable => true;

    public async Task<bool> SendAsync(byte[] imageData, string suggestedFileName, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(imageData);
        ArgumentException.ThrowIfNullOrWhiteSpace(suggestedFileName);

        var fileName = Path.GetFileName(suggestedFileName);
        var boundary = "----=_Part_" + Guid.NewGuid().ToString("N");
        // X-Unsent: 1 makes mail programs open the file as a draft to edit and send.
        var message = new StringBuilder()
            .Append("X-Unsent: 1\r\n")
            .Append($"Subject: {Path.GetFileNameWithoutExtension(fileName)}\r\n")
            .Append("MIME-Version: 1.0\r\n")
            .Append($"Content-Type: multipart/mixed; boundary=\"{boundary}\"\r\n")
            .Append("\r\n")
            .Append($"--{boundary}\r\n")
            .Append($"Content-Type: image/png; name=\"{fileName}\"\r\n")
            .Append("Content-Transfer-Encoding: base64\r\n")
            .Append($"Content-Disposition: attachment; filename=\"{fileName}\"\r\n")
            .Append("\r\n")
            .Append(Convert.ToBase64String(imageData, Base64FormattingOptions.InsertLineBreaks))
            .Append("\r\n")
            .Append($"--{boundary}--\r\n")
            .ToString();

        var draftPath = Path.Combine(Path.GetTempPath(), Path.ChangeExtension(fileName, ".eml"));
        await File.WriteAllTextAsync(draftPath, message, ct).ConfigureAwait(false);
        _openDraft(draftPath);
        return true;
    }
}
