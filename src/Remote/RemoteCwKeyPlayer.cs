using System.Diagnostics;
using FT710Remote.Protocol;

namespace FT710Remote.Remote;

/// <summary>
/// Plays a remote straight key or paddle on the station's key, keeping the operator's timing.
/// Each burst of key events is anchored on its first event: an event sent AtMs after the burst's
/// start is keyed AtMs after the anchor, and the anchor lies DelayMs after the first event
/// arrives, so network jitter up to DelayMs does not bend the Morse. A burst is refused when the
/// station may not key; while keyed, a remote that goes quiet (no event or keepalive) releases the
/// key; a burst ends a short while after its last key-up, and RTS PTT, when the station uses it,
/// is held for the burst.
/// </summary>
internal sealed class RemoteCwKeyPlayer : IDisposable
{
    /// <summary>A held key with nothing heard from the remote for this long is released.</summary>
    internal const double SilenceMs = 1000;
    /// <summary>A burst ends this long after its last key-up.</summary>
    internal const double HangMs = 800;

    private readonly Action<bool> _key;
    private readonly Func<bool> _allowed;
    private readonly Func<bool?> _startPtt;
    private readonly Action _stopPtt;
    private readonly Action<string> _log;
    private readonly bool _logEvents;
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly object _gate = new();
    private readonly Queue<(double DueMs, bool Down)> _events = new();
    private readonly AutoResetEvent _wake = new(false);
    private readonly Thread _thread;
    private volatile bool _disposed;
    private long _burst = -1, _refusedBurst = -1;
    private int _lastSequence = -1;
    private double _anchorMs, _heardMs, _keyUpMs;
    private bool _keyDown, _pttHeld, _active;

    /// <param name="key">Keys the radio (true down).</param>
    /// <param name="allowed">Whether the station may key now.</param>
    /// <param name="startPtt">Raises RTS PTT: null when not used, false when wanted but unavailable.</param>
    /// <param name="logEvents">Logs each burst and each late event as well as refusals.</param>
    public RemoteCwKeyPlayer(Action<bool> key, Func<bool> allowed, Func<bool?> startPtt, Action stopPtt,
        Action<string> log, bool logEvents)
    {
        _key = key;
        _allowed = allowed;
        _startPtt = startPtt;
        _stopPtt = stopPtt;
        _log = log;
        _logEvents = logEvents;
        _thread = new Thread(Run) { IsBackground = true, Name = "remote-cw-key", Priority = ThreadPriority.AboveNormal };
        _thread.Start();
    }

    /// <summary>The player's own clock, in milliseconds.</summary>
    public double NowMs => _clock.Elapsed.TotalMilliseconds;

    /// <summary>A burst is being played (key down, events waiting, or its hang time not over).</summary>
    public bool Active { get { lock (_gate) return _active; } }

    public void Accept(CwKeyMessage key, double nowMs)
    {
        lock (_gate)
        {
            if (key.Burst == _refusedBurst) return;
            if (key.Burst != _burst)
            {
                EndBurst(null);
                if (!_allowed())
                {
                    _refusedBurst = key.Burst;
                    _log($"remote key burst {key.Burst} refused: the station can't key now");
                    return;
                }
                var ptt = _startPtt();
                if (ptt == false)
                {
                    _refusedBurst = key.Burst;
                    _log($"remote key burst {key.Burst} refused: RTS PTT is unavailable");
                    return;
                }
                _pttHeld = ptt == true;
                _burst = key.Burst;
                _lastSequence = -1;
                _anchorMs = nowMs + key.DelayMs - key.AtMs;
                _active = true;
                if (_logEvents) _log($"remote key burst {key.Burst} starts, delay {key.DelayMs} ms");
            }
            // Events can only come in order on the socket; a repeat is dropped.
            if (key.Sequence <= _lastSequence) return;
            _lastSequence = key.Sequence;
            _heardMs = nowMs;
            if (key.Keepalive) return;
            var due = _anchorMs + key.AtMs;
            if (_logEvents && due < nowMs) _log($"remote key event {key.Sequence} late by {nowMs - due:F0} ms");
            _events.Enqueue((due, key.Down));
        }
        _wake.Set();
    }

    /// <summary>Key up, PTT released, and the rest of this burst dropped.</summary>
    public void Stop(string reason)
    {
        lock (_gate)
        {
            if (!_active) return;
            _refusedBurst = _burst;
            EndBurst(reason);
        }
    }

    private void Run()
    {
        while (!_disposed)
        {
            var wait = 50.0;
            lock (_gate)
            {
                var now = NowMs;
                if (_events.TryPeek(out var next))
                {
                    if (next.DueMs <= now)
                    {
                        _events.Dequeue();
                        Key(next.Down, now);
                        continue;
                    }
                    wait = Math.Min(wait, next.DueMs - now);
                }
                else if (_active && _keyDown && now - _heardMs > SilenceMs)
                {
                    _refusedBurst = _burst;
                    EndBurst("the remote key went quiet");
                }
                else if (_active && !_keyDown && now - Math.Max(_keyUpMs, _heardMs) > HangMs)
                    EndBurst(null);
            }
            _wake.WaitOne(TimeSpan.FromMilliseconds(Math.Max(1, wait)));
        }
    }

    private void Key(bool down, double now)
    {
        if (down == _keyDown) return;
        if (down && !_allowed())
        {
            _refusedBurst = _burst;
            EndBurst("the station can't key now");
            return;
        }
        try { _key(down); }
        catch (Exception ex)
        {
            _refusedBurst = _burst;
            EndBurst(ex.Message);
            return;
        }
        _keyDown = down;
        if (!down) _keyUpMs = now;
    }

    /// <summary>Under the gate: ends the current burst, key and PTT up.</summary>
    private void EndBurst(string? reason)
    {
        if (!_active) return;
        _events.Clear();
        if (_keyDown)
        {
            try { _key(false); } catch { /* the radio may already be gone */ }
            _keyDown = false;
        }
        if (_pttHeld) _stopPtt();
        _pttHeld = false;
        _active = false;
        if (reason is not null) _log($"remote key burst {_burst} stopped: {reason}");
        else if (_logEvents) _log($"remote key burst {_burst} ends");
    }

    public void Dispose()
    {
        Stop("closed");
        _disposed = true;
        _wake.Set();
        _thread.Join(1000);
        _wake.Dispose();
    }
}
