/*
 * Copies a captured image to the Windows clipboard in two forms at once: the original bytes under
 * the registered "PNG" format, and a device-independent bitmap made by re-encoding those bytes as
 * .bmp. SendAsync does the conversion first. It then opens and empties the clipboard and passes
 * each copy to SetData, which moves the bytes into a movable global memory block and hands that
 * block over. Every Win32 call goes through IClipboardNative. Its default implementation forwards
 * to the P/Invoke declarations in NativeMethods, and the internal constructor lets another
 * implementation be supplied.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using ScreenshotCapture.Core.Enums;
using ScreenshotCapture.Core.Interfaces;

namespace ScreenshotCapture.Destinations.Handlers;

/// <summary>
/// Puts the image on the Windows clipboard as the registered "PNG" format and as CF_DIB, so
/// programs that read either can paste it.
/// </summary>
public sealed class ClipboardDestination : IDestinationHandler
{
    /// <summary>
    /// Standard clipboard format number for a packed DIB, which is a BITMAPINFOHEADER followed by
    /// the pixel data.
    /// </summary>
    private const uint CfDib = 8;
    /// <summary>
    /// GMEM_MOVEABLE: clipboard data lives in a movable global block, so GlobalLock is needed to
    /// get an address that can be written to.
    /// </summary>
    private const uint GmemMoveable = 0x0002;

    private readonly IClipboardNative _native;

    public ClipboardDestination()
        : this(Win32ClipboardNative.Instance)
    {
    }

    internal ClipboardDestination(IClipboardNative native)
    {
        // A null dependency fails here at construction rather than at the first clipboard call.
        _native = native ?? throw new ArgumentNullException(nameof(native));
    }

    public DestinationType Type => DestinationType.Clipboard;
    public string DisplayName => "Copy to clipboard";
    public bool IsAvailable => true;

    /// <summary>
    /// Returns true only when both formats were written; every failure is reported by an exception
    /// instead of false. The token is checked once, before any work, and is not looked at
    /// afterwards.
    /// </summary>
    public Task<bool> SendAsync(byte[] imageData, string suggestedFileName, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(imageData);
        ct.ThrowIfCancellationRequested();

        // Converted before the clipboard is opened, so it stays open only for the writes.
        var dib = ToDib(imageData);
        // The clipboard is opened with no owner window. If another program holds it, the call
        // fails at once and is not retried.
        if (!_native.OpenClipboard(IntPtr.Zero))
        {
            throw new InvalidOperationException("The clipboard is in use by another program.");
        }

        try
        {
            // Emptying removes what other programs placed there, so afterwards the clipboard holds
            // only this image's two formats.
            _native.EmptyClipboard();
            // Because "PNG" is a registered format, its number is looked up by name; the same name
            // always yields the same number.
            SetData(_native.RegisterClipboardFormat("PNG"), imageData);
            // If this second write throws, the PNG copy stays on the clipboard and the exception
            // still passes through the finally below.
            SetData(CfDib, dib);
            return Task.FromResult(true);
        }
        finally
        {
            // Runs on success and on every exception, so a failed allocation or write never leaves
            // the clipboard locked against other programs.
            _native.CloseClipboard();
        }
    }

    private void SetData(uint format, byte[] data)
    {
        // The block is exactly the size of the data; a zero handle means the allocation failed,
        // and nothing has been placed yet.
        var hMem = _native.GlobalAlloc(GmemMoveable, (nuint)data.Length);
        if (hMem == IntPtr.Zero)
        {
            throw new InvalidOperationException("Not enough memory to copy the image to the clipboard.");
        }

        // A null address skips the copy and falls through to free the block and throw.
        var target = _native.GlobalLock(hMem);
        if (target != IntPtr.Zero)
        {
            Marshal.Copy(data, 0, target, data.Length);
            // The block is unlocked before it is handed over, since the clipboard takes the
            // unlocked handle.
            _native.GlobalUnlock(hMem);
            // On success the handle belongs to the system and must not be freed.
            if (_native.SetClipboardData(format, hMem) != IntPtr.Zero)
            {
                return;
            }
        }

        // Reached when locking or SetClipboardData failed, so the block was never taken over and
        // is freed here to avoid leaking it.
        _native.GlobalFree(hMem);
        throw new InvalidOperationException("The image could not be put on the clipboard.");
    }

    /// <summary>
    /// A DIB is a .bmp file without its 14-byte BITMAPFILEHEADER.
    /// </summary>
    private static byte[] ToDib(byte[] imageData)
    {
        // Bytes that are not a readable image throw here, which happens before the clipboard is
        // opened.
        using var input = new MemoryStream(imageData);
        using var image = new Bitmap(input);
        using var bmp = new MemoryStream();
        image.Save(bmp, ImageFormat.Bmp);
        // Slicing keeps everything after the 14-byte header, so a 1,000-byte .bmp becomes a
        // 986-byte DIB that starts at its BITMAPINFOHEADER.
        return bmp.ToArray()[14..];
    }

    /// <summary>
    /// The user32/kernel32 imports behind <see cref="Win32ClipboardNative"/>.
    /// </summary>
    internal static class NativeMethods
    {
        /// <summary>
        /// SetLastError keeps the Win32 error code readable after a call, although the shown code
        /// only checks return values.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        internal static extern bool OpenClipboard(IntPtr hWndNewOwner);

        [DllImport("user32.dll", SetLastError = true)]
        internal static extern bool EmptyClipboard();

        [DllImport("user32.dll", SetLastError = true)]
        internal static extern bool CloseClipboard();

        [DllImport("user32.dll", SetLastError = true)]
        internal static extern IntPtr SetClipboardData(uint uFormat, IntPtr hMem);

        /// <summary>
        /// Unicode marshaling passes the format name as UTF-16 to the wide-character entry point.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern uint RegisterClipboardFormat(string lpszFormat);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern IntPtr GlobalAlloc(uint uFlags, nuint dwBytes);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern IntPtr GlobalLock(IntPtr hMem);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool GlobalUnlock(IntPtr hMem);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern IntPtr GlobalFree(IntPtr hMem);
    }
}

/// <summary>
/// Low-level Win32 surface used by <see cref="ClipboardDestination"/>.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class Win32ClipboardNative : IClipboardNative
{
    /// <summary>
    /// One shared, stateless instance; each member forwards straight to the matching import.
    /// </summary>
    internal static Win32ClipboardNative Instance { get; } = new();

    public bool OpenClipboard(IntPtr hWndNewOwner)
        => ClipboardDestination.NativeMethods.OpenClipboard(hWndNewOwner);

    public bool EmptyClipboard() => ClipboardDestination.NativeMethods.EmptyClipboard();
    public bool CloseClipboard() => ClipboardDestination.NativeMethods.CloseClipboard();

    public IntPtr SetClipboardData(uint uFormat, IntPtr hMem)
        => ClipboardDestination.NativeMethods.SetClipboardData(uFormat, hMem);

    public uint RegisterClipboardFormat(string lpszFormat)
        => ClipboardDestination.NativeMethods.RegisterClipboardFormat(lpszFormat);

    public IntPtr GlobalAlloc(uint uFlags, nuint dwBytes)
        => ClipboardDestination.NativeMethods.GlobalAlloc(uFlags, dwBytes);

    public IntPtr GlobalLock(IntPtr hMem) => ClipboardDestination.NativeMethods.GlobalLock(hMem);
    public bool GlobalUnlock(IntPtr hMem) => ClipboardDestination.NativeMethods.GlobalUnlock(hMem);
    public IntPtr GlobalFree(IntPtr hMem) => ClipboardDestination.NativeMethods.GlobalFree(hMem);
}

/// <summary>
/// Covers every native call ClipboardDestination makes, so the handler's logic can run against a
/// substitute instead of the real clipboard.
/// </summary>
internal interface IClipboardNative
{
    bool OpenClipboard(IntPtr hWndNewOwner);
    bool EmptyClipboard();
    bool CloseClipboard();
    IntPtr SetClipboardData(uint uFormat, IntPtr hMem);
    uint RegisterClipboardFormat(string lpszFormat);
    IntPtr GlobalAlloc(uint uFlags, nuint dwBytes);
    IntPtr GlobalLock(IntPtr hMem);
    bool GlobalUnlock(IntPtr hMem);
    IntPtr GlobalFree(IntPtr hMem);
}
