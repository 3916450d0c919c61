/*
 * Carries one capture's image bytes, pixel size and mode, fixed at creation, with the capture time
 * defaulting to the UTC moment the object is built.
 */
using ScreenshotCapture.Core.Enums;
using ScreenshotCapture.Core.Models;

namespace ScreenshotCapture.Core.Models;

public sealed class CaptureResult
{
    public required byte[] ImageData { get; init; }

    public required int Width { get; init; }

    public required int Height { get; init; }

    public required CaptureMode Mode { get; init; }

    public DateTimeOffset CapturedAt { get; init; } = DateTimeOffset.UtcNow;

    public ScreenRect? CaptureRegion { get; init; }

    public string? WindowTitle { get; init; }
}
