/*
 * Runs ClipboardDestination against FakeClipboard, which records each native call, copies out what
 * was set, and tracks which global memory blocks were freed. A successful send opens and empties
 * the clipboard, sets the PNG bytes under the registered "PNG" format, then sets a DIB, and
 * closes. When a set fails, only that block is freed and the clipboard is still closed. When the
 * clipboard cannot be opened, the send fails with nothing written.
 */
using System.Runtime.InteropServices;
using ScreenshotCapture.Destinations.Handlers;
using Xunit;

namespace ScreenshotCapture.Tests.Destinations;

public sealed class ClipboardDestinationTests
{
    /// <summary>
    /// The id the fake returns when the "PNG" format is registered.
    /// </summary>
    private const uint PngFormat = 0xC123;
    private const uint CfDib = 8;

    [Fact]
    public async Task Send_WritesPngAndDibThenCloses()
    {
        var clipboard = new FakeClipboard();
        var png = TempSettings.Png();

        Assert.True(await new ClipboardDestination(clipboard).SendAsync(png, "x.png"));

        Assert.Equal(["Open", "Empty", $"Set {PngFormat}", $"Set {CfDib}", "Close"], clipboard.Calls);
        Assert.Equal(png, clipboard.Written[PngFormat]);
        // The DIB starts with a BITMAPINFOHEADER built from the decoded image, not with the PNG
        // bytes.
        var dib = clipboard.Written[CfDib];
        // BITMAPINFOHEADER: biSize 40, then the width and height of the 3x2 image.
        Assert.Equal((40, 3, 2), (BitConverter.ToInt32(dib, 0), BitConverter.ToInt32(dib, 4), BitConverter.ToInt32(dib, 8)));
        // After a successful set, the system owns the memory, so the destination must not free any
        // block itself.
        Assert.Empty(clipboard.Freed);
    }

    [Fact]
    public async Task FailedSet_FreesOnlyThatMemoryAndCloses()
    {
        var clipboard = new FakeClipboard { FailingFormat = CfDib };

        await Assert.ThrowsAsync<InvalidOperationException>(
            () => new ClipboardDestination(clipboard).SendAsync(TempSettings.Png(), "x.png"));

        // The PNG block was taken by the fake on its successful set; only the DIB block, whose set
        // failed, may be freed by the destination.
        Assert.Equal([clipboard.Handles[CfDib]], clipboard.Freed);
        Assert.Equal("Close", clipboard.Calls[^1]);
    }

    [Fact]
    public async Task ClipboardHeldElsewhere_IsAnErrorWithoutWrites()
    {
        var clipboard = new FakeClipboard { OpenResult = false };

        var ex = await Assert.ThrowsAsync<InvalidOperationException>(
            () => new ClipboardDestination(clipboard).SendAsync(TempSettings.Png(), "x.png"));

        Assert.Contains("in use", ex.Message);
        // If OpenClipboard fails, nothing else is called, not even CloseClipboard.
        Assert.Equal(["Open"], clipboard.Calls);
    }

    private sealed class FakeClipboard : IClipboardNative
    {
        /// <summary>
        /// Block sizes by handle, so SetClipboardData knows how many bytes to copy out.
        /// </summary>
        private readonly Dictionary<IntPtr, int> _sizes = [];

        public bool OpenResult { get; init; } = true;
        /// <summary>
        /// uint.MaxValue is never passed as a format here, so by default no set fails.
        /// </summary>
        public uint FailingFormat { get; init; } = uint.MaxValue;
        public List<string> Calls { get; } = [];
        public Dictionary<uint, byte[]> Written { get; } = [];
        public Dictionary<uint, IntPtr> Handles { get; } = [];
        public List<IntPtr> Freed { get; } = [];

        public bool OpenClipboard(IntPtr hWndNewOwner) => Record("Open", OpenResult);
        public bool EmptyClipboard() => Record("Empty", true);
        public bool CloseClipboard() => Record("Close", true);
        /// <summary>
        /// Any other format name registers as 0.
        /// </summary>
        public uint RegisterClipboardFormat(string lpszFormat) => lpszFormat == "PNG" ? PngFormat : 0;
        /// <summary>
        /// AllocHGlobal memory does not move, so the handle can serve as the locked pointer.
        /// </summary>
        public IntPtr GlobalLock(IntPtr hMem) => hMem;
        public bool GlobalUnlock(IntPtr hMem) => true;

        public IntPtr GlobalAlloc(uint uFlags, nuint dwBytes)
        {
            var hMem = Marshal.AllocHGlobal((int)dwBytes);
            _sizes[hMem] = (int)dwBytes;
            return hMem;
        }

        public IntPtr GlobalFree(IntPtr hMem)
        {
            Freed.Add(hMem);
            Marshal.FreeHGlobal(hMem);
            return IntPtr.Zero;
        }

        public IntPtr SetClipboardData(uint uFormat, IntPtr hMem)
        {
            Record($"Set {uFormat}", true);
            // The handle is recorded before the failure check, so the failure test can see which
            // block should have been freed.
            Handles[uFormat] = hMem;
            if (uFormat == FailingFormat)
            {
                // Returning zero signals failure and leaves the memory with the caller.
                return IntPtr.Zero;
            }

            // The "system" takes the memory: copy it out and release it.
            Written[uFormat] = new byte[_sizes[hMem]];
            Marshal.Copy(hMem, Written[uFormat], 0, _sizes[hMem]);
            // This block is released here, so on success the destination must not free it again.
            Marshal.FreeHGlobal(hMem);
            return hMem;
        }

        private bool Record(string call, bool result)
        {
            Calls.Add(call);
            return result;
        }
    }
}
