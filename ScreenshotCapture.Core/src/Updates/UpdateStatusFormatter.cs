/*
 * Builds the update status lines from a few flags, checked in a fixed precedence: downloading wins
 * over update available, which wins over the result of the last check. Version strings are
 * normalized and validated through SemVerThreePart. An invalid installed version is shown as
 * "unknown", and an invalid available version is left out of the message.
 */
namespace ScreenshotCapture.Core.Updates;

/// <summary>
/// Formats user-visible update status strings.
/// </summary>
public static class UpdateStatusFormatter
{
    public static string Format(
        string installedVersion,
        bool isDownloading,
        bool isUpdateAvailable,
        string? availableVersion,
        bool lastCheckSucceeded)
    {
        // The version is normalized before the flags are checked, though only the last two
        // branches use it.
        var normalizedInstalled = SemVerThreePart.NormalizeInstalledVersion(installedVersion);
        if (!SemVerThreePart.IsValid(normalizedInstalled))
        {
            normalizedInstalled = "unknown";
        }

        if (isDownloading)
        {
            return "Downloading update…";
        }

        if (isUpdateAvailable)
        {
            // The available version is printed only when valid, so null or malformed text falls
            // back to the wording without a number.
            return SemVerThreePart.IsValid(availableVersion)
                ? $"New version {availableVersion} available — will be installed when restarted"
                : "New version available — will be installed when restarted";
        }

        if (lastCheckSucceeded)
        {
            return $"Up to date — {normalizedInstalled}";
        }

        return $"Version {normalizedInstalled}";
    }

    public static string FormatVersion(string installedVersion)
    {
        var normalized = SemVerThreePart.NormalizeInstalledVersion(installedVersion);
        if (!SemVerThreePart.IsValid(normalized))
        {
            return "Version unknown";
        }

        return $"Version {normalized}";
    }

    public static string FormatAboutUpdate(
        bool isDownloading,
        bool isUpdateAvailable,
        string? availableVersion,
        bool lastCheckSucceeded)
    {
        if (isDownloading)
        {
            return "Downloading update…";
        }

        if (isUpdateAvailable)
        {
            return SemVerThreePart.IsValid(availableVersion)
                ? $"Update available: {availableVersion} — installs when you restart"
                : "Update available — installs when you restart";
        }

        return lastCheckSucceeded ? "You're up to date" : "Update status unknown";
    }
}
