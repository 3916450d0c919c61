using ScreenshotCapture.Core.Models;
using ScreenshotCapture.Editor.Elements;
using ScreenshotCapture.Editor.Rendering;

namespace ScreenshotCapture.Editor.Operations;

/// <summary>Blurs a region of the image itself.</summary>
public static class BlurOperation
{
    /// <summary>Returns PNG bytes with the region blurred, drawn as a <see cref="BlurElement"/> would be.</summary>
    public static byte[] Apply(byte[] png, ScreenRect region, int radius) =>
        ElementRenderer.RenderElements(png, [new BlurElement { Bounds = region, BlurRadius = radius }]);
}
