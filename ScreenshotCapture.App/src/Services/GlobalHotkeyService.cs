using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using ScreenshotCapture.App.Logging;
using ScreenshotCapture.Core.Enums;

namespace ScreenshotCapture.App.Services;

/// <summary>
/// System-wide hotkeys. A hidden message-only window on its own thread receives WM_HOTKEY;
/// hotkeys are registered by name on that thread, as RegisterHotKey requires.
/// </summary>
public sealed class GlobalHotkeyService : IDisposable
{
    private const uint WmHotkey = 0x0312;
    /// <summary>Wakes the message loop to run the queued registration work.</summary>
    private const uint WmApp = 0x8000;
    private const nint HwndMessage = -3;
    private const int ErrorInvalidWindowHandle = 1400;

    private readonly Thread _thread;
    private readonly ConcurrentQueue<Action> _work = new();
    /// <summary>Hotkey ids by name; used only on the window's thread.</summary>
    private readonly Dictionary<string, int> _ids = new(StringComparer.Ordinal);
    private nint _hwnd;
    private int _nextId;
    private bool _disposed;

    /// <summary>Raised on the window's thread when a registered hotkey is pressed.</summary>
    public event EventHandler<HotkeyPressedEventArgs>? HotkeyPressed;

    /// <summary>Starts the window thread and waits until its window exists (or failed).</summary>
    public GlobalHotkeyService()
    {
        using var created = new ManualResetEventSlim();
        _thread = new Thread(() => RunMessageLoop(created))
        {
            IsBackground = true,
            Name = "GlobalHotkeyService",
        };
        _thread.Start();
        created.Wait();
    }

    /// <summary>True when the hidden window was created and hotkeys can be registered.</summary>
    public bool IsReady => _hwnd != nint.Zero;

    /// <summary>
    /// Registers a hotkey under <paramref name="name"/>, replacing one of the same name.
    /// Returns 0, or the Win32 error code.
    /// </summary>
    public Task<int> RegisterAsync(string name, HotkeyModifiers modifiers, int virtualKeyCode)
    {
        ArgumentNullException.ThrowIfNull(name);
        return InvokeAsync(() =>
        {
            UnregisterCore(name);
            var id = ++_nextId;
            if (!RegisterHotKey(_hwnd, id, (uint)modifiers, (uint)virtualKeyCode))
            {
                return Marshal.GetLastPInvokeError();
            }

            _ids[name] = id;
            return 0;
        });
    }

    /// <summary>Unregisters the hotkey of that name, if any. Returns 0, or the Win32 error code.</summary>
    public Task<int> UnregisterAsync(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        return InvokeAsync(() => UnregisterCore(name));
    }

    /// <summary>Unregisters every hotkey, destroys the window and ends its thread.</summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        if (!IsReady)
        {
            return;
        }

        _work.Enqueue(() =>
        {
            foreach (var id in _ids.Values)
            {
                UnregisterHotKey(_hwnd, id);
            }

            _ids.Clear();
            DestroyWindow(_hwnd);
            PostQuitMessage(0);
        });
        if (PostMessage(_hwnd, WmApp, nint.Zero, nint.Zero))
        {
            _thread.Join();
        }
    }

    private void RunMessageLoop(ManualResetEventSlim created)
    {
        // "Message" is the system class for message-only windows, so no class is registered.
        _hwnd = CreateWindowEx(0, "Message", "ScreenshotCapture.Hotkeys", 0, 0, 0, 0, 0,
            HwndMessage, nint.Zero, nint.Zero, nint.Zero);
        var error = Marshal.GetLastPInvokeError();
        created.Set();
        if (_hwnd == nint.Zero)
        {
            Log.Error($"Hotkey window could not be created (Win32 error {error})");
            return;
        }

        while (GetMessage(out var msg, nint.Zero, 0, 0) > 0)
        {
            if (msg.Message == WmHotkey)
            {
                OnHotkey((int)msg.WParam);
            }
            else if (msg.Message == WmApp)
            {
                while (_work.TryDequeue(out var work))
                {
                    work();
                }
            }
            else
            {
                TranslateMessage(ref msg);
                DispatchMessage(ref msg);
            }
        }
    }

    private void OnHotkey(int id)
    {
        foreach (var (name, registeredId) in _ids)
        {
            if (registeredId == id)
            {
                HotkeyPressed?.Invoke(this, new HotkeyPressedEventArgs(name));
                return;
            }
        }
    }

    private int UnregisterCore(string name)
    {
        if (!_ids.Remove(name, out var id))
        {
            return 0;
        }

        return UnregisterHotKey(_hwnd, id) ? 0 : Marshal.GetLastPInvokeError();
    }

    /// <summary>Runs <paramref name="work"/> on the window's thread.</summary>
    private Task<int> InvokeAsync(Func<int> work)
    {
        // A zero handle would post to the calling thread instead, where nothing runs the work.
        if (!IsReady)
        {
            return Task.FromResult(ErrorInvalidWindowHandle);
        }

        var result = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
        _work.Enqueue(() =>
        {
            try
            {
                result.TrySetResult(work());
            }
            catch (Exception ex)
            {
                result.TrySetException(ex);
            }
        });
        // A destroyed window (after Dispose) takes no posts: the post's error is the result.
        if (!PostMessage(_hwnd, WmApp, nint.Zero, nint.Zero))
        {
            result.TrySetResult(Marshal.GetLastPInvokeError());
        }

        return result.Task;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Msg
    {
        public nint Hwnd;
        public uint Message;
        public nint WParam;
        public nint LParam;
        public uint Time;
        public int PointX;
        public int PointY;
        public uint Private;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "CreateWindowExW")]
    private static extern nint CreateWindowEx(uint exStyle, string className, string windowName, uint style,
        int x, int y, int width, int height, nint parent, nint menu, nint instance, nint param);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool DestroyWindow(nint hWnd);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool RegisterHotKey(nint hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool UnregisterHotKey(nint hWnd, int id);

    [DllImport("user32.dll", EntryPoint = "GetMessageW")]
    private static extern int GetMessage(out Msg msg, nint hWnd, uint filterMin, uint filterMax);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool TranslateMessage(ref Msg msg);

    [DllImport("user32.dll", EntryPoint = "DispatchMessageW")]
    private static extern nint DispatchMessage(ref Msg msg);

    [DllImport("user32.dll", SetLastError = true, EntryPoint = "PostMessageW")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool PostMessage(nint hWnd, uint msg, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    private static extern void PostQuitMessage(int exitCode);
}
