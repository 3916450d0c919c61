using ScreenshotCapture.Core.Enums;
using ScreenshotCapture.Core.Interfaces;

namespace ScreenshotCapture.Destinations;

/// <summary>
/// Sends a finished image through the handler registered for the chosen destination.
/// </summary>
public sealed class DestinationService
{
    private readonly Dictionary<DestinationType, IDestinationHandler> _handlers;

    public DestinationService(IEnumerable<IDestinationHandler> handlers)
    {
        ArgumentNullException.ThrowIfNull(handlers);
        _handlers = handlers.ToDictionary(h => h.Type);
    }

    /// <summary>
    /// Returns the handler's result. The exception messages are shown to the user as they are.
    /// </summary>
    public async Task<bool> SendToAsync(DestinationType type, byte[] imageData, string suggestedFileName, CancellationToken ct = default)
    {
        if (!_handlers.TryGetValue(type, out var handler))
        {
            throw new InvalidOperationException($"No handler is set up for the {type} destination.");
        }

        if (!handler.IsAvailable)
        {
            throw new InvalidOperationException($"The {type} destination is not available.");
        }

        return await handler.SendAsync(imageData, suggestedFileName, ct).ConfigureAwait(false);
    }
}
