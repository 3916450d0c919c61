namespace ScreenshotCapture.Editor;

/// <summary>
/// Zoom-independent 2D point used across the editor stack.
/// </summary>
/// <param name="X">Horizontal coordinate.</param>
/// <param name="Y">Vertical coordinate.</param>
public readonly record struct CanvasPoint(double X, double Y);
