/*
 * Turns dit and dah paddle states into timed key-down and key-up calls. PaddleKeyer is a
 * clock-free state machine: callers pass the current time, and it returns the time it next needs
 * Advance, or null when idle. PaddleKeyerRunner owns one PaddleKeyer and a high-priority worker
 * thread. Under one lock it stores that returned time, then wakes the worker, which sleeps and
 * spins until the time comes and calls Advance again. The key callback runs while that lock is
 * held, on the caller's thread or the worker's.
 */
namespace FT710Remote.Cw;

/// <summary>Straight and iambic paddle keyer timing state machine.</summary>
public sealed class PaddleKeyer
{
    private readonly Action<bool, double> _key;
    private Phase _phase;
    private double _phaseEnds;
    /// <summary>
    /// Latches remember a paddle pressed during an element, so a tap shorter than the element is
    /// still sent after it.
    /// </summary>
    private bool _dit, _dah, _ditLatch, _dahLatch;
    private bool _keyDown;
    /// <summary>
    /// Null means nothing has been sent since idle. With both paddles squeezed, the first element
    /// is a dit, since null is not true.
    /// </summary>
    private bool? _lastWasDit;

    public PaddleMode Mode { get; set; } = PaddleMode.IambicB;
    public PaddleKeyer(Action<bool, double> key) => _key = key;
    private int _wpm = 20;
    /// <summary>
    /// Kept to 4..60 WPM, so a unit is 300 ms down to 20 ms.
    /// </summary>
    public int Wpm { get => _wpm; set => _wpm = Math.Clamp(value, 4, 60); }
    public bool KeyDown => _keyDown;
    public bool Busy => _phase != Phase.Idle || _keyDown;
    private double UnitMs => 1200.0 / _wpm;

    public double? SetPaddles(bool dit, bool dah, double nowMs)
    {
        _dit = dit; _dah = dah;
        // In straight mode either paddle holds the key down directly, with no timing and no
        // wake-up time.
        if (Mode == PaddleMode.Straight) { SetKey(dit || dah, nowMs); return null; }
        if (_phase == Phase.Element)
        {
            // Only the opposite paddle is latched: after a dit the dah, after a dah the dit.
            // StartNext reads the latches only in IambicB.
            if (_lastWasDit == true) _dahLatch |= dah; else _ditLatch |= dit;
        }
        return Advance(nowMs);
    }

    /// <summary>
    /// Loops until a phase is still running, so one late call can end an element, its space and
    /// start the next.
    /// </summary>
    public double? Advance(double nowMs)
    {
        if (Mode == PaddleMode.Straight) return null;
        while (true)
        {
            switch (_phase)
            {
                case Phase.Idle:
                    if (!StartNext(nowMs)) return null;
                    break;
                case Phase.Element:
                    if (nowMs < _phaseEnds) return _phaseEnds;
                    // Key-up is stamped with the scheduled end rather than nowMs, so a late call
                    // does not stretch the element.
                    SetKey(false, _phaseEnds);
                    _phase = Phase.Space;
                    // The gap inside a character is one unit, 60 ms at 20 WPM.
                    _phaseEnds += UnitMs;
                    break;
                case Phase.Space:
                    if (nowMs < _phaseEnds) return _phaseEnds;
                    if (!StartNext(_phaseEnds)) { _phase = Phase.Idle; return null; }
                    break;
            }
        }
    }

    public void Reset(double nowMs) { _phase = Phase.Idle; _ditLatch = _dahLatch = false; _lastWasDit = null; SetKey(false, nowMs); }

