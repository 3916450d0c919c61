/*
 * Holds the path, argument template and timeout in seconds for running an external command.
 */
namespace ScreenshotCapture.Core.Models;

public sealed class ExternalCommandSettings
{
    public string CommandPath { get; set; } = string.Empty;

    public string Arguments { get; set; } = "{file}";

    public int TimeoutSeconds { get; set; } = 30;
}
