/*
 * Burns annotation elements into an image and returns the result as PNG bytes. RenderElements
 * decodes the input bytes into a bitmap, draws each element in list order through one shared
 * Graphics, and re-encodes the result. RenderElement picks a per-type drawer for each element.
 * Shape and text drawers paint with pens and brushes. Blur, pixelate and the magnify, grayscale
 * and blur highlight modes flush the Graphics and read pixels back from the same bitmap, so they
 * see everything drawn before them. Colors come from hex strings through ParseColor, and bitmap
 * reads are clipped to the image first.
 */
using System.Drawing;
using ScreenshotCapture.Editor.Elements;

namespace ScreenshotCapture.Editor.Rendering;

/// <summary>
/// Renders editor elements onto a PNG image with annotations applied.
/// </summary>
public static class ElementRenderer
{
    /// <summary>
    /// Renders all elements onto the base image and returns the annotated PNG bytes.
    /// </summary>
    public static byte[] RenderElements(byte[] baseImage, IReadOnlyList<Core.Models.EditorElement> elements)
    {
        // Both arguments are checked before any decoding, so a null input fails with
        // ArgumentNullException rather than a GDI+ error.
        ArgumentNullException.ThrowIfNull(baseImage);
        ArgumentNullException.ThrowIfNull(elements);

        // The stream is declared before the bitmap, so it is disposed after it. GDI+ needs the
        // source stream to stay open for the bitmap's lifetime. The caller's byte array is only
        // read; the annotated image comes back as a new array.
        using var sourceStream = new MemoryStream(baseImage);
        using var bitmap = new Bitmap(sourceStream);
        using var g = Graphics.FromImage(bitmap);

        // These quality settings stay on the shared Graphics for every element. Drawers that
        // change interpolation or pixel offset save the old value and put it back afterwards.
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

        // Elements are drawn in list order, so later ones paint over earlier ones. Pixel-sampling
        // effects such as blur and pixelate also pick up anything drawn before them.
        foreach (var element in elements)
        {
            // Apply rotation from the middle of the element's bounds.
            if (element.Rotation != 0.0 && ElementGeometry.CanRotate(element))
            {
                // The rotation only happens when ElementGeometry.CanRotate(element) agrees;
                // otherwise a nonzero Rotation is ignored and the element is drawn upright.
                var center = ElementGeometry.Center(element.Bounds);
                // Saving the state lets Restore undo all three transforms, so the next element is
                // not drawn rotated.
                var state = g.Save();
                // Each call prepends, so a point is first moved by minus the center, then rotated
                // in degrees, then moved back. For a center of (50,50), the element turns about
                // (50,50) instead of the image origin.
                g.TranslateTransform((float)center.X, (float)center.Y);
                g.RotateTransform((float)element.Rotation);
                g.TranslateTransform((float)-center.X, (float)-center.Y);
                RenderElement(g, bitmap, element);
                g.Restore(state);
            }
            else
            {
                RenderElement(g, bitmap, element);
            }
        }

        using var output = new MemoryStream();
        bitmap.Save(output, System.Drawing.Imaging.ImageFormat.Png);
        return output.ToArray();
    }

    /// <summary>
    /// C# tests the cases from top to bottom, so a type that matches more than one pattern takes
    /// the earlier case. Element types with no case fall to default and are silently skipped.
    /// </summary>
    private static void RenderElement(Graphics g, Bitmap bitmap, Core.Models.EditorElement element)
    {
        switch (element)
        {
            case BlurElement blur:
                RenderBlur(g, bitmap, blur);
                break;

            case ObfuscateElement obfuscate:
                RenderObfuscate(g, bitmap, obfuscate);
                break;

            case HighlightElement highlight:
                RenderHighlight(g, bitmap, highlight);
                break;

            case RectangleElement rect:
                RenderRectangle(g, rect);
                break;

            case EllipseElement ellipse:
                RenderEllipse(g, ellipse);
                break;

            case ArrowElement arrow:
                RenderArrow(g, arrow);
                break;

            case LineElement line:
                RenderLine(g, line);
                break;

            case TextElement text:
                RenderText(g, text);
                break;

            case NumberElement number:
                RenderNumber(g, number);
                break;

            default:
                break;
        }
    }

