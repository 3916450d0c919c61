using System.Runtime.Versioning;

namespace ScreenshotCapture.Destinations.Handlers;

/// <summary>
/// Low-level Win32 surface used by <see cref="ClipboardDestination"/>.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class Win32ClipboardNative : IClipboardNative
{
    /// <summary>
    /// One shared instance is enough because the wrapper holds no state.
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

    /// <summary>
    /// Under Win32 rules, a handle passed successfully to SetClipboardData belongs to the system.
    /// Only free it with GlobalFree if that call fails.
    /// </summary>
    public IntPtr GlobalAlloc(uint uFlags, nuint dwBytes)
        => ClipboardDestination.NativeMethods.GlobalAlloc(uFlags, dwBytes);

    public IntPtr GlobalLock(IntPtr hMem) => ClipboardDestination.NativeMethods.GlobalLock(hMem);
    public bool GlobalUnlock(IntPtr hMem) => ClipboardDestination.NativeMethods.GlobalUnlock(hMem);
    public IntPtr GlobalFree(IntPtr hMem) => ClipboardDestination.NativeMethods.GlobalFree(hMem);
}

/// <summary>
/// Mirrors the Win32 clipboard and global-memory calls one to one, so ClipboardDestination can use
/// any implementation of this surface.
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
