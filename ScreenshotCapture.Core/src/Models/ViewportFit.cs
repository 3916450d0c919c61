namespace ScreenshotCapture.Core.Models;

/// <summary>Pixel math for fitting a captured image inside an editor viewport.</summary>
public static class ViewportFit
{
    public const double MinZoom = 0.1;
    public const double MaxZoom = 10.0;

    /// <summary>
    /// Returns a zoom factor that fits the whole image inside the viewport.
    /// Small captures are never enlarged (<c>max 1</c>).
    /// Non-positive dimensions fall back to 1 so the canvas can open before layout.
    /// </summary>
    public static double ComputeZoom(double viewportWidth, double viewportHeight, int imageWidth, int imageHeight)
    {
        if (viewportWidth <= 0 || viewportHeight <= 0 || imageWidth <= 0 || imageHeight <= 0)
        {
            return 1d;
        }

        // The smaller ratio is taken so both sides fit: an 800×600 viewport with a 1600×900 image
        // gives min(0.5, 0.667) = 0.5.
        var fitScale = Math.Min(viewportWidth / imageWidth, viewportHeight / imageHeight);
        // The cap of 1 is applied before the clamp, so the result never exceeds 1 and MaxZoom
        // never limits it; very large images stop at 0.1 and may overflow the viewport.
        return Math.Clamp(Math.Min(1d, fitScale), MinZoom, MaxZoom);
    }
}
