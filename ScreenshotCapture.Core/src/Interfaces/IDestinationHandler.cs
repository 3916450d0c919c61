using ScreenshotCapture.Core.Enums;

namespace ScreenshotCapture.Core.Interfaces;

/// <summary>
/// Sends a finished image somewhere: a file, the clipboard, a printer.
/// </summary>
public interface IDestinationHandler
{
    DestinationType Type { get; }

    string DisplayName { get; }

    bool IsAvailable { get; }

    Task<bool> SendAsync(byte[] imageData, string suggestedFileName, CancellationToken ct = default);
}
