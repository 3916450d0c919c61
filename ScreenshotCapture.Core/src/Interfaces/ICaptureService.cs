/*
 * Declares the capture operations. Region and last-region captures can give null, while the
 * window, fullscreen and frame captures return non-nullable results; pending and last regions are
 * set by separate calls.
 */
using ScreenshotCapture.Core.Models;

namespace ScreenshotCapture.Core.Interfaces;

public interface ICaptureService
{
    void SetPendingRegion(ScreenRect region);

    void ClearPendingRegion();

    Task<CaptureResult?> CaptureRegionAsync(CancellationToken ct = default);

    Task<CaptureResult> CaptureWindowAsync(nint windowHandle, CancellationToken ct = default);

    Task<CaptureResult> CaptureFullscreenAsync(CancellationToken ct = default);

    Task<ScreenFrame> CaptureVirtualScreenFrameAsync(CancellationToken ct = default);

    void RememberLastRegion(ScreenRect region);

    Task<CaptureResult?> CaptureLastRegionAsync(CancellationToken ct = default);
}
