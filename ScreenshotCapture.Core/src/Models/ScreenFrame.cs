/*
 * Validates a row-padded pixel buffer against its stated size and wraps it, so later code can rely
 * on every row fitting inside the array.
 */
namespace ScreenshotCapture.Core.Models;

/// <summary>
/// One captured frame of 4-byte pixels.
/// <para>
/// The <paramref name="pixels"/> array is wrapped, not copied.
/// </para>
/// </summary>
public sealed class ScreenFrame
{
    private readonly byte[] _pixels;

    public ScreenFrame(byte[] pixels, int width, int height, int stride)
    {
        ArgumentNullException.ThrowIfNull(pixels);
        if (width <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(width), width, "Width must be positive.");
        }

        if (height <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(height), height, "Height must be positive.");
        }

        if (stride <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(stride), stride, "Stride must be positive.");
        }

        // checked makes width * 4 throw OverflowException instead of wrapping. For example, width
        // 1920 needs a stride of at least 7680, and rows may be padded beyond that.
        var minimumStride = checked(width * 4);
        if (stride < minimumStride)
        {
            throw new ArgumentOutOfRangeException(
                nameof(stride),
                stride,
                $"Stride must be at least width * 4 ({minimumStride}).");
        }

        // Widening to long keeps stride * height from overflowing before the comparison. For
        // example, stride 7680 and height 1080 require at least 8,294,400 bytes, and extra bytes
        // past that are accepted.
        var requiredLength = (long)stride * height;
        if (pixels.Length < requiredLength)
        {
            throw new ArgumentException(
                $"Pixel buffer length {pixels.Length} is shorter than stride * height ({requiredLength}).",
                nameof(pixels));
        }

        // Because the caller's array is kept, later writes to it show up through Pixels.
        _pixels = pixels;
        Width = width;
        Height = height;
        Stride = stride;
    }

    /// <summary>
    /// Read-only view of the frame.
    /// </summary>
    public ReadOnlyMemory<byte> Pixels => _pixels;

    public int Width { get; }

    public int Height { get; }

    public int Stride { get; }
}
