using System.Drawing;
using System.Drawing.Text;
using ScreenshotCapture.Editor.Elements;

namespace ScreenshotCapture.Editor.Rendering;

public static class TextLayout
{
    /// <summary>
    /// Conversion factor from points (72 per inch) to pixels at 96 dpi, so a 12pt font is 16px.
    /// </summary>
    public const double PointToPixel = 96.0 / 72.0;

    /// <summary>
    /// Single source of truth for the string format shared by the renderer and <see cref="Measure"/>,
    /// so measuring always matches drawing.
    /// </summary>
    internal static StringFormat CreateFormat()
    {
        // GenericTypographic drops the default padding around the text, so the measured box fits
        // the glyphs drawn at the same origin.
        var format = new StringFormat(StringFormat.GenericTypographic);
        // Without MeasureTrailingSpaces, trailing spaces would measure as zero width; NoWrap keeps
        // the int.MaxValue width from wrapping anything.
        format.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoWrap;
        return format;
    }

    internal static Font CreateFont(TextElement element)
    {
        var style = FontStyle.Regular;
        if (element.Bold) style |= FontStyle.Bold;
        if (element.Italic) style |= FontStyle.Italic;

        // Font size is stored in points and converted to pixels here, so measuring and drawing use
        // the same pixel size.
        return new Font(element.FontFamily, (float)(element.FontSize * PointToPixel), style, GraphicsUnit.Pixel);
    }

    /// <summary>
    /// Measures a text string in pixels, matching <see cref="CreateFont"/> exactly.
    /// </summary>
    public static (int Width, int Height) Measure(TextElement element)
    {
        var text = element.Text;
        // Empty text or a trailing newline is padded with a space so the last line is measured.
        if (text.Length == 0 || text.EndsWith('\n') || text.EndsWith('\r'))
            text += " ";

        // A 1x1 bitmap is only there to provide a Graphics context with the same rendering hint as
        // the drawing code.
        using var bitmap = new Bitmap(1, 1);
        using var measure = Graphics.FromImage(bitmap);
        measure.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;

        using var font = CreateFont(element);
        using var format = CreateFormat();

        var size = measure.MeasureString(text, font, int.MaxValue, format);

        // Round up, with one extra pixel of width.
        var width = (int)Math.Ceiling(size.Width) + 1;
        var height = (int)Math.Ceiling(size.Height);

        return (width, height);
    }
}
