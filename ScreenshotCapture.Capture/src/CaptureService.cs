/*
 * Turns capture requests into CaptureResult values by running ScreenCapture work on the thread
 * pool. A region is staged with SetPendingRegion and consumed once by CaptureRegionAsync. A
 * successful region capture also records that region as the last region, which
 * CaptureLastRegionAsync can capture again; RememberLastRegion can set the last region directly.
 * The pending and last regions are shared mutable state guarded by a single lock. Each async
 * method checks cancellation before scheduling and again inside the worker.
 */
using ScreenshotCapture.Core.Enums;
using ScreenshotCapture.Core.Interfaces;
using ScreenshotCapture.Core.Models;

namespace ScreenshotCapture.Capture;

public sealed class CaptureService : ICaptureService
{
    /// <summary>
    /// Guards both _pendingRegion and _lastRegion, since setters and capture methods may run on
    /// different threads.
    /// </summary>
    private readonly object _lock = new();
    private ScreenRect? _pendingRegion;
    private ScreenRect? _lastRegion;

    public void SetPendingRegion(ScreenRect region)
    {
        if (region.IsEmpty)
            throw new ArgumentException("Pending region must have non-zero area.", nameof(region));

        lock (_lock)
            _pendingRegion = region;
    }

    public void ClearPendingRegion()
    {
        lock (_lock)
            _pendingRegion = null;
    }

    public Task<CaptureResult?> CaptureRegionAsync(CancellationToken ct = default)
    {
        ScreenRect? region;
        ct.ThrowIfCancellationRequested();
        lock (_lock)
        {
            // Taking and clearing the region under one lock means each staged region feeds at most
            // one capture; a second call without a new SetPendingRegion returns null.
            region = _pendingRegion;
            _pendingRegion = null;
        }
        // A missing region yields a null result rather than an exception, so callers must handle
        // null.
        if (region is null || region.Value.IsEmpty)
            return Task.FromResult<CaptureResult?>(null);
        // Passing ct to Task.Run cancels the task without running the delegate if cancellation
        // arrives before it starts.
        return Task.Run<CaptureResult?>(() =>
        {
            ct.ThrowIfCancellationRequested();
            var (data, w, h) = ScreenCapture.CaptureRect(region.Value);
            // The last region is recorded only after CaptureRect returns, so a failed capture
            // keeps the previous last region.
            lock (_lock)
                _lastRegion = region.Value;
            return new CaptureResult
            {
                ImageData = data,
                Width = w,
                Height = h,
                Mode = CaptureMode.Region,
                CaptureRegion = region.Value
            };
        }, ct);
    }

    public Task<CaptureResult> CaptureWindowAsync(nint windowHandle, CancellationToken ct = default)
    {
        if (windowHandle == nint.Zero)
            throw new ArgumentException("Window handle must not be zero.", nameof(windowHandle));
        ct.ThrowIfCancellationRequested();

        return Task.Run<CaptureResult>(() =>
        {
            ct.ThrowIfCancellationRequested();
            var (data, w, h, title) = ScreenCapture.CaptureWindow(windowHandle);
            return new CaptureResult
            {
                ImageData = data,
                Width = w,
                Height = h,
                Mode = CaptureMode.Window,
                WindowTitle = title,
                CaptureRegion = new ScreenRect(0, 0, w, h)
            };
        }, ct);
    }

    public Task<CaptureResult> CaptureFullscreenAsync(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();

        return Task.Run<CaptureResult>(() =>
        {
            ct.ThrowIfCancellationRequested();
            var (data, w, h) = ScreenCapture.CaptureVirtualScreen();
            return new CaptureResult
            {
                ImageData = data,
                Width = w,
                Height = h,
                Mode = CaptureMode.Fullscreen,
                CaptureRegion = new ScreenRect(0, 0, w, h)
            };
        }, ct);
    }

    /// <summary>Capturing the full virtual screen and returning its raw BGRA frame without PNG encoding.</summary>
    public Task<ScreenFrame> CaptureVirtualScreenFrameAsync(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();

        return Task.Run(() =>
        {
            ct.ThrowIfCancellationRequested();
            return ScreenCapture.CaptureVirtualScreenFrame();
        }, ct);
    }

    public void RememberLastRegion(ScreenRect region)
    {
        if (region.IsEmpty)
            throw new ArgumentException("Last region must have non-zero area.", nameof(region));
        lock (_lock)
            _lastRegion = region;
    }

    public Task<CaptureResult?> CaptureLastRegionAsync(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        ScreenRect? region;
        // Only reads _lastRegion and does not clear it, so the same region can be captured
        // repeatedly.
        lock (_lock)
            region = _lastRegion;
        if (region is null || region.Value.IsEmpty)
            return Task.FromResult<CaptureResult?>(null);
        var r = region.Value;
        return Task.Run<CaptureResult?>(() =>
        {
            ct.ThrowIfCancellationRequested();
            var (data, w, h) = ScreenCapture.CaptureRect(r);
            return new CaptureResult
            {
                ImageData = data,
                Width = w,
                Height = h,
                Mode = CaptureMode.LastRegion,
                CaptureRegion = r
            };
        }, ct);
    }
}