    private bool StartNext(double atMs)
    {
        var iambic = Mode == PaddleMode.IambicB;
        var dit = _dit || (iambic && _ditLatch);
        var dah = _dah || (iambic && _dahLatch);
        _ditLatch = _dahLatch = false;
        // Squeezing both paddles alternates from the last element; one paddle alone picks its own
        // element.
        var wantsDit = dit && dah ? _lastWasDit != true : dit ? true : dah ? false : (bool?)null;
        if (wantsDit is null) { _lastWasDit = null; return false; }
        _lastWasDit = wantsDit.Value;
        // A still-held opposite paddle is latched at once, so releasing it during this element
        // still sends it next.
        if (wantsDit.Value) _dahLatch = _dah; else _ditLatch = _dit;
        SetKey(true, atMs);
        _phase = Phase.Element;
        // At 20 WPM a dit ends 60 ms after atMs and a dah 180 ms after.
        _phaseEnds = atMs + UnitMs * (wantsDit.Value ? 1 : 3);
        return true;
    }

    private void SetKey(bool down, double atMs)
    {
        if (_keyDown == down) return;
        _keyDown = down;
        _key(down, atMs);
    }

    private enum Phase { Idle, Element, Space }
}

/// <summary>
/// Runs a paddle keyer on a high-priority worker thread with 1 ms timer resolution; keyer state is
/// guarded by a lock and element ends are timed by the worker.
/// </summary>
#pragma warning disable CA1416
public sealed class PaddleKeyerRunner : IDisposable
{
    private readonly PaddleKeyer _keyer;
    private readonly object _gate = new();
    private readonly System.Diagnostics.Stopwatch _clock = System.Diagnostics.Stopwatch.StartNew();
    private readonly System.Threading.AutoResetEvent _wake = new(false);
    private readonly System.Threading.Thread _thread;
    private double? _due;
    private volatile bool _running = true;

    [System.Runtime.InteropServices.DllImport("winmm.dll")]
    private static extern uint timeBeginPeriod(uint period);
    [System.Runtime.InteropServices.DllImport("winmm.dll")]
    private static extern uint timeEndPeriod(uint period);

    public PaddleKeyerRunner(Action<bool, double> key)
    {
        _keyer = new PaddleKeyer(key);
        // Raises the system timer resolution to 1 ms so the timed waits in Run wake close to their
        // deadline; Dispose undoes it.
        timeBeginPeriod(1);
        _thread = new System.Threading.Thread(Run) { IsBackground = true, Name = "PaddleKeyer", Priority = System.Threading.ThreadPriority.Highest };
        _thread.Start();
    }

    public double NowMs => _clock.Elapsed.TotalMilliseconds;

    public PaddleMode Mode
    {
        get { lock (_gate) return _keyer.Mode; }
        // Switching mode drops any element in progress and lifts the key.
        set { lock (_gate) { _keyer.Mode = value; _keyer.Reset(NowMs); _due = null; } }
    }
    public int Wpm { get { lock (_gate) return _keyer.Wpm; } set { lock (_gate) _keyer.Wpm = value; } }
    public bool Busy { get { lock (_gate) return _keyer.Busy; } }

    public void SetPaddles(bool dit, bool dah)
    {
        lock (_gate) _due = _keyer.SetPaddles(dit, dah, NowMs);
        _wake.Set();
    }

    public void Reset()
    {
        lock (_gate) { _keyer.Reset(NowMs); _due = null; }
        _wake.Set();
    }

    private void Run()
    {
        while (_running)
        {
            double? due;
            lock (_gate) due = _due;
            if (due is null) { _wake.WaitOne(); continue; }
            var wait = due.Value - NowMs;
            // Sleeps until about 1 ms before the due time; SetPaddles or Reset can wake it early,
            // and the loop then rereads _due.
            if (wait > 1.5) { _wake.WaitOne(TimeSpan.FromMilliseconds(wait - 1)); continue; }
            while (NowMs < due.Value) System.Threading.Thread.SpinWait(50);
            lock (_gate) _due = _keyer.Advance(NowMs);
        }
    }

    public void Dispose()
    {
        _running = false;
        // Reset sets the wake event, so a worker blocked in WaitOne sees _running false and exits.
        Reset(); _thread.Join(500); timeEndPeriod(1); _wake.Dispose();
    }
}
#pragma warning restore CA1416
