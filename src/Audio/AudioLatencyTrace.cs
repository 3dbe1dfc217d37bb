using System.Diagnostics;
using FT710Remote.Infrastructure;

namespace FT710Remote.Audio;

/// <summary>
/// Latency figures of one audio path (milliseconds, and whether the reader ran dry), summed up
/// every 5 s into the remote timing trace. Does nothing unless that trace is on.
/// </summary>
public sealed class AudioLatencyTrace
{
    private static readonly long Period = Stopwatch.Frequency * 5;

    private readonly string _name;
    private readonly object _gate = new();
    private long _windowStart = Stopwatch.GetTimestamp();
    private long _count, _dry;
    private double _sum, _min = double.MaxValue, _max = double.MinValue;

    public AudioLatencyTrace(string name) => _name = name;

    public void Sample(double milliseconds, bool dry = false)
    {
        if (!RemoteTimingTrace.Enabled) return;
        string line;
        lock (_gate)
        {
            _count++;
            _sum += milliseconds;
            _min = Math.Min(_min, milliseconds);
            _max = Math.Max(_max, milliseconds);
            if (dry) _dry++;
            var now = Stopwatch.GetTimestamp();
            if (now - _windowStart < Period) return;
            line = $"{_name}: {_count} samples, min {_min:F1} ms, mean {_sum / _count:F1} ms, max {_max:F1} ms, dry {_dry}";
            _windowStart = now;
            _count = _dry = 0;
            _sum = 0;
            _min = double.MaxValue;
            _max = double.MinValue;
        }
        RemoteTimingTrace.Log("audio", line);
    }

    /// <summary>Starts a new window, forgetting what was sampled so far.</summary>
    public void Reset()
    {
        lock (_gate) ClearWindow();
    }

    /// <summary>Logs the window so far, tagged with why it ends (such as the end of an over), and starts a new one.</summary>
    public void Flush(string reason)
    {
        if (!RemoteTimingTrace.Enabled) return;
        string line;
        lock (_gate)
        {
            if (_count == 0) return;
            line = $"{_name} ({reason}): {_count} samples, min {_min:F1} ms, mean {_sum / _count:F1} ms, max {_max:F1} ms, dry {_dry}";
            ClearWindow();
        }
        RemoteTimingTrace.Log("audio", line);
    }

    private void ClearWindow()
    {
        _windowStart = Stopwatch.GetTimestamp();
        _count = _dry = 0;
        _sum = 0;
        _min = double.MaxValue;
        _max = double.MinValue;
    }
}
