/*
 * Immutable record pairing a window handle with its visible screen bounds and title.
 */
using ScreenshotCapture.Core.Models;

namespace ScreenshotCapture.Capture;

public sealed record WindowInfo(nint Handle, ScreenRect Bounds, string Title);