    private static void RenderRectangle(Graphics g, RectangleElement element)
    {
        var rect = ToRectangle(element.Bounds);
        // The fill is only drawn when FillColor is set. The outline is drawn after it, so the
        // stroke stays on top of the fill.
        if (element.FillColor is { } fill)
        {
            using var brush = new SolidBrush(ParseColor(fill));
            g.FillRectangle(brush, rect);
        }
        using var pen = new Pen(ParseColor(element.StrokeColor), (float)element.StrokeThickness);
        g.DrawRectangle(pen, rect);
    }

    private static void RenderEllipse(Graphics g, EllipseElement element)
    {
        var rect = ToRectangle(element.Bounds);
        if (element.FillColor is { } fill)
        {
            using var brush = new SolidBrush(ParseColor(fill));
            g.FillEllipse(brush, rect);
        }
        using var pen = new Pen(ParseColor(element.StrokeColor), (float)element.StrokeThickness);
        g.DrawEllipse(pen, rect);
    }

    private static void RenderArrow(Graphics g, ArrowElement element)
    {
        using var pen = new Pen(ParseColor(element.StrokeColor), (float)element.StrokeThickness);
        // AdjustableArrowCap sizes scale with pen width, so a 6 by 6 filled head on a 2px pen
        // comes out about 12px. The cap is attached to the line's end point.
        using var cap = new System.Drawing.Drawing2D.AdjustableArrowCap(6, 6, true);
        pen.CustomEndCap = cap;
        g.DrawLine(pen, element.StartPoint.X, element.StartPoint.Y, element.EndPoint.X, element.EndPoint.Y);
    }

    private static void RenderLine(Graphics g, LineElement element)
    {
        using var pen = new Pen(ParseColor(element.StrokeColor), (float)element.StrokeThickness);
        g.DrawLine(pen, element.StartPoint.X, element.StartPoint.Y, element.EndPoint.X, element.EndPoint.Y);
    }

    private static void RenderText(Graphics g, TextElement element)
    {
        // The font and format come from TextLayout, the same source that TextLayout.Measure uses.
        // This keeps the drawn text the size the bounds were measured for. StrokeColor is used as
        // the text color.
        using var font = TextLayout.CreateFont(element);
        using var format = TextLayout.CreateFormat();
        using var brush = new SolidBrush(ParseColor(element.StrokeColor));
        // Bounds.Y is the top of the measured block, so drawing at the rect origin matches the measured glyph position.
        g.DrawString(element.Text, font, brush, element.Bounds.X, element.Bounds.Y, format);
    }

    private static void RenderNumber(Graphics g, NumberElement element)
    {
        var rect = ToRectangle(element.Bounds);
        // When FillColor is null, the disc is filled with the stroke color, so the badge is a
        // solid circle in one color.
        using var fillBrush = new SolidBrush(element.FillColor is not null ? ParseColor(element.FillColor) : ParseColor(element.StrokeColor));
        g.FillEllipse(fillBrush, rect);
        using var pen = new Pen(ParseColor(element.StrokeColor), (float)element.StrokeThickness);
        g.DrawEllipse(pen, rect);

        var text = element.Number.ToString();
        // The digit height follows the circle: a 40px-high rect gives a 20px font. Below 16px of
        // height the font stays at 8px, so a 10px rect still gets an 8px number.
        var fontSize = Math.Max(8.0f, rect.Height * 0.5f);
        using var font = new Font("Segoe UI", fontSize, FontStyle.Bold, GraphicsUnit.Pixel);
        using var textBrush = new SolidBrush(Color.White);
        using var format = new StringFormat
        {
            Alignment = StringAlignment.Center,
            LineAlignment = StringAlignment.Center,
        };
        // Drawing into the rect with centered alignment on both axes puts the number in the middle
        // of the circle. The text is always white.
        g.DrawString(text, font, textBrush, rect, format);
    }

