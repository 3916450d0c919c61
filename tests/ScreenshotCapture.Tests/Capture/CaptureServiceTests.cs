/*
 * Checks that CaptureService uses a pending region only once: with none set, CaptureRegionAsync
 * returns null; after SetPendingRegion, the first call takes the region and goes on to GDI, and
 * the next call is back to null.
 */
using ScreenshotCapture.Capture;
using ScreenshotCapture.Core.Models;
using Xunit;

namespace ScreenshotCapture.Tests.Capture;

public sealed class CaptureServiceTests
{
    [Fact]
    public async Task PendingRegion_IsCapturedOnce()
    {
        var service = new CaptureService();
        Assert.Null(await service.CaptureRegionAsync());

        service.SetPendingRegion(new ScreenRect(0, 0, 10, 10));

        // The first call takes the region to GDI, which this machine does not have.
        await Assert.ThrowsAsync<DllNotFoundException>(() => service.CaptureRegionAsync());
        // The region is used up even though the capture that took it threw.
        Assert.Null(await service.CaptureRegionAsync());
    }

    /// <summary>
    /// A zero-width region is rejected when it is set, not when it is captured.
    /// </summary>
    [Fact]
    public void EmptyPendingRegion_IsRefused()
        => Assert.Throws<ArgumentException>(() => new CaptureService().SetPendingRegion(new ScreenRect(5, 5, 0, 10)));
}
