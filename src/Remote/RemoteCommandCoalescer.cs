namespace FT710Remote.Remote;

/// <summary>
/// Slider moves to the station, newest wins: a command submitted under a key waits up to one
/// interval, and a newer one under the same key replaces it meanwhile, so a fast drag sends a
/// value each interval instead of one per pixel. Flush sends what waits at once, in the order the
/// keys first waited.
/// </summary>
internal sealed class RemoteCommandCoalescer : IDisposable
{
    private readonly TimeSpan _interval;
    private readonly ITimer _timer;
    private readonly object _gate = new();
    private readonly List<string> _order = new();
    private readonly Dictionary<string, (string Payload, Action Send)> _pending = new();
    private bool _armed, _disposed;

    /// <param name="interval">How long a value may wait; 40 ms when null.</param>
    /// <param name="time">The clock its timer runs on; the system's when null.</param>
    public RemoteCommandCoalescer(TimeSpan? interval, TimeProvider? time)
    {
        _interval = interval ?? TimeSpan.FromMilliseconds(40);
        _timer = (time ?? TimeProvider.System).CreateTimer(_ => Flush(), null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
    }

    /// <summary>Queues <paramref name="send"/> under <paramref name="key"/>; a value the same as the one already waiting changes nothing.</summary>
    public void Submit(string key, string payload, Action send)
    {
        lock (_gate)
        {
            if (_disposed) return;
            if (_pending.TryGetValue(key, out var waiting) && waiting.Payload == payload) return;
            if (!_pending.ContainsKey(key)) _order.Add(key);
            _pending[key] = (payload, send);
            if (_armed) return;
            _armed = true;
            _timer.Change(_interval, Timeout.InfiniteTimeSpan);
        }
    }

    public void Flush()
    {
        List<Action> sends;
        lock (_gate)
        {
            sends = _order.Select(key => _pending[key].Send).ToList();
            _order.Clear();
            _pending.Clear();
            _armed = false;
            _timer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        }
        foreach (var send in sends) send();
    }

    /// <summary>Drops what waits (the session is gone).</summary>
    public void Reset()
    {
        lock (_gate)
        {
            _order.Clear();
            _pending.Clear();
            _armed = false;
            _timer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        }
    }

    public void Dispose()
    {
        lock (_gate) _disposed = true;
        Reset();
        _timer.Dispose();
    }
}
