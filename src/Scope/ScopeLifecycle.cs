using System;
using System.Threading;

namespace FT710Remote.Scope;

/// <summary>
/// Owns the scope reader: starts it, forwards its frames and status, and restarts it when it
/// stops or falls silent. A watchdog checks every restartDelay; a reader that is not streaming,
/// or has sent no frame for stallTimeout, is replaced by a new one from the factory, at most
/// maxAutoRestarts times in a row. A frame clears that count, and RestartManual always tries.
/// Silence while PTT is down is not a stall: the radio may pause the stream while transmitting.
/// </summary>
internal sealed class ScopeLifecycle : IDisposable
{
    private static readonly TimeSpan DefaultRestartDelay = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan DefaultStallTimeout = TimeSpan.FromSeconds(10);

    private readonly Func<IScopeReader> _readerFactory;
    private readonly Func<bool>? _deviceAvailable;
    private readonly TimeSpan _restartDelay;
    private readonly int _maxAutoRestarts;
    private readonly long _stallTicks;
    private readonly Func<bool> _isPtt;
    private readonly object _gate = new();
    private IScopeReader? _reader;
    private Timer? _watchdog;
    private int _autoRestarts;
    private long _frames;
    private long _lastFrameTicks;
    private string _status = "idle";
    private bool _disposed;

    public event Action<ScopeFrameData>? FrameReady;
    public event Action<string>? StatusChanged;

    /// <param name="readerFactory">Makes a new reader for each start.</param>
    /// <param name="deviceAvailable">Checked before each start; null means always try.</param>
    /// <param name="restartDelay">Watchdog period, the wait before an automatic restart; null means 2 s.</param>
    /// <param name="maxAutoRestarts">Automatic restarts in a row before the watchdog gives up.</param>
    /// <param name="stallTimeout">Time without frames that counts as a stall; null means 10 s.</param>
    /// <param name="isPtt">True while transmitting.</param>
    public ScopeLifecycle(Func<IScopeReader> readerFactory, Func<bool>? deviceAvailable,
        TimeSpan? restartDelay, int maxAutoRestarts, TimeSpan? stallTimeout, Func<bool> isPtt)
    {
        _readerFactory = readerFactory;
        _deviceAvailable = deviceAvailable;
        _restartDelay = restartDelay ?? DefaultRestartDelay;
        _maxAutoRestarts = maxAutoRestarts;
        _stallTicks = (stallTimeout ?? DefaultStallTimeout).Ticks;
        _isPtt = isPtt;
    }

    /// <summary>Running, status text, frames received since this lifecycle began.</summary>
    public (bool, string, long) Health =>
        (_reader?.IsStreaming == true, _status, Interlocked.Read(ref _frames));

    public void Start() => Restart();

    public bool RestartManual() => Restart();

    private bool Restart()
    {
        bool started;
        lock (_gate)
        {
            if (_disposed) return false;
            _autoRestarts = 0;
            started = StartReader();
            _watchdog ??= new Timer(_ => Check(), null, _restartDelay, _restartDelay);
        }
        Publish();
        return started;
    }

    // Called under _gate. The old reader is unhooked before it stops, so its last frames are not
    // forwarded after the new one starts.
    private bool StartReader()
    {
        StopReader();
        Interlocked.Exchange(ref _lastFrameTicks, DateTime.UtcNow.Ticks);
        if (_deviceAvailable?.Invoke() == false) return false;
        var reader = _readerFactory();
        reader.FrameReady += OnFrame;
        _reader = reader;
        return reader.Start();
    }

    private void StopReader()
    {
        var reader = _reader;
        if (reader is null) return;
        reader.FrameReady -= OnFrame;
        reader.Dispose();
        _reader = null;
    }

    private void OnFrame(ScopeFrameData frame)
    {
        Interlocked.Increment(ref _frames);
        Interlocked.Exchange(ref _lastFrameTicks, DateTime.UtcNow.Ticks);
        Volatile.Write(ref _autoRestarts, 0);
        FrameReady?.Invoke(frame);
    }

    private void Check()
    {
        lock (_gate)
        {
            if (_disposed) return;
            var now = DateTime.UtcNow.Ticks;
            if (_isPtt()) Interlocked.Exchange(ref _lastFrameTicks, now);
            bool stalled = _reader?.IsStreaming != true || now - Interlocked.Read(ref _lastFrameTicks) > _stallTicks;
            if (stalled && _autoRestarts < _maxAutoRestarts)
            {
                _autoRestarts++;
                StartReader();
            }
        }
        Publish();
    }

    // Status follows the reader's own text; with no reader the device check failed.
    private void Publish()
    {
        string status;
        lock (_gate)
        {
            status = _reader?.Status ?? "scope device not found";
            if (_disposed || status == _status) return;
            _status = status;
        }
        StatusChanged?.Invoke(status);
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _disposed = true;
            _watchdog?.Dispose();
            StopReader();
        }
    }
}
