namespace ScreenshotCapture.Editor.Elements;

/// <summary>How a <see cref="HighlightElement"/> sets its region apart.</summary>
public enum HighlightMode
{
    /// <summary>Translucent fill over the region.</summary>
    Classic,

    /// <summary>The centre of the region enlarged to fill it.</summary>
    Magnify,

    /// <summary>Everything outside the region turned gray.</summary>
    Grayscale,

    /// <summary>Everything outside the region blurred.</summary>
    Blur,
}
