using ScreenshotCapture.App.Logging;
using ScreenshotCapture.Core.Enums;
using ScreenshotCapture.Core.Models;

namespace ScreenshotCapture.App.Services;

/// <summary>
/// Keeps the capture hotkeys registered with <see cref="GlobalHotkeyService"/>, each under its
/// <see cref="CaptureMode"/> name. Calls are serialised, since the settings debounce and the
/// settings window may overlap.
/// </summary>
public sealed class HotkeyRegistrar
{
    private const int ErrorHotkeyAlreadyRegistered = 1409;

    private readonly GlobalHotkeyService _service;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private Dictionary<CaptureMode, HotkeyBinding> _bindings = new();
    private Dictionary<CaptureMode, int> _failures = new();
    private bool _suspended;

    public HotkeyRegistrar(GlobalHotkeyService service)
    {
        ArgumentNullException.ThrowIfNull(service);
        _service = service;
    }

    /// <summary>The Win32 error code of each mode whose hotkey did not register last time.</summary>
    public IReadOnlyDictionary<CaptureMode, int> Failures => _failures;

    /// <summary>
    /// Replaces the registered set with the assigned bindings; returns the failures by mode.
    /// While suspended the set is only kept, and <see cref="ResumeAsync"/> registers it.
    /// </summary>
    public async Task<IReadOnlyDictionary<CaptureMode, int>> ApplyAsync(IReadOnlyDictionary<CaptureMode, HotkeyBinding> bindings)
    {
        ArgumentNullException.ThrowIfNull(bindings);

        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (!_suspended)
            {
                await UnregisterAllAsync().ConfigureAwait(false);
            }

            _bindings = bindings.Where(pair => pair.Value.IsAssigned)
                .ToDictionary(pair => pair.Key, pair => pair.Value);
            if (!_suspended)
            {
                await RegisterAllAsync().ConfigureAwait(false);
            }

            return _failures;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Unregisters the hotkeys while a shortcut is being recorded.</summary>
    public async Task SuspendAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_suspended)
            {
                return;
            }

            _suspended = true;
            await UnregisterAllAsync().ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Registers the same set again after <see cref="SuspendAsync"/>.</summary>
    public async Task ResumeAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (!_suspended)
            {
                return;
            }

            _suspended = false;
            await RegisterAllAsync().ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>The text shown after "Not active: " for a registration error code.</summary>
    public static string DescribeFailure(int code) => code switch
    {
        ErrorHotkeyAlreadyRegistered => "the shortcut is taken by another program.",
        _ => $"Windows error {code}.",
    };

    private async Task RegisterAllAsync()
    {
        var failures = new Dictionary<CaptureMode, int>();
        foreach (var (mode, binding) in _bindings)
        {
            var code = await _service.RegisterAsync(mode.ToString(), binding.Modifiers, binding.VirtualKeyCode)
                .ConfigureAwait(false);
            if (code != 0)
            {
                failures[mode] = code;
                Log.Warn($"Hotkey {binding} for {mode} not registered: {DescribeFailure(code)}");
            }
        }

        _failures = failures;
    }

    private async Task UnregisterAllAsync()
    {
        foreach (var mode in _bindings.Keys)
        {
            await _service.UnregisterAsync(mode.ToString()).ConfigureAwait(false);
        }
    }
}