    private static void RenderHighlight(Graphics g, Bitmap bitmap, HighlightElement element)
    {
        // Any Mode other than Magnify, Grayscale or Blur falls back to a plain translucent fill.
        switch (element.Mode)
        {
            case HighlightMode.Magnify:
                RenderHighlightMagnify(g, bitmap, element);
                break;
            case HighlightMode.Grayscale:
                RenderHighlightGrayscale(g, bitmap, element);
                break;
            case HighlightMode.Blur:
                RenderHighlightBlur(g, bitmap, element);
                break;
            default:
                RenderHighlightClassic(g, element);
                break;
        }
    }

    private static void RenderHighlightClassic(Graphics g, HighlightElement element)
    {
        var rect = ToRectangle(element.Bounds);
        // The fallback is alpha 128 yellow, so the pixels under a highlight with no fill color
        // stay half visible.
        var color = element.FillColor is not null
            ? ParseColor(element.FillColor)
            : Color.FromArgb(128, 255, 255, 0);
        using var brush = new SolidBrush(color);
        g.FillRectangle(brush, rect);
    }

    private static void RenderHighlightMagnify(Graphics g, Bitmap bitmap, HighlightElement element)
    {
        // Sample a smaller region from the bitmap and stretch it over the element bounds.
        var region = ClampToBitmap(ToRectangle(element.Bounds), bitmap);
        // An element fully outside the image clamps to zero size and draws nothing.
        if (region.Width <= 0 || region.Height <= 0)
            return;

        // The factor is forced into 1.5 to 5: 1.0 becomes 1.5 and 10 becomes 5.
        var factor = Math.Clamp(element.MagnifyFactor, 1.5, 5.0);
        // Flush pending drawing so the bitmap reflects previously rendered elements.
        g.Flush();

        // The sample is the centered part of the region, shrunk by the factor. For a 200x100
        // region at factor 2, it is 100x50 and starts 50px right and 25px down from the region's
        // corner. Stretching it back over the full region enlarges it twofold.
        var sampleWidth = (int)(region.Width / factor);
        var sampleHeight = (int)(region.Height / factor);
        var sampleX = region.X + (region.Width - sampleWidth) / 2;
        var sampleY = region.Y + (region.Height - sampleHeight) / 2;
        var sampleRect = ClampToBitmap(new System.Drawing.Rectangle(sampleX, sampleY, sampleWidth, sampleHeight), bitmap);

        if (sampleRect.Width <= 0 || sampleRect.Height <= 0)
            return;

        // Cloning copies the pixels, so drawing over the region afterwards does not change the
        // sample being stretched.
        using var sample = bitmap.Clone(sampleRect, bitmap.PixelFormat);
        var savedMode = g.InterpolationMode;
        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        g.DrawImage(sample, region);
        g.InterpolationMode = savedMode;
    }

    private static void RenderHighlightGrayscale(Graphics g, Bitmap bitmap, HighlightElement element)
    {
        // Turn the whole image grayscale, keeping the element region in its original colors.
        var region = ClampToBitmap(ToRectangle(element.Bounds), bitmap);
        if (region.Width <= 0 || region.Height <= 0)
            return;

        g.Flush();

        using var attrs = new System.Drawing.Imaging.ImageAttributes();
        // Every output color channel is given the same weighted sum of R, G and B, so each pixel
        // becomes gray. The alpha row and column pass alpha through unchanged.
        var grayscale = new System.Drawing.Imaging.ColorMatrix(new[]
        {
            new[] { 0.299f, 0.299f, 0.299f, 0f, 0f },
            new[] { 0.587f, 0.587f, 0.587f, 0f, 0f },
            new[] { 0.114f, 0.114f, 0.114f, 0f, 0f },
            new[] { 0f,   0f,   0f,   1f, 0f },
            new[] { 0f,   0f,   0f,   0f, 1f },
        });
        attrs.SetColorMatrix(grayscale);

        // Clone the whole bitmap and draw it back through the grayscale matrix.
        using var source = (Bitmap)bitmap.Clone();
        g.DrawImage(source,
            new System.Drawing.Rectangle(0, 0, bitmap.Width, bitmap.Height),
            0, 0, bitmap.Width, bitmap.Height,
            GraphicsUnit.Pixel, attrs);

        // Restore the element bounds from the unconverted copy.
        using var inner = source.Clone(region, bitmap.PixelFormat);
        g.DrawImage(inner, region);
    }

