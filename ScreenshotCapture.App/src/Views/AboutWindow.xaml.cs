using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using ScreenshotCapture.App.Services;
using ScreenshotCapture.Core.Updates;
using Windows.Foundation;

namespace ScreenshotCapture.App.Views;

/// <summary>Compact About window; sizes itself to its content once loaded and shows the installed version.</summary>
public sealed partial class AboutWindow : Window
{
    private readonly IUpdateService _updates;
    private readonly Microsoft.UI.Dispatching.DispatcherQueue _dispatcherQueue;

    private const double ContentWidthDip = 460;

    // The XAML maps "OnContentLoaded" → this method that takes sender and e as parameters, so we 
    // can measure the rendered layout and resize the window to hug its content. That relies on it
    // running AFTER the tree is mounted,
    // i.e. the element's Loaded event.

    public AboutWindow(IUpdateService updates)
    {
        InitializeComponent();
        Title = "About ScreenshotCapture";
        AppIcon.ApplyToWindow(this);
        _updates = updates;
        _dispatcherQueue = Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread();
        // Falls back to the default installed version when no update service is supplied, so the
        // version line is always filled in.
        VersionText.Text = UpdateStatusFormatter.FormatVersion(updates?.InstalledVersion ?? UpdateService.GetDefaultInstalledVersion());
        if (updates != null)
        {
            RefreshUpdateText();
            updates.StatusChanged += OnUpdateStatusChanged;
            // Unsubscribes on close so the service does not keep this window alive or update
            // controls that are gone.
            Closed += (_, _) => updates.StatusChanged -= OnUpdateStatusChanged;
        }
        else
        {
            // Without an update service there is no status to show, so the line is collapsed
            // rather than left empty.
            UpdateText.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
        }
    }

    private void OnContentLoaded(object sender, RoutedEventArgs e)
    {
        var scale = ContentRoot.XamlRoot.RasterizationScale;
        // Width is fixed at 460 DIPs and height is unbounded, so DesiredSize.Height is the wrapped
        // content height at that width.
        ContentRoot.Measure(new Size(ContentWidthDip, double.PositiveInfinity));
        var workAreaHeight = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Nearest).WorkArea.Height;
        var width = (int)Math.Ceiling(ContentWidthDip * scale);
        // Converts DIPs to physical pixels and caps at 90% of the work area; e.g. 300 DIPs at
        // scale 1.5 gives 450 px.
        var height = Math.Min((int)Math.Ceiling(ContentRoot.DesiredSize.Height * scale), (int)(workAreaHeight * 0.9));
        AppWindow.ResizeClient(new Windows.Graphics.SizeInt32(width, height));
    }

    private void OnUpdateStatusChanged()
    {
        // StatusChanged may fire off the UI thread, so the text refresh is marshalled to the
        // dispatcher captured in the constructor.
        _dispatcherQueue.TryEnqueue(RefreshUpdateText);
    }

    private void RefreshUpdateText()
    {
        if (_updates == null)
        {
            return;
        }
        UpdateText.Text = UpdateStatusFormatter.FormatAboutUpdate(
            _updates.IsDownloading,
            _updates.IsUpdateAvailable,
            _updates.AvailableVersion,
            _updates.LastCheckSucceeded);
    }

    private void OnCloseClicked(object sender, RoutedEventArgs e) => Close();
}
