using System.Diagnostics;
using System.Text;
using ScreenshotCapture.Core.Enums;

namespace ScreenshotCapture.App;

/// <summary>
/// Records how long after the request each stage of one capture was reached, for a single log
/// line.
/// </summary>
internal sealed class CaptureTiming
{
    private readonly CaptureMode _mode;
    private readonly Stopwatch _sinceRequest = Stopwatch.StartNew();
    private readonly List<(string Stage, long Milliseconds)> _marks = new();
    private readonly object _lock = new();

    public CaptureTiming(CaptureMode mode)
    {
        _mode = mode;
    }

    /// <summary>Records the time since the request under the stage name.</summary>
    public void Mark(string stage)
    {
        lock (_lock)
        {
            _marks.Add((stage, _sinceRequest.ElapsedMilliseconds));
        }
    }

    /// <summary>
    /// The log line, e.g. "Capture timing: mode=Region request_received=0ms gate_admitted=2ms".
    /// </summary>
    public string Complete()
    {
        var line = new StringBuilder($"Capture timing: mode={_mode}");
        lock (_lock)
        {
            foreach (var (stage, milliseconds) in _marks)
            {
                line.Append($" {stage}={milliseconds}ms");
            }
        }

        return line.ToString();
    }
}