    private static void RenderHighlightBlur(Graphics g, Bitmap bitmap, HighlightElement element)
    {
        // Blur the whole image via downsample / upsample, keeping the element region sharp.
        var region = ClampToBitmap(ToRectangle(element.Bounds), bitmap);
        if (region.Width <= 0 || region.Height <= 0)
            return;

        g.Flush();

        // Create a blurred version of the full bitmap once.
        using var source = (Bitmap)bitmap.Clone();
        // Shrinking eightfold and scaling back up with bicubic filtering smears detail across
        // about 8px blocks. For 1920x1080 the small copy is 240x135. Math.Max keeps a tiny image
        // at least 1x1.
        const int downscaleFactor = 8;
        var width = Math.Max(1, bitmap.Width / downscaleFactor);
        var height = Math.Max(1, bitmap.Height / downscaleFactor);

        using var blurred = new Bitmap(width, height);
        using (var tempG = Graphics.FromImage(blurred))
        {
            tempG.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            tempG.DrawImage(source, 0, 0, width, height);
        }

        using var upscaled = new Bitmap(bitmap.Width, bitmap.Height);
        using (var tempG = Graphics.FromImage(upscaled))
        {
            tempG.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            tempG.DrawImage(blurred, 0, 0, bitmap.Width, bitmap.Height);
        }

        // The blurred copy covers the whole image. The next step then pastes the element's region
        // back, sharp, from the copy taken before blurring.
        g.DrawImage(upscaled, 0, 0);

        // Restore the element region from the unblurred copy.
        using var inner = source.Clone(region, source.PixelFormat);
        g.DrawImage(inner, region);
    }

   /// <summary>
   /// Intersects rect with the bitmap's area. For rect (-10,20,50,30) on a 100x40 bitmap, left is
   /// 0, top 20, right 40 and bottom 40, which gives (0,20,40,20). A rect wholly outside gets zero
   /// width or height, and callers check for that before cloning, since Bitmap.Clone needs a
   /// rectangle inside the image.
   /// </summary>
   private static System.Drawing.Rectangle ClampToBitmap(System.Drawing.Rectangle rect, Bitmap bitmap)
   {
    var left = Math.Max(0, rect.X);
    var top = Math.Max(0, rect.Y);
    var right = Math.Min(bitmap.Width, rect.X + rect.Width);
    var bottom = Math.Min(bitmap.Height, rect.Y + rect.Height);
    return new System.Drawing.Rectangle(left, top, Math.Max(0, right - left), Math.Max(0, bottom - top));
   }

    private static void RenderObfuscate(Graphics g, Bitmap bitmap, ObfuscateElement element)
    {
        var rect = ToRectangle(element.Bounds);
        // A PixelSize of zero or less is treated as 1, which leaves blocks one pixel wide and so
        // does no visible pixelation.
        var pixelSize = Math.Max(1, element.PixelSize);

        // This is the same clipping ClampToBitmap does, written inline.
        var clipLeft = Math.Max(0, rect.X);
        var clipTop = Math.Max(0, rect.Y);
        var clipRight = Math.Min(bitmap.Width, rect.X + rect.Width);
        var clipBottom = Math.Min(bitmap.Height, rect.Y + rect.Height);

        var clipWidth = clipRight - clipLeft;
        var clipHeight = clipBottom - clipTop;

        if (clipWidth <= 0 || clipHeight <= 0)
            return;

        var clippedRect = new System.Drawing.Rectangle(clipLeft, clipTop, clipWidth, clipHeight);

        // Flush pending drawing to the bitmap so sampling captures the underlying screenshot.
        g.Flush();

        using var sampleRegion = bitmap.Clone(clippedRect, bitmap.PixelFormat);

        // Each output block covers about pixelSize source pixels. A 103x50 clip at PixelSize 10
        // shrinks to 10x5, so blocks come out about 10.3px wide. Math.Max keeps at least one block
        // per axis.
        var pixelatedWidth = Math.Max(1, clipWidth / pixelSize);
        var pixelatedHeight = Math.Max(1, clipHeight / pixelSize);

        using var pixelated = new Bitmap(pixelatedWidth, pixelatedHeight);
        using (var gPixel = Graphics.FromImage(pixelated))
        {
            gPixel.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
            gPixel.DrawImage(sampleRegion, 0, 0, pixelatedWidth, pixelatedHeight);
        }

        var savedInterp = g.InterpolationMode;
        var savedOffset = g.PixelOffsetMode;
        // Nearest-neighbor scaling keeps the blocks hard-edged. With PixelOffsetMode.Half, pixel
        // centers are sampled at half-pixel offsets, which keeps the edge blocks from being cut to
        // half size. Both settings go back to their saved values afterwards.
        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
        g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
        g.DrawImage(pixelated, clippedRect);
        g.InterpolationMode = savedInterp;
        g.PixelOffsetMode = savedOffset;
    }

