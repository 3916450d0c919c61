/*
 * Capture kinds; the settings JSON stores these by name.
 */
namespace ScreenshotCapture.Core.Enums;

public enum CaptureMode
{
    Region,
    Window,
    Fullscreen,
    LastRegion
}
