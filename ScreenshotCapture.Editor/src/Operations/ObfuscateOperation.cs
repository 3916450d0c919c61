using ScreenshotCapture.Core.Models;
using ScreenshotCapture.Editor.Elements;
using ScreenshotCapture.Editor.Rendering;

namespace ScreenshotCapture.Editor.Operations;

/// <summary>Pixelates a region of the image itself.</summary>
public static class ObfuscateOperation
{
    /// <summary>Returns PNG bytes with the region pixelated, drawn as an <see cref="ObfuscateElement"/> would be.</summary>
    public static byte[] Pixelate(byte[] png, ScreenRect region, int pixelSize) =>
        ElementRenderer.RenderElements(png, [new ObfuscateElement { Bounds = region, PixelSize = pixelSize }]);
}
