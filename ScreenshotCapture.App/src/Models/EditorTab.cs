using ScreenshotCapture.Editor;

namespace ScreenshotCapture.App.Models;

/// <summary>
/// One editor tab: its session and the header and tooltip its tab item shows.
/// </summary>
internal sealed class EditorTab
{
    public EditorTab(EditorSession session, string title)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(title);

        Session = session;
        Title = title;
        // Taken once: the size is read by decoding the image.
        Tooltip = $"{title} ({session.ImageWidth} × {session.ImageHeight} px)";
    }

    public EditorSession Session { get; }

    public string Title { get; }

    public string Tooltip { get; }
}
