using System.Drawing;
using System.Drawing.Imaging;

namespace ScreenshotCapture.App.Services;

/// <summary>
/// Re-encodes a PNG for the file type it is saved as.
/// </summary>
internal static class ImageFileEncoder
{
    /// <summary>
    /// The PNG encoded for <paramref name="extension"/> (with or without its dot): jpg/jpeg at
    /// <paramref name="jpegQuality"/>, bmp, gif or tif/tiff. png and unknown extensions return
    /// the PNG unchanged.
    /// </summary>
    public static byte[] Encode(byte[] png, string extension, int jpegQuality)
    {
        ArgumentNullException.ThrowIfNull(png);
        ArgumentNullException.ThrowIfNull(extension);

        ImageFormat? format = extension.TrimStart('.').ToLowerInvariant() switch
        {
            "jpg" or "jpeg" => ImageFormat.Jpeg,
            "bmp" => ImageFormat.Bmp,
            "gif" => ImageFormat.Gif,
            "tif" or "tiff" => ImageFormat.Tiff,
            _ => null,
        };
        if (format is null)
        {
            return png;
        }

        using var input = new MemoryStream(png);
        using var image = Image.FromStream(input);
        using var output = new MemoryStream();
        if (format.Equals(ImageFormat.Jpeg))
        {
            var codec = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
            using var parameters = new EncoderParameters(1);
            parameters.Param[0] = new EncoderParameter(Encoder.Quality, (long)jpegQuality);
            image.Save(output, codec, parameters);
        }
        else
        {
            image.Save(output, format);
        }

        return output.ToArray();
    }
}
