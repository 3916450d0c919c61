/*
 * Builds the settings path under the user's roaming application data folder, on each call.
 */
namespace ScreenshotCapture.Core.Configuration;

public static class SettingsPathResolver
{
    /// <summary>%APPDATA%\ScreenshotCapture\settings.json.</summary>
    public static string GetSettingsFilePath() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "ScreenshotCapture",
        "settings.json");
}
