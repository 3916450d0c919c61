/*
 * Holds the fixed address of the stable channel's update manifest and the address of its separate
 * signature file.
 */
namespace ScreenshotCapture.App.Updates;

/// <summary>
/// Stable update channel URLs.
/// </summary>
public static class UpdateEndpoints
{
    public const string StableManifestUrl =
        "https://www.vendor.example/updates/screenshot-capture/stable.json";

    public const string StableManifestSignatureUrl =
        "https://www.vendor.example/updates/screenshot-capture/stable.json.sig";
}
