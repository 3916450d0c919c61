/*
 * Destination kinds; the list converter reads and writes these by name.
 */
namespace ScreenshotCapture.Core.Enums;

public enum DestinationType
{
    File,
    Clipboard,
    Printer,
    Email,
    ExternalCommand
}