    private static void RenderBlur(Graphics g, Bitmap bitmap, BlurElement element)
    {
        var rect = ToRectangle(element.Bounds);
        // A radius of zero or less is treated as 1. That downsamples to full size, so the region
        // is redrawn without visible blur.
        var blurRadius = Math.Max(1, element.BlurRadius);

        var clipLeft = Math.Max(0, rect.X);
        var clipTop = Math.Max(0, rect.Y);
        var clipRight = Math.Min(bitmap.Width, rect.X + rect.Width);
        var clipBottom = Math.Min(bitmap.Height, rect.Y + rect.Height);

        var clipWidth = clipRight - clipLeft;
        var clipHeight = clipBottom - clipTop;

        if (clipWidth <= 0 || clipHeight <= 0)
            return;

        var clippedRect = new System.Drawing.Rectangle(clipLeft, clipTop, clipWidth, clipHeight);

        // Flush pending drawing to the bitmap so sampling captures the underlying screenshot.
        g.Flush();

        using var sampleRegion = bitmap.Clone(clippedRect, bitmap.PixelFormat);

        // Blur strength comes from how far the region is shrunk. A 120x80 clip with radius 4 drops
        // to 30x20, and the bicubic upscale then spreads each sample over about 4px.
        var downsampledWidth = Math.Max(1, clipWidth / blurRadius);
        var downsampledHeight = Math.Max(1, clipHeight / blurRadius);

        using var downsampled = new Bitmap(downsampledWidth, downsampledHeight);
        using (var gDown = Graphics.FromImage(downsampled))
        {
            gDown.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            gDown.DrawImage(sampleRegion, 0, 0, downsampledWidth, downsampledHeight);
        }

        var savedInterp = g.InterpolationMode;
        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        g.DrawImage(downsampled, clippedRect);
        g.InterpolationMode = savedInterp;
    }

    /// <summary>
    /// A 9-character #AARRGGBB string is split by hand; for example, #80FFFF00 gives alpha 128, red
    /// 255, green 255 and blue 0. Null or empty gives Transparent. Any other text goes to
    /// ColorTranslator.FromHtml, which also reads #RRGGBB and named colors.
    /// </summary>
    private static System.Drawing.Color ParseColor(string hex)
    {
        if (string.IsNullOrEmpty(hex))
            return System.Drawing.Color.Transparent;

        if (hex.Length == 9 && hex[0] == '#')
        {
            var a = Convert.ToInt32(hex.Substring(1, 2), 16);
            var r = Convert.ToInt32(hex.Substring(3, 2), 16);
            var g = Convert.ToInt32(hex.Substring(5, 2), 16);
            var b = Convert.ToInt32(hex.Substring(7, 2), 16);
            return System.Drawing.Color.FromArgb(a, r, g, b);
        }

        return System.Drawing.ColorTranslator.FromHtml(hex);
    }

    /// <summary>
    /// The fields are copied unchanged, so a negative or oversized rect is passed on as it is. Only
    /// the pixel-reading drawers clip it to the bitmap.
    /// </summary>
    private static System.Drawing.Rectangle ToRectangle(Core.Models.ScreenRect bounds)
    {
        return new System.Drawing.Rectangle(bounds.X, bounds.Y, bounds.Width, bounds.Height);
    }
}
