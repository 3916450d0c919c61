/*
 * Checks that ViewportFit.ComputeZoom fits the image to the viewport without enlarging it and
 * never goes below 0.1. For example, 800/1600 = 0.5 and 600/900 ≈ 0.67, so the smaller value 0.5
 * wins; 100/5000 = 0.02 is raised to 0.1; and a zero-width viewport gives 1.0.
 */
using ScreenshotCapture.Core.Models;
using Xunit;

namespace ScreenshotCapture.Tests.Core;

public sealed class ViewportFitTests
{
    [Theory]
    [InlineData(800, 600, 1600, 900, 0.5)]
    [InlineData(800, 600, 400, 300, 1.0)]
    [InlineData(100, 100, 5000, 5000, 0.1)]
    [InlineData(0, 600, 400, 300, 1.0)]
    public void ComputeZoomFitsWithoutEnlargingAndNeverBelowMinZoom(
        double viewportWidth, double viewportHeight, int imageWidth, int imageHeight, double expected) =>
        Assert.Equal(expected, ViewportFit.ComputeZoom(viewportWidth, viewportHeight, imageWidth, imageHeight), 10);
}
