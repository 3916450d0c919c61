using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using ScreenshotCapture.Core.Models;
using Windows.Graphics;

namespace ScreenshotCapture.App.Services;

/// <summary>
/// Saves and restores a window's position, size and maximised state.
/// </summary>
internal static class WindowPlacementService
{
    /// <summary>
    /// Moves and sizes the window to the saved placement, maximised when it was; does nothing
    /// when none is saved.
    /// </summary>
    public static void RestorePlacement(Window window, WindowPlacement? placement)
    {
        ArgumentNullException.ThrowIfNull(window);
        if (placement is null)
        {
            return;
        }

        window.AppWindow.MoveAndResize(new RectInt32(placement.X, placement.Y, placement.Width, placement.Height));
        if (placement.IsMaximized && window.AppWindow.Presenter is OverlappedPresenter presenter)
        {
            presenter.Maximize();
        }
    }

    /// <summary>Reads the window's current placement.</summary>
    public static WindowPlacement CapturePlacement(Window window)
    {
        ArgumentNullException.ThrowIfNull(window);
        var appWindow = window.AppWindow;
        return new WindowPlacement
        {
            X = appWindow.Position.X,
            Y = appWindow.Position.Y,
            Width = appWindow.Size.Width,
            Height = appWindow.Size.Height,
            IsMaximized = appWindow.Presenter is OverlappedPresenter { State: OverlappedPresenterState.Maximized },
        };
    }
}
