using System.Drawing;
using Microsoft.UI.Xaml;

namespace ScreenshotCapture.App.Services;

/// <summary>
/// The application icon shipped next to the executable, for the tray and every window.
/// </summary>
internal static class AppIcon
{
    private static string IconPath => Path.Combine(AppContext.BaseDirectory, "Assets", "AppIcon.ico");

    /// <summary>Loads the icon for the tray; the caller disposes it.</summary>
    public static Icon CreateIcon() => new(IconPath);

    /// <summary>Sets the same icon on the window's title bar and taskbar button.</summary>
    public static void ApplyToWindow(Window window)
    {
        ArgumentNullException.ThrowIfNull(window);
        window.AppWindow.SetIcon(IconPath);
    }
}
