namespace ScreenshotCapture.Editor;

/// <summary>
/// Grip on a selected element: the eight box handles by compass point, the two ends of a line or
/// arrow, and the rotate handle above the top edge.
/// </summary>
public enum SelectionHandle
{
    None,
    NW,
    N,
    NE,
    E,
    SE,
    S,
    SW,
    W,
    Start,
    End,
    Rotate,
}
