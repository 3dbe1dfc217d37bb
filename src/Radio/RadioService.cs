/*
 * Keeps a live RadioState for one radio over a CAT transport and publishes cloned snapshots
 * through StateChanged. Connect probes the port, wraps the transport in a CatBroker, reads every
 * setting once, applies receive defaults and starts a background poll thread. That thread cycles
 * power, PTT, meters and slower settings while UI calls and external broker clients write commands
 * on their own threads. All wire traffic runs under one command lock; non-poll callers raise a
 * pending counter so poll reads back off, and generation counters discard poll replies that raced
 * with a write. Slider, passband, pan and tune requests are coalesced by small worker tasks that
 * write only the latest value, and transmit is shared between the app and external clients through
 * an ownership set with polled release confirmation.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using FT710Remote.Audio;
using FT710Remote.Cat;
using FT710Remote.Infrastructure;
using FT710Remote.Scope;

namespace FT710Remote.Radio;

/// <summary>Talks CAT to the radio on a background thread.</summary>
public sealed class RadioService : IRadioSession, IExternalCatEndpoint
{
    /// <summary>
    /// Replaced by a fresh instance on every Connect. Workers that captured an older instance
    /// compare by reference and drop requests made before a reconnect.
    /// </summary>
    public RadioState State { get; private set; } = new();
    public event Action<RadioState>? StateChanged;
    internal event Action? TxMetersChanged;
    public event Action<ScopeFrameData>? ScopeFrame;
    public event Action<ScopeFrameData>? TransmitScopeFrame;
    public event Action<CatTransaction>? CatTransactionCompleted;
    public event Action<string, string>? RadioIdentified;

    // Scope stream lifecycle; its frames are forwarded through ScopeFrame / TransmitScopeFrame.
    ScopeLifecycle? _scope;
    private readonly Func<IScopeReader> _scopeReaderFactory;
    private readonly Func<bool>? _scopeDeviceAvailable;
    private bool _servicingTxMeters;

    private ITransport? _tp;
    private ITransport? _cwKeyingTransport;
    private readonly Func<string, int, ITransport> _serialTransportFactory;
    private readonly Func<string, ITransport> _cwKeyingTransportFactory;
    private readonly Func<ITransport> _mockTransportFactory;
    private readonly Func<List<ComPortInfo>> _portDiscovery;
    private string? _cwKeyingPortName;
    private string _cwKeyingStatus = "CW KEYING PORT NOT SELECTED";
    private readonly AutoResetEvent _pollWake = new(false);
    private readonly object _cmdLock = new();
    private readonly object _tuneLock = new();
    /// <summary>
    /// Holds only the most recent tune target. Targets submitted between two writes overwrite each
    /// other instead of queuing, so a drag sends just its latest position.
    /// </summary>
    private readonly LatestDesiredFrequencyMailbox _pendingTune = new();
    /// <summary>
    /// Bumped by every clarifier write. ReadClar compares it before and after its read and discards
    /// a reply that may predate the write.
    /// </summary>
    private int _clarWrites;
    // Counts non-poll callers waiting for the command lock; the poll thread yields to them.
    private int _interactiveCatPending;

    // Internal PTT and any number of external broker clients contribute to one ownership model.
    // Releasing one claim must not drop a claim still held by another owner.
    private readonly object _pttOwnerLock = new();
    /// <summary>
    /// Client IDs of external broker clients that sent TX1 and have not released yet. Comparison is
    /// ordinal, so IDs differing only in case are separate owners.
    /// </summary>
    private readonly HashSet<string> _externalPttOwners = new(StringComparer.Ordinal);
    private bool _internalPttOwned;
    /// <summary>
    /// Bit set of ExternalRefresh flags, OR-ed in from broker threads and swapped back to zero by
    /// the poll loop before it re-reads.
    /// </summary>
    private int _externalRefreshHints;
    /// <summary>
    /// Stopwatch tick at which the poll loop next sends PS. SetRadioPower writes 0 here so the next
    /// pass reads power at once.
    /// </summary>
    private long _nextPowerPollTicks;
    private int _successfulConnectionCount;
    /// <summary>
    /// Incremented by SetRadioPower. ReadPowerIfDue drops a PS reply if this changed while its read
    /// was in flight.
    /// </summary>
    private long _powerGeneration;
    /// <summary>
    /// Set to 1 while SetMode runs; a second SetMode arriving meanwhile returns without sending
    /// anything.
    /// </summary>
    private int _modeChangeInProgress;
    /// <summary>
    /// VFO A and the times the VFO, mode and PTT were last recorded, held in Interlocked fields so
    /// cached readers need no lock. Connect and Disconnect reset them to 0.
    /// </summary>
    private long _vfoACacheHz;
    private long _vfoACacheTimestamp;
    private long _modeCacheTimestamp;
    private long _pttCacheTimestamp;
    private long _nextNoiseReductionPollTicks;
    private long _nextCwPollTicks;

    /// <summary>
    /// Called right after a key-down. Meters become due now while the TX status query is pushed 150
    /// ms out, so the first reads after keying are meters; setting the wake event cuts short the
    /// poll thread's current wait.
    /// </summary>
    private void KickTxMeters()
    {
        var now = Stopwatch.GetTimestamp();
        Volatile.Write(ref _nextTxMeterPollTicks, 0);
        Volatile.Write(ref _nextTxStatusPollTicks, now + Stopwatch.Frequency * 150 / 1000);
        _pollWake.Set();
    }
    /// <summary>
    /// Spacing of the slow pass in PollLoop. With its three-way phase rotation each phase's reads
    /// repeat roughly every 750 ms.
    /// </summary>
    private const int PollIntervalMs = 250;
    /// <summary>
    /// Length of one poll loop cycle, and the sleep used while the radio reports power off.
    /// </summary>
    private const int SMeterIntervalMs = 150;
    /// <summary>
    /// Minimum spacing between TX meter bursts while transmitting; PollTxMetersIfDue enforces it
    /// however often it is called.
    /// </summary>
    private const int TxMeterIntervalMs = 80;
    private long _nextTxMeterPollTicks;
    private long _nextTxStatusPollTicks;
    private CancellationTokenSource? _pollCts;
    private Thread? _pollThread;
    private bool _tuneWorker;
    /// <summary>
    /// Incremented by every PTT write. ReadPolledPtt captures it before sending TX; and ignores the
    /// reply if it changed, so a stale poll cannot undo a fresh key-up or key-down.
    /// </summary>
    private long _pttGeneration;
    /// <summary>
    /// Nonzero while a key-up is being written. Poll reads return null, meter bursts stop and
    /// slider writes wait during it.
    /// </summary>
    private int _pttReleasePending;
    /// <summary>
    /// Count of live KeyDownPriority leases. While nonzero, poll reads yield and ReadPolledPtt does
    /// not resend key-ups.
    /// </summary>
    private int _keyDownPending;
    /// <summary>
    /// Set once a key-up is sent; ReadPolledPtt clears it when the radio reports receive or when it
    /// gives up retrying.
    /// </summary>
    private volatile bool _awaitingReleaseConfirm;
    /// <summary>
    /// How long a TX reply may still show transmit after a key-up before ReadPolledPtt treats the
    /// release as stuck.
    /// </summary>
    private const int ReleaseSettleMs = 400;
    /// <summary>How long the scope is left to redraw after its fixed window moves before the next
    /// recentre is sent, so quick retunes collapse into the latest one.</summary>
    public const int ScopeRecentreSettleMs = 150;
    /// <summary>
    /// Extra TX0 writes allowed for one stuck release before ReadPolledPtt accepts the radio's
    /// transmit state.
    /// </summary>
    private const int MaxReleaseRetries = 5;
    private long _releaseCommandedTicks;
    private int _releaseRetries;
    private bool _lastModeWasFm;
    private volatile bool _readCompressionMeter;
    /// <summary>
    /// Counts bursts only while ReadCompressionMeter is on, because the increment sits after a
    /// short-circuit test; even counts add the COMP read.
    /// </summary>
    private int _txMeterBurst;
    private bool _sliderWorker;
    /// <summary>
    /// Count of open SWR sweep leases. While nonzero PollLoop idles in 25 ms waits and TX meter
    /// bursts are skipped.
    /// </summary>
    private int _swrSweepActive;

    /// <summary>
    /// True from a successful PlayCwMemory until a stop, the watchdog, or
    /// ObserveCwMemoryTransmitState sees playback end. While true, SetPtt key-down and Tune are
    /// refused.
    /// </summary>
    private bool _cwPlaybackRequested;
    /// <summary>
    /// Incremented per playback start, so the watchdog and callers holding a generation stop only
    /// the playback they started.
    /// </summary>
    private long _cwPlaybackGeneration;
    private bool _cwPlaybackSawTransmit;
    /// <summary>
    /// Stopwatch tick at which receive was first seen after the playback transmitted; 0 while not
    /// timing the end hold.
    /// </summary>
    private long _cwPlaybackRxSince;
    /// <summary>
    /// Memory type (0 or 1) of the running playback, reused when building the KY stop command.
    /// </summary>
    private int _cwPlaybackType;
    private CancellationTokenSource? _cwPlaybackSafety;

    private const string PcKeyingMenu = "020115";
    public const int PcKeyingRts = 1;
    public const int PcKeyingDtr = 2;
    /// <summary>
    /// Values EnsureRfSqlVr writes to EX030102: 0 puts the shared knob on RF gain, 1 on squelch.
    /// </summary>
    private const int RfSqlVrRf = 0;
    private const int RfSqlVrSql = 1;

    private readonly object _sliderLock = new();
    /// <summary>
    /// Latest pending write per slider name together with the State it was made against. A newer
    /// write for the same name replaces the older one before it is sent.
    /// </summary>
    private readonly Dictionary<string, (RadioState state, Action write)> _sliderWrites = new();
    /// <summary>
    /// Names reported busy from queueing until their last queued write has run.
    /// </summary>
    private readonly HashSet<string> _busySliders = new();

    private long _lastScopeModeWriteTicks;
    private long _lastScopeSpanWriteTicks;
    private long _lastScopeWindowLogTicks;
    private readonly object _panLock = new();
    /// <summary>
    /// Latest queued pan with the scope mode, span and both VFOs at queue time; the worker drops it
    /// if any of these changed.
    /// </summary>
    private (long left, int mode, int span, long? vfoA, long? vfoB, RadioState state)? _pendingPan;
    private bool _panWorker;
    /// <summary>
    /// UTC ticks of the last pan or scope tune request. PollLoop pauses while this is under 200 ms
    /// old so polling does not compete with panning.
    /// </summary>
    private long _panActivityTicks;

    /// <summary>
    /// Serialises State cloning in Emit with PublishActiveVfoWithItsMode, so a snapshot never pairs
    /// a new active VFO with the previous VFO's mode.
    /// </summary>
    private readonly object _emitGate = new();
    private long _stateSequence;
    /// <summary>
    /// Per-thread flags. While the slider worker runs a write, Emit only records that it was asked,
    /// and the worker emits once after leaving the command lock.
    /// </summary>
    [ThreadStatic] private static bool t_deferEmit;
    [ThreadStatic] private static bool t_emitDeferred;

    /// <summary>
    /// Read on every slow poll pass, ahead of the phase-specific reads.
    /// </summary>
    private static readonly string[] FastPoll = ["vfoa", "vfob", "vfo_sel", "mode", "rf_gain", "squelch"];
    /// <summary>
    /// Read together by ReadNoiseReductionState, so ReadAll's generic control loop skips these
    /// names.
    /// </summary>
    private static readonly HashSet<string> NoiseReductionControls =
        new(StringComparer.Ordinal) { "noise_blanker", "nb_level", "dnr", "dnr_level" };
    /// <summary>
    /// Pause after PS1 before the wake port is closed, and the boot wait before Connect; internal
    /// and static so tests can shorten them.
    /// </summary>
    internal static int WakeFlushMs = 200;
    internal static int WakeBootDelayMs = 3300;
    public static readonly string[] TxBpfLabels =
        ["50 – 3050 Hz", "100 – 2900 Hz", "200 – 2800 Hz", "300 – 2700 Hz", "400 – 2600 Hz"];
    /// <summary>
    /// The SSB list has a sixth entry; TxBpfValuesSsb maps its index 5 to menu value 6, so indexes
    /// and wire values differ there.
    /// </summary>
    private static readonly string[] TxBpfLabelsSsb =
        ["50 – 3050 Hz", "100 – 2900 Hz", "200 – 2800 Hz", "300 – 2700 Hz", "400 – 2600 Hz", "50 – 4000 Hz"];
    private static readonly int[] TxBpfValuesSsb = [0, 1, 2, 3, 4, 6];
    private static readonly int[] TxBpfValuesStd = [0, 1, 2, 3, 4];
    /// <summary>
    /// Address triples (frequency, level, bandwidth) for six EQ bands. Indexes 0–2 belong to
    /// ReadMicEq and 3–5 to ReadProcessorEq; ReadTxEq reads all six.
    /// </summary>
    private static readonly (string freq, string level, string bwth)[] EqAddr =
    [
        ("030302", "030303", "030304"), ("030305", "030306", "030307"), ("030308", "030309", "030310"),
        ("030311", "030312", "030313"), ("030314", "030315", "030316"), ("030317", "030318", "030319"),
    ];
    /// <summary>
    /// Scope span widths in Hz indexed by the SS05 span index; index 7 is 200 kHz, which
    /// SetScopeWindowCentered also uses for an out-of-range index.
    /// </summary>
    private static readonly long[] SpanWidth =
        [1000, 2000, 5000, 10000, 20000, 50000, 100000, 200000, 500000, 1000000];

    // Edge-triggered handoff of RF/SQL VR (see ApplyReceiveStartupDefaults). Only these transition
    // points cost wire commands — never per-read polling. _operatorRfSqlVr is what the operator's
    // own front-panel knob is set to, captured once right after connect; restored on disconnect so
    // the radio is left exactly as found. -1 = not connected / nothing to restore.
    private int _operatorRfSqlVr = -1;

    /// <summary>
    /// Every CAT exchange runs inside this lease. Monitor is re-entrant, so Raw can take it again
    /// inside an outer lease on the same thread.
    /// </summary>
    private RadioService.CommandLockLease EnterCommandLock() => new(this);

    /// <summary>
    /// True while a non-poll thread holds or waits for the command lock, or a key-down is pending;
    /// poll reads then return null instead of queuing behind them.
    /// </summary>
    private bool InteractiveCatPending =>
        Volatile.Read(ref _interactiveCatPending) != 0 || Volatile.Read(ref _keyDownPending) != 0;

    public IDisposable PrioritiseKeyDown() => new KeyDownPriority(this);

    /// <summary>
    /// Starts release confirmation: timestamp for the settle period, retry count zeroed, then the
    /// flag ReadPolledPtt watches, in that order so the poll never sees the flag with stale timing.
    /// </summary>
    private void BeginReleaseConfirm()
    {
        Interlocked.Exchange(ref _releaseCommandedTicks, Stopwatch.GetTimestamp());
        Interlocked.Exchange(ref _releaseRetries, 0);
        _awaitingReleaseConfirm = true;
    }

    internal long CwMemoryPlaybackGeneration => Interlocked.Read(ref _cwPlaybackGeneration);

    /// <summary>
    /// Must run after ReadAll: it takes the knob function ReadTxEq just read as the operator's
    /// setting that Disconnect restores. Each default is written without readback and stored
    /// straight into State.
    /// </summary>
    private void ApplyReceiveStartupDefaults()
    {
        _operatorRfSqlVr = State.RfSqlVr;

        // 1) RF not SQL: a raised squelch threshold must not gate SSB.
        EnsureRfSqlVr(RfSqlVrRf);

        // 2) RF gain opened fully, squelch opened fully.
        foreach (var (defControl, defValue) in new[]
                 {
                     ("rf_gain", Controls.All["rf_gain"].VMax!.Value),
                     ("squelch", Controls.All["squelch"].VMin!.Value),
                 })
        {
            // Each value is formatted by its own control's SetFmt, so the wire format stays
            // defined in Controls.
            Raw(Controls.All[defControl].SetFmt!(defValue), false);
            State.Controls[defControl] = defValue;
        }
        CatConnectionProbe.Log("ApplyReceiveStartupDefaults: RF gain opened to max, squelch opened");
    }

    // Switches the RF/SQL knob function (EX030102) only when it differs from the last known value.
    private void EnsureRfSqlVr(int v)
    {
        // Uses the cached value; no command is sent when it already matches, and State is updated
        // without reading the radio back.
        if (State.RfSqlVr == v) return;
        Raw("EX030102" + v + ";", false);
        State.RfSqlVr = v;
        CatConnectionProbe.Log($"RF/SQL VR switched to {(v == 0 ? "RF" : "SQL")} (" + "EX030102" + v + ") for grab-to-control");
    }

    /// <summary>
    /// Connect-time full read in a fixed order. Noise-reduction state is read first and again at
    /// the end under startup phases, which also go to the temp log. monitor_level is not read here,
    /// and CW settings only for the checked radio ID or a mock session.
    /// </summary>
    private void ReadAll()
    {
        ReadNoiseReductionState("startup-initial");
        ReadControl("vfoa");
        ReadControl("vfob");
        ReadControl("vfo_sel");
        ReadSplit();
        ReadMode();
        ReadFilter();
        ReadIfShift();
        ReadClar();
        foreach (var n in Controls.All.Keys)
            if (n != "monitor_level" && !NoiseReductionControls.Contains(n)) ReadControl(n);
        ReadTxEq();
        ReadVox();
        ReadScopeSettings();
        ReadTuner();
        ReadTunerType();
        if (State.RadioId == "0800" || State.Mock) ReadCwSettings();
        ReadScopeWindow();
        ReadSMeter();
        ReadNoiseReductionState("startup-verify");
    }

    /// <summary>
    /// Reads the noise blanker and DNR switches and levels on demand and publishes them.
    /// </summary>
    public void RefreshNoiseReductionState()
    {
        ReadNoiseReductionState("refresh");
        Emit();
    }

    /// <summary>
    /// Reads all four values before storing any. A switch is stored when read; a level is forced to
    /// 0 when its switch is off, and a failed level read is zeroed only when its switch read as
    /// off. A failed switch read falls back to the stored switch, e.g. NB switch 0 with level 5
    /// stores nb_level 0.
    /// </summary>
    private void ReadNoiseReductionState(string phase)
    {
        var nb = ReadLoggedControl("noise_blanker", phase);
        var nbLevel = ReadLoggedControl("nb_level", phase);
        var dnr = ReadLoggedControl("dnr", phase);
        var dnrLevel = ReadLoggedControl("dnr_level", phase);
        if (nb is not null) State.Controls["noise_blanker"] = nb.Value;
        if (dnr is not null) State.Controls["dnr"] = dnr.Value;
        var nbOn = nb ?? State.Controls.GetValueOrDefault("noise_blanker");
        var dnrOn = dnr ?? State.Controls.GetValueOrDefault("dnr");
        if (nbLevel is not null) State.Controls["nb_level"] = nbOn == 0 ? 0 : nbLevel.Value;
        else if (nb == 0) State.Controls["nb_level"] = 0;
        // A level answer can legitimately be 0, but "on" with a stale zero display is useless.
        if (dnrLevel is not null) State.Controls["dnr_level"] = dnrOn == 0 ? 0 : dnrLevel.Value;
        else if (dnr == 0) State.Controls["dnr_level"] = 0;
        NoiseReductionLog(phase, $"final UI NB={State.Controls.GetValueOrDefault("nb_level")} " +
            $"(on={State.Controls.GetValueOrDefault("noise_blanker")}), " +
            $"DNR={State.Controls.GetValueOrDefault("dnr_level")} " +
            $"(on={State.Controls.GetValueOrDefault("dnr")})");
    }

    /// <summary>
    /// Returns null on timeout or parse failure; logs both the TX and RX line either way, with
    /// placeholders for a missing or invalid answer.
    /// </summary>
    private double? ReadLoggedControl(string name, string phase)
    {
        var control = Controls.All[name];
        NoiseReductionLog(phase, "TX " + control.ReadCmd);
        var answer = Raw(control.ReadCmd);
        var parsed = answer is null ? null : control.Parse(answer);
        NoiseReductionLog(phase, "RX " + (answer ?? "<timeout>") + " parsed=" +
            (parsed?.ToString() ?? "<invalid>"));
        return parsed;
    }

    /// <summary>
    /// Every phase goes to Trace; only phases starting with "startup" are appended to
    /// ft710_cat_state.log in the temp folder, and any file error is swallowed.
    /// </summary>
    private static void NoiseReductionLog(string phase, string message)
    {
        var line = $"{DateTime.Now:O} [CAT][NB/DNR][{phase}] {message}";
        Trace.WriteLine(line);
        if (!phase.StartsWith("startup", StringComparison.Ordinal)) return;
        try
        {
            File.AppendAllText(Path.Combine(Path.GetTempPath(), "ft710_cat_state.log"),
                line + Environment.NewLine);
        }
        catch { /* diagnostics must never affect radio control */ }
    }

    /// <summary>
    /// Width index from the two digits at positions 4–5 of the SH reply; a short or malformed reply
    /// leaves FilterIdx unchanged.
    /// </summary>
    private void ReadFilter()
    {
        var raw = Raw("SH0;");
        if (raw is not null && raw.Length >= 6 && raw.StartsWith("SH") &&
            int.TryParse(raw.AsSpan(4, 2), out var width))
            State.FilterIdx = width;
    }
    /// <summary>
    /// Accepts only a 10-character reply like "IS00+0120;". The signed five-character slice from
    /// position 4 parses to 120; values beyond ±1200 or malformed replies leave IfShiftHz
    /// unchanged.
    /// </summary>
    private void ReadIfShift()
    {
        var a = Raw("IS0;");
        if (a is not null && a.Length == 10 && a.StartsWith("IS00") && a.EndsWith(';')
            && (a[4] == '+' || a[4] == '-') && int.TryParse(a.AsSpan(4, 5), out var v)
            && Math.Abs(v) <= 1200)
            State.IfShiftHz = v;
    }

    public bool SupportsLocalAudio => true;
    /// <summary>
    /// Broker diagnostics; zero when the transport is not a CatBroker or there is no connection.
    /// </summary>
    public int CatQueueDepth => (_tp as CatBroker)?.CurrentQueueDepth ?? 0;
    public double OldestQueuedCatCommandAgeMs => (_tp as CatBroker)?.OldestQueuedCommandAge.TotalMilliseconds ?? 0;
    public long CoalescedCatPollCount => (_tp as CatBroker)?.CoalescedPollCount ?? 0;
    /// <summary>
    /// The first successful connection counts as 0 reconnects, each later one adds 1; never
    /// negative.
    /// </summary>
    public int ReconnectCount => Math.Max(0, Volatile.Read(ref _successfulConnectionCount) - 1);
    /// <summary>True while the QueueReceivePassband worker still has passband changes to write.</summary>
    public bool ReceivePassbandBusy { get { lock (_receiveLock) return _receiveWorker; } }
    private readonly object _receiveLock = new();
    private bool _receiveWorker;
    /// <summary>Latest queued passband change; written as one burst after a 75 ms quiet stretch,
    /// and dropped if the VFO, mode or connection changed meanwhile.</summary>
    private (int? width, int? shift, char vfo, string mode, RadioState state)? _pendingReceive;

    /// <summary>
    /// Only for USB, LSB, DATA and DATA-L. Width clamps to 0–23; shift truncates toward zero to 20
    /// Hz steps and clamps to ±1200, e.g. 137 → 120, −37 → −20. A null argument keeps the pending
    /// value when the pending request targets the same State, VFO and mode, so a width-only call
    /// does not cancel a queued shift.
    /// </summary>
    public void QueueReceivePassband(int? width, int? shift)
    {
        if (!State.Connected || State.Mode is not ("USB" or "LSB" or "DATA" or "DATA-L")) return;
        lock (_receiveLock)
        {
            var pending = _pendingReceive;
            var sameTarget = pending is { } previous && ReferenceEquals(previous.state, State)
                && previous.vfo == State.ActiveVfo && previous.mode == State.Mode;
            _pendingReceive = (
                width is { } w ? Math.Clamp(w, 0, 23) : sameTarget ? pending!.Value.width : null,
                shift is { } s ? Math.Clamp(s / 20 * 20, -1200, 1200) : sameTarget ? pending!.Value.shift : null,
                State.ActiveVfo, State.Mode!, State);
            // Only one worker runs; later calls just replace the pending request it will pick up.
            if (_receiveWorker) return;
            _receiveWorker = true;
        }
        // Waits 75 ms, takes the latest request and writes it only if still connected on the same
        // State, VFO and mode. Reading filter and shift back makes State show what the radio
        // accepted. Errors are swallowed and one Emit follows once the queue drains.
        Task.Run(async () =>
        {
            while (true)
            {
                await Task.Delay(75);
                (int? width, int? shift, char vfo, string mode, RadioState state) request;
                lock (_receiveLock)
                {
                    if (_pendingReceive is not { } next) { _receiveWorker = false; break; }
                    request = next;
                    _pendingReceive = null;
                }
                try
                {
                    using (EnterCommandLock())
                    {
                        if (State.Connected && ReferenceEquals(State, request.state) &&
                            State.ActiveVfo == request.vfo && State.Mode == request.mode)
                        {
                            if (request.width is { } w) Raw($"SH00{w:D2};", false);
                            if (request.shift is { } s) Raw($"IS00{(s < 0 ? "-" : "+")}{Math.Abs(s):D4};", false);
                            ReadFilter();
                            ReadIfShift();
                        }
                    }
                }
                catch { }
            }
            Emit();
        });
    }

    private void ReadClar()
    {
        var writesBefore = Volatile.Read(ref _clarWrites);
        // Skip the reply if a clarifier write landed while it was in flight.
        if (ReadActiveClar() is { } clar &&
            Volatile.Read(ref _clarWrites) == writesBefore)
        { State.ClarOffset = clar.offset; State.RitOn = clar.rit; State.XitOn = clar.xit; }
    }
    /// <summary>
    /// Reads the clarifier state of the active VFO: IF for VFO A, OI for VFO B.
    /// </summary>
    private (int offset, bool rit, bool xit)? ReadActiveClar()
    {
        // VFO B's clarifier is read with OI; any other active VFO value uses IF.
        var op = State.ActiveVfo == 'b' ? "OI" : "IF";
        return ParseClarInfo(Raw(op + ";"), op);
    }

    /// <summary>IF/OI reply → (offset, rit, xit), or null when it is malformed. Sign at 14,
    /// four offset digits at 15, RX and TX clarifier flags at 19 and 20.</summary>
    internal static (int offset, bool rit, bool xit)? ParseClarInfo(string? answer, string op)
    {
        // Example: '-' at 14, "0150" at 15–18, '1' at 19 and '0' at 20 yields (−150, true, false).
        // Shorter than 22 characters, the wrong prefix, or a flag other than 0 or 1 yields null.
        if (answer is null || answer.Length < 22 || !answer.StartsWith(op, StringComparison.Ordinal) ||
            !int.TryParse(answer.AsSpan(15, 4), out var v) || answer[19] is not ('0' or '1') ||
            answer[20] is not ('0' or '1')) return null;
        return (answer[14] == '-' ? -v : v, answer[19] == '1', answer[20] == '1');
    }
    /// <summary>
    /// VFO names are handled specially: FA goes through TryParseFrequencyAnswer and the cache, FB
    /// through ParseFreq. VS and mode are skipped entirely while PTT is on. Other names use their
    /// Controls spec if readable; a missing or unparsable reply leaves the stored value.
    /// </summary>
    private void ReadControl(string name)
    {
        if (name == "vfoa")
        { if (TryParseFrequencyAnswer(Raw("FA;"), out var hz)) RecordVfoA(hz); return; }
        if (name == "vfob")
        {
            var ans = Raw("FB;");
            if (ans is not null && ans.Length >= 3 && ans.StartsWith("FB")) State.VfoB = ParseFreq(ans);
            return;
        }
        if (name == "vfo_sel") { var a2 = Raw("VS;"); if (!State.Ptt && a2 is not null && a2.Length >= 3 && a2.StartsWith("VS")) State.ActiveVfo = a2[2] == '1' ? 'b' : 'a'; return; }
        if (name == "mode") { if (!State.Ptt) ReadMode(); return; }
        if (!Controls.All.TryGetValue(name, out var ctrl) || !ctrl.Readable) return;
        var answer = Raw(ctrl.ReadCmd);
        if (answer is null) return;
        var v = ctrl.Parse(answer);
        if (v is not null) State.Controls[name] = v.Value;
    }
    /// <summary>
    /// Remembers whether the last mode was FM; the first non-FM reading after an FM one runs
    /// ReleaseFmSquelch once.
    /// </summary>
    private void ReadMode()
    {
        var nm = QueryMode();
        if (nm is null) return;
        State.Mode = nm;
        var isFm = nm.StartsWith("FM", StringComparison.Ordinal);
        if (_lastModeWasFm && !isFm) ReleaseFmSquelch();
        _lastModeWasFm = isFm;
    }

    /// <summary>
    /// Tuned away from FM: if the RF/SQL knob was on SQL, put it back on RF and rewrite the
    /// remembered RF gain, so the FM squelch no longer mutes other modes.</summary>
    private void ReleaseFmSquelch()
    {
        if (State.RfSqlVr != RfSqlVrSql) return;
        EnsureRfSqlVr(RfSqlVrRf);
        if (State.Controls.TryGetValue("rf_gain", out var g)
            && Controls.All["rf_gain"].SetFmt is { } f) Raw(f(g), false);
        CatConnectionProbe.Log("Left FM: RF/SQL knob back to RF so the FM squelch no longer mutes other modes");
    }
    /// <summary>
    /// The code follows "MD0" with the semicolon trimmed. Unknown codes are returned as the raw
    /// code rather than null, so State.Mode may hold a bare code.
    /// </summary>
    private string? QueryMode()
    {
        var m = Raw("MD0;");
        if (m is null || m.Length < 4 || !m.StartsWith("MD")) return null;
        var code = m[3..].TrimEnd(';');
        Interlocked.Exchange(ref _modeCacheTimestamp, Stopwatch.GetTimestamp());
        return CatCommands.CodeToMode.TryGetValue(code, out var mm) ? mm : code;
    }

    /// <summary>
    /// Digits after index 3 of the SM reply; an unparsable reply leaves SMeter unchanged.
    /// </summary>
    private void ReadSMeter()
    {
        var a = Raw(CatCommands.ReadSMeter);
        if (a is not null && a.Length >= 4 && a.StartsWith("SM") && int.TryParse(a[3..].TrimEnd(';'), out var v))
            State.SMeter = v;
    }

    /// <summary>
    /// Reads one TX meter (CAT RM): 3 = COMP, 4 = ALC, 5 = power output, 6 = SWR.
    /// Returns null when there is no valid answer. Meters are only meaningful while transmitting.
    /// </summary>
    private int? ReadMeter(char p1)
    {
        // The reply must echo the requested meter at index 2, with three digits at 3–5.
        var a = Raw($"RM{p1};");
        return a is not null && a.Length >= 6 && a.StartsWith("RM") && a[2] == p1
               && int.TryParse(a.AsSpan(3, 3), out var v) ? v : null;
    }
    public int? ReadSwrMeter() { int? v = ReadMeter('6'); if (v is not null) State.SwrMeter = v; return v; }
    public int? ReadPowerMeter() { int? v = ReadMeter('5'); if (v is not null) State.PoMeter = v; return v; }

    /// <summary>
    /// The UI gates this on the speech-compression control, so RM3 is not queried on every
    /// transmit meter burst when compression is disabled.
    /// </summary>
    public bool ReadCompressionMeter { get => _readCompressionMeter; set => _readCompressionMeter = value; }

    /// <summary>
    /// Runs on the poll thread, both from the loop and from Raw before poll reads;
    /// _servicingTxMeters blocks re-entry. It returns at once when not transmitting, shutting down,
    /// or while an interactive call, a key-up or a sweep is pending.
    /// </summary>
    private void PollTxMetersIfDue()
    {
        if (_servicingTxMeters || !State.Connected || !State.Ptt || _pollCts?.IsCancellationRequested != false
            || InteractiveCatPending || Volatile.Read(ref _pttReleasePending) != 0
            || Volatile.Read(ref _swrSweepActive) != 0) return;
        var now = Stopwatch.GetTimestamp();
        if (now < _nextTxMeterPollTicks) return;
        _nextTxMeterPollTicks = now + Stopwatch.Frequency * TxMeterIntervalMs / 1000;
        _servicingTxMeters = true;
        var changed = false;
        try
        {
            // The TX status check piggybacks on a burst only when its 150 ms interval has passed.
            if (now >= _nextTxStatusPollTicks)
            {
                ReadPolledPtt();
                // Back in receive: clear the TX meters and publish at once.
                if (!State.Ptt) { State.PoMeter = State.AlcMeter = State.SwrMeter = State.CompMeter = null; Emit(); return; }
            }

            // Power, ALC and SWR every burst; COMP on every second burst when enabled.
            char[] nums = ReadCompressionMeter && ++_txMeterBurst % 2 == 0
                ? ['5', '4', '6', '3'] : ['5', '4', '6'];
            foreach (char p1 in nums)
            {
                // Never blocks: if another thread holds the command lock the burst ends and the
                // rest waits for the next interval.
                if (!Monitor.TryEnter(_cmdLock)) break;
                try
                {
                    if (!State.Connected || !State.Ptt || InteractiveCatPending
                        || Volatile.Read(ref _pttReleasePending) != 0
                        || Volatile.Read(ref _swrSweepActive) != 0
                        || _pollCts?.IsCancellationRequested != false || _tp is not CatBroker b || b.CurrentQueueDepth != 0) break;
                    // Sent through the broker's poll path directly, not Raw, so it does not
                    // re-enter this method.
                    if (!b.TryPollCommand($"RM{p1};", true, out var ans, 600)) break;
                    // A missing, mismatched or out-of-range reply pushes the next burst out 250 ms
                    // instead of 80.
                    if (ans is null || ans.Length < 6 || !ans.StartsWith($"RM{p1}") ||
                        !int.TryParse(ans.AsSpan(3, 3), out var v) || v is < 0 or > 255)
                    { _nextTxMeterPollTicks = Stopwatch.GetTimestamp() + Stopwatch.Frequency * 250 / 1000; break; }
                    switch (p1)
                    {
                        case '5': State.PoMeter = v; break;
                        case '4': State.AlcMeter = v; break;
                        case '6': State.SwrMeter = v; break;
                        case '3': State.CompMeter = v; break;
                    }
                    changed = true;
                }
                finally { Monitor.Exit(_cmdLock); }
                // Publish the power reading as soon as it is in.
                if (p1 == '5' && changed) { changed = false; TxMetersChanged?.Invoke(); }
            }
        }
        catch (Exception e) { State.LastError = e.Message; State.Connected = false; }
        finally { _servicingTxMeters = false; }
        if (changed) TxMetersChanged?.Invoke();
    }

    /// <summary>
    /// Digits after the two-letter prefix; null on a null, short or non-numeric reply.
    /// </summary>
    private static long? ParseFreq(string? ans) => ans is null || ans.Length < 3
        ? null : long.TryParse(ans[2..].TrimEnd(';'), out var v) ? v : null;

    public bool SliderBusy(string name) { lock (_sliderLock) return _busySliders.Contains(name); }
    /// <summary>
    /// Listed controls skip the readback SetControl would otherwise do after each write, so slider
    /// drags do not add a read per step.
    /// </summary>
    public void QueueControl(string name, double value) => QueueSliderWrite(name,
        () => SetControl(name, value, name is "rf_gain" or "squelch" or "contour" or "auto_notch"
            or "manual_notch" or "notch_frequency" or "contour_frequency"));
    public void QueueScopeLevel(int value) => QueueSliderWrite("scope_level", () => SetScopeLevel(value));

    /// <summary>
    /// Each lease raises the sweep count once; disposing it lowers the count exactly once even if
    /// disposed twice.
    /// </summary>
    public IDisposable BeginSwrSweepCatSession()
    {
        Interlocked.Increment(ref _swrSweepActive);
        return new CatSessionLease(() => Interlocked.Decrement(ref _swrSweepActive));
    }

    /// <summary>
    /// Ignored when disconnected. The worker wakes every 50 ms, takes the whole batch and clears
    /// it, so each name sends at most its latest value per batch.
    /// </summary>
    private void QueueSliderWrite(string name, Action write)
    {
        lock (_sliderLock)
        {
            if (!State.Connected) return;
            _sliderWrites[name] = (State, write);
            _busySliders.Add(name);
            if (_sliderWorker) return;
            _sliderWorker = true;
        }
        Task.Run(async () =>
        {
            while (true)
            {
                await Task.Delay(50).ConfigureAwait(false);
                KeyValuePair<string, (RadioState state, Action write)>[] batch;
                lock (_sliderLock)
                {
                    if (_sliderWrites.Count == 0) { _sliderWorker = false; break; }
                    batch = _sliderWrites.ToArray();
                    _sliderWrites.Clear();
                }
                foreach (var request in batch)
                {
                    try
                    {
                        while (true)
                        {
                            var done = false;
                            var emitDeferred = false;
                            using (EnterCommandLock())
                            {
                                // Dropped if disconnected or if State was replaced by a reconnect
                                // after queueing.
                                if (!State.Connected || !ReferenceEquals(State, request.Value.state)) done = true;
                                else if (Volatile.Read(ref _pttReleasePending) == 0)
                                {
                                    t_deferEmit = true;
                                    try { request.Value.write(); }
                                    finally
                                    {
                                        t_deferEmit = false;
                                        emitDeferred = t_emitDeferred;
                                        t_emitDeferred = false;
                                    }
                                    done = true;
                                }
                            }
                            // Emitting after the lock is released keeps StateChanged handlers from
                            // running while holding the command lock.
                            if (emitDeferred) Emit();
                            if (done) break;
                            await Task.Delay(10).ConfigureAwait(false);
                        }
                    }
                    finally
                    {
                        // The busy flag is cleared only if no newer write for the same name was
                        // queued meanwhile.
                        lock (_sliderLock)
                            if (!_sliderWrites.ContainsKey(request.Key)) _busySliders.Remove(request.Key);
                    }
                }
            }
        });
    }

    /// <summary>
    /// dnr_level and proc_level drive their switch too: a value ≤ 0 sends the off switch and no
    /// level, a positive value sends the on switch then the level. DNR values round half away from
    /// zero, e.g. 3.5 → 4, NR01 then the level, dnr stored as 1.
    /// </summary>
    public void SetControl(string name, double value, bool readBack = true)
    {
        if (name is "dnr_level" or "proc_level")
        {
            var isDnr = name == "dnr_level";
            if (isDnr) value = Math.Round(value, MidpointRounding.AwayFromZero);
            Raw(value <= 0 ? (isDnr ? "NR00;" : "PR00;") : (isDnr ? "NR01;" : "PR01;"), false);
            if (value > 0) Raw(Controls.All[name].SetFmt!(value), false);
            State.Controls[name] = value;
            State.Controls[isDnr ? "dnr" : "processor"] = value > 0 ? 1 : 0;
            Emit();
            return;
        }
        // Same pattern for the noise blanker: rounding, switch command, level only when positive,
        // both switch and level stored.
        if (name == "nb_level")
        {
            value = Math.Round(value, MidpointRounding.AwayFromZero);
            Raw(value <= 0 ? "NB00;" : "NB01;", false);
            if (value > 0) Raw(Controls.All["nb_level"].SetFmt!(value), false);
            State.Controls["nb_level"] = value;
            State.Controls["noise_blanker"] = value > 0 ? 1 : 0;
            Emit();
            return;
        }
        // Unknown or read-only names only set LastError; nothing goes to the radio.
        if (!Controls.All.TryGetValue(name, out var spec) || spec.SetFmt is null)
        {
            State.LastError = "control '" + name + "' is not settable";
            Emit();
            return;
        }
        // The shared knob is moved to the function being written before the value is sent.
        if (name == "rf_gain") EnsureRfSqlVr(RfSqlVrRf);
        else if (name == "squelch") EnsureRfSqlVr(RfSqlVrSql);
        Raw(spec.SetFmt(value), false);
        // These four are stored as written; others are read back when readBack is set and the spec
        // is readable, else stored as written.
        if (name is "auto_notch" or "manual_notch" or "contour" or "mic_eq") State.Controls[name] = value;
        else if (readBack && spec.Readable) ReadControl(name);
        else State.Controls[name] = value;
        Emit();
    }

    public void SetFrequency(char vfo, long hz)
    {
        var started = RemoteTimingTrace.Now;
        WriteFrequency(vfo, hz);
        var written = RemoteTimingTrace.Now;
        Emit();
        RemoteTimingTrace.Log("tune", $"write (incl. wait for the CAT lane) {written - started:F1} ms, publish to subscribers {RemoteTimingTrace.Now - written:F1} ms");
    }

    /// <summary>
    /// 'a' or 'A' writes FA and updates the VFO A cache; any other character writes FB.
    /// </summary>
    private void WriteFrequency(char vfo, long hz)
    {
        var op = char.ToLower(vfo) == 'a' ? "FA" : "FB";
        Raw(op + CatCommands.EncodeFreq(hz) + ";", false);
        if (op == "FA") { RecordVfoA(hz); return; }
        State.VfoB = hz;
    }

    /// <summary>
    /// Runs with interactive priority so poll reads yield. Leaving CW modes stops any memory
    /// playback first.
    /// </summary>
    public void SetMode(string mode)
    {
        using (new InteractiveCatPriority(this))
        {
            if (!IsCwMode(mode)) StopCwMemoryPlayback();
            if (Interlocked.Exchange(ref _modeChangeInProgress, 1) != 0) return;
            try
            {
                using (EnterCommandLock())
                {
                    // The active VFO and its frequency are re-read from the radio instead of
                    // trusting the cache, because the frequency is restored after the mode change.
                    ReadControl("vfo_sel");
                    var vfo = char.ToLowerInvariant(State.ActiveVfo) == 'b' ? 'b' : 'a';
                    var vfoControl = vfo == 'a' ? "vfoa" : "vfob";
                    var vfoCommand = vfo == 'a' ? "FA" : "FB";
                    ReadControl(vfoControl);
                    var before = vfo == 'a' ? State.VfoA : State.VfoB;
                    var code = CatCommands.ModeToCode.TryGetValue(mode, out var mapped) ? mapped : mode;
                    Raw("MD0" + code + ";", false);
                    // The pre-change frequency is rewritten immediately after the mode command.
                    if (before is { } hz) Raw(vfoCommand + CatCommands.EncodeFreq(hz) + ";", false);
                    ReadMode();
                    // Filter and IF shift are not read while transmitting.
                    if (!State.Ptt)
                    {
                        ReadFilter();
                        ReadIfShift();
                    }
                    ReadControl(vfoControl);
                    var after = vfo == 'a' ? State.VfoA : State.VfoB;
                    // If the read-back still differs from the pre-change frequency, one more write
                    // and read follow; there is no further retry.
                    if (before is { } wanted && after != wanted)
                    {
                        Raw(vfoCommand + CatCommands.EncodeFreq(wanted) + ";", false);
                        ReadControl(vfoControl);
                    }
                }
            }
            finally { Volatile.Write(ref _modeChangeInProgress, 0); }
            Emit();
        }
    }

    private static bool IsCwMode(string? mode) => mode is "CW" or "CW-L" or "CW-R";

    /// <summary>
    /// Returns silently unless the transport is open and the radio ID matches or the session is
    /// mock. Each field is parsed on its own and a malformed reply keeps the old value; pitch code
    /// 40 becomes 300 + 400 = 700 Hz.
    /// </summary>
    public void ReadCwSettings()
    {
        if (_tp is not { IsOpen: true } || (State.RadioId != "0800" && !State.Mock)) return;
        var keyer = Raw("KR;");
        if (keyer is not null && keyer.Length >= 4 && keyer.StartsWith("KR") && keyer[2] is ('0' or '1'))
            State.CwKeyerEnabled = keyer[2] == '1';
        var keyerType = Raw("EX020201;");
        if (keyerType is not null && keyerType.Length >= 9 && keyerType.StartsWith("EX020201") &&
            int.TryParse(keyerType.AsSpan(8, 1), out var type) && type is >= 0 and <= 5)
            State.CwKeyerType = type;
        var speed = Raw("KS;");
        if (speed is not null && speed.Length >= 6 && speed.StartsWith("KS") &&
            int.TryParse(speed.AsSpan(2, 3), out var wpm) && wpm is >= 4 and <= 60)
            State.CwSpeedWpm = wpm;
        var pitch = Raw("KP;");
        if (pitch is not null && pitch.Length >= 5 && pitch.StartsWith("KP") &&
            int.TryParse(pitch.AsSpan(2, 2), out var pitchCode) && pitchCode <= 75)
            State.CwPitchHz = 300 + pitchCode * 10;
        var breakIn = Raw("BI;");
        if (breakIn is not null && breakIn.Length >= 3 && breakIn.StartsWith("BI") && breakIn[2] is ('0' or '1'))
            State.CwBreakInEnabled = breakIn[2] == '1';
        var delay = Raw("SD;");
        if (delay is not null && delay.Length >= 5 && delay.StartsWith("SD") &&
            int.TryParse(delay.AsSpan(2, 2), out var delayCode) && delayCode <= 33)
            State.CwDelayMs = CwDelayFromCode(delayCode);
        var breakInType = Raw("EX020116;");
        // The break-in type flag is the second-to-last character of the reply.
        if (breakInType is not null && breakInType.Length >= 9 && breakInType.StartsWith("EX020116") &&
            breakInType[^2] is ('0' or '1'))
            State.CwFullBreakIn = breakInType[^2] == '1';
    }

    /// <summary>
    /// Codes 0–5 map to fixed values; 6–33 step by 100 ms from 300, e.g. code 10 → 700 ms and code
    /// 33 → 3000 ms. Any other code throws.
    /// </summary>
    public static int CwDelayFromCode(int code) => code switch
    {
        0 => 30,
        1 => 50,
        2 => 100,
        3 => 150,
        4 => 200,
        5 => 250,
        >= 6 and <= 33 => 300 + (code - 6) * 100,
        _ => throw new ArgumentOutOfRangeException(nameof(code)),
    };

    /// <summary>
    /// Inverse by linear search over codes 0–33, so only exact table values convert, e.g. 500 →
    /// code 8; 350 throws.
    /// </summary>
    public static int CwDelayToCode(int milliseconds)
    {
        for (var code = 0; code <= 33; code++)
            if (CwDelayFromCode(code) == milliseconds) return code;
        throw new ArgumentOutOfRangeException(nameof(milliseconds), "FT-710 CAT delay must be one of the documented 30–3000 ms values.");
    }

    private bool CwCatAvailable => (State.RadioId == "0800" || State.Mock) && _tp is { IsOpen: true };

    /// <summary>
    /// Out-of-range types are ignored. State is updated only from the read-back reply, not from the
    /// value written.
    /// </summary>
    public void SetCwKeyerType(int type)
    {
        if (!CwCatAvailable || type is < 0 or > 5) return;
        Raw($"EX020201{type};", false);
        var answer = Raw("EX020201;");
        if (answer is not null && answer.Length >= 9 && answer.StartsWith("EX020201") &&
            int.TryParse(answer.AsSpan(8, 1), out var read) && read is >= 0 and <= 5)
            State.CwKeyerType = read;
        Emit();
    }

    public void SetCwKeyerEnabled(bool enabled) => SetCwBoolean("KR", enabled, value => State.CwKeyerEnabled = value);

    public void SetCwBreakInEnabled(bool enabled) => SetCwBoolean("BI", enabled, value => State.CwBreakInEnabled = value);

    /// <summary>
    /// Only in a CW mode; no readback and no Emit.
    /// </summary>
    public void SetCwSpot(bool on)
    {
        if (!CwCatAvailable || !IsCwMode(State.Mode)) return;
        Raw($"CS{(on ? 1 : 0)};", false);
    }

    /// <summary>
    /// Writes through the shared menu constant and reads back the same address; State follows the
    /// reply's second-to-last character.
    /// </summary>
    public void SetCwFullBreakIn(bool full)
    {
        if (!CwCatAvailable) return;
        Raw($"EX{CwBreakInTypeMenu}{(full ? 1 : 0)};", false);
        var answer = Raw("EX020116;");
        if (answer is not null && answer.Length >= 9 && answer.StartsWith("EX020116") && answer[^2] is ('0' or '1'))
            State.CwFullBreakIn = answer[^2] == '1';
        Emit();
    }

    /// <summary>
    /// Shared write-then-read for one-digit flags; the reply's third character must be 0 or 1
    /// before apply runs.
    /// </summary>
    private void SetCwBoolean(string command, bool value, Action<bool> apply)
    {
        if (!CwCatAvailable) return;
        Raw($"{command}{(value ? 1 : 0)};", false);
        var answer = Raw(command + ";");
        if (answer is not null && answer.Length >= 3 && answer.StartsWith(command) && answer[2] is ('0' or '1'))
            apply(answer[2] == '1');
        Emit();
    }

    /// <summary>
    /// Range 4–60 wpm; written as three digits, e.g. 25 → "KS025;", and State takes the read-back
    /// speed.
    /// </summary>
    public void SetCwSpeed(int wpm)
    {
        if (!CwCatAvailable || wpm is < 4 or > 60) return;
        Raw($"KS{wpm:D3};", false);
        var answer = Raw("KS;");
        if (answer is not null && answer.Length >= 5 && answer.StartsWith("KS") &&
            int.TryParse(answer.AsSpan(2, 3), out var read) && read is >= 4 and <= 60)
            State.CwSpeedWpm = read;
        Emit();
    }

    /// <summary>
    /// Accepts 300–1050 Hz in 10 Hz steps, code = (hz − 300) / 10, e.g. 700 → "KP40;". Other values
    /// are ignored without error.
    /// </summary>
    public void SetCwPitch(int hz)
    {
        if (!CwCatAvailable || hz is < 300 or > 1050 || (hz - 300) % 10 != 0) return;
        Raw($"KP{(hz - 300) / 10:D2};", false);
        var answer = Raw("KP;");
        if (answer is not null && answer.Length >= 4 && answer.StartsWith("KP") &&
            int.TryParse(answer.AsSpan(2, 2), out var read) && read <= 75)
            State.CwPitchHz = 300 + read * 10;
        Emit();
    }

    /// <summary>
    /// Values not in the delay table are ignored silently rather than throwing.
    /// </summary>
    public void SetCwDelay(int milliseconds)
    {
        if (!CwCatAvailable) return;
        int code;
        try { code = CwDelayToCode(milliseconds); }
        catch (ArgumentOutOfRangeException) { return; }
        Raw($"SD{code:D2};", false);
        var answer = Raw("SD;");
        if (answer is not null && answer.Length >= 4 && answer.StartsWith("SD") &&
            int.TryParse(answer.AsSpan(2, 2), out var read) && read <= 33)
            State.CwDelayMs = CwDelayFromCode(read);
        Emit();
    }

    public bool PlayCwMemory(int memoryType, int slot) => PlayCwMemory(memoryType, slot, out _);

    /// <summary>
    /// All checks run inside the command lock: type 0 or 1, slot 1–5, a CW mode, not transmitting,
    /// no pending transmit activity, and tuner state not 3. The command goes through the transport
    /// directly so its failure can be handled here.
    /// </summary>
    internal bool PlayCwMemory(int memoryType, int slot, out long generation)
    {
        generation = 0;
        using (EnterCommandLock())
        {
            if (!State.Connected || State.Powered == false || !CwCatAvailable || memoryType is < 0 or > 1
                || slot is < 1 or > 5 || !IsCwMode(State.Mode) || State.Ptt || TransmitActivityPending
                || State.Tuner.GetValueOrDefault() == 3) return false;
            try { _tp!.Command($"KY{memoryType}{slot};", false, 600); }
            catch (Exception e)
            {
                State.LastError = e.Message;
                State.Connected = false;
                try { _tp!.Command($"KY{memoryType}0;", false, 600); } catch { }
                try { _tp!.Command("TX0;", false, 600); } catch { }
                return false;
            }
            // Playback state is set only after the start command went out.
            generation = Interlocked.Increment(ref _cwPlaybackGeneration);
            _cwPlaybackType = memoryType;
            _cwPlaybackRequested = true;
            State.CwMemoryPlaybackActive = true;
            _cwPlaybackSawTransmit = false;
            _cwPlaybackRxSince = 0;
            // Any previous watchdog is cancelled before a new one is created.
            _cwPlaybackSafety?.Cancel();
            _cwPlaybackSafety?.Dispose();
            var safety = _cwPlaybackSafety = new CancellationTokenSource();
            var safetyToken = safety.Token;
            var playbackGeneration = generation;
            // After 65 s the watchdog stops playback by generation, so it cannot stop a newer
            // playback started meanwhile.
            Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(65), safetyToken).ConfigureAwait(false);
                    if (!safetyToken.IsCancellationRequested && _cwPlaybackRequested)
                    {
                        CwDiagnostics.Log($"CW memory watchdog stopping KY{memoryType}{slot} after 65 seconds");
                        StopCwMemoryPlayback(playbackGeneration);
                    }
                }
                catch (OperationCanceledException) { }
            });
            return true;
        }
    }

    public void StopCwMemoryPlayback() => StopCwMemoryPlaybackCore(null);

    internal bool StopCwMemoryPlayback(long expectedGeneration) => StopCwMemoryPlaybackCore(expectedGeneration);

    /// <summary>
    /// An unlocked fast path returns when idle; the check repeats inside the lock. A generation
    /// mismatch means a newer playback owns the radio and it is left alone. Local state clears even
    /// when the transport is closed, but stop commands, PTT clearing and the true result happen
    /// only when it is open.
    /// </summary>
    private bool StopCwMemoryPlaybackCore(long? expectedGeneration)
    {
        if (!_cwPlaybackRequested) return false;
        var stopped = false;
        using (EnterCommandLock())
        {
            if (!_cwPlaybackRequested ||
                (expectedGeneration is { } expected && expected != CwMemoryPlaybackGeneration)) return false;
            _cwPlaybackRequested = false;
            State.CwMemoryPlaybackActive = false;
            _cwPlaybackSawTransmit = false;
            _cwPlaybackRxSince = 0;
            _cwPlaybackSafety?.Cancel();
            _cwPlaybackSafety?.Dispose();
            _cwPlaybackSafety = null;
            if (_tp is { IsOpen: true })
            {
                Raw($"KY{_cwPlaybackType}0;", false);
                Raw("TX0;", false);
                State.Ptt = false;
                stopped = true;
            }
        }
        if (stopped) Emit();
        return stopped;
    }

    /// <summary>
    /// Uppercases, drops ';' and anything outside printable ASCII, stops at 50 characters and trims
    /// trailing spaces, e.g. "cq de;x\t" → "CQ DEX".
    /// </summary>
    public static string SanitizeCwMemory(string? text)
    {
        if (string.IsNullOrEmpty(text)) return "";
        var builder = new StringBuilder(CwMemoryMaxLength);
        foreach (var ch in text.ToUpperInvariant())
        {
            if (builder.Length >= CwMemoryMaxLength) break;
            if (ch != ';' && ch is >= ' ' and <= '~') builder.Append(ch);
        }
        return builder.ToString().TrimEnd();
    }

    /// <summary>
    /// Text follows "KM" and the slot digit, with the semicolon and trailing spaces trimmed; a
    /// reply echoing another slot gives null.
    /// </summary>
    public string? ReadCwMemoryText(int slot)
    {
        if (!CwCatAvailable || slot is < 1 or > 5) return null;
        var answer = Raw($"KM{slot};");
        if (answer is null || answer.Length < 3 || !answer.StartsWith($"KM{slot}", StringComparison.Ordinal)) return null;
        return answer[3..].TrimEnd(';').TrimEnd();
    }

    /// <summary>
    /// Returns the sanitized text even when nothing was sent, so callers see what would be stored.
    /// </summary>
    public string WriteCwMemoryText(int slot, string? text)
    {
        var sanitized = SanitizeCwMemory(text);
        if (!CwCatAvailable || slot is < 1 or > 5) return sanitized;
        Raw($"KM{slot}{sanitized};", false);
        return sanitized;
    }

    /// <summary>
    /// An empty or '?' reply is treated as an unused channel; the tag comes from a separate MT
    /// read.
    /// </summary>
    public RadioMemoryChannel? ReadMemoryChannel(int channel)
    {
        if (!State.Connected || channel < 1 || channel > RadioMemoryChannelCount) return null;
        var answer = Raw($"MR{channel:000};");
        if (answer is null || answer.Length <= 2 || answer.StartsWith('?')) return null;
        return ParseMemoryChannel(channel, answer, Raw($"MT{channel:000};"));
    }

    internal static RadioMemoryChannel? ParseMemoryChannel(int channel, string? channelAnswer, string? tagAnswer)
    {
        // Nine digits at positions 5–13 with NumberStyles.None, so signs and spaces are rejected;
        // frequencies outside 30 kHz–75 MHz give null.
        if (channelAnswer is null || channelAnswer.Length < 22 ||
            !channelAnswer.StartsWith($"MR{channel:000}", StringComparison.Ordinal) ||
            !long.TryParse(channelAnswer.AsSpan(5, 9), NumberStyles.None, null, out var hz) ||
            hz is < 30000 or > 75000000) return null;
        // The mode code is the single character at 21; an unknown code leaves mode null rather
        // than failing the channel.
        var mode = CatCommands.CodeToMode.TryGetValue(channelAnswer[21].ToString(), out var m) ? m : null;
        var tag = tagAnswer is null || tagAnswer.Length < 7 ||
                  !tagAnswer.StartsWith($"MT{channel:000}", StringComparison.Ordinal)
            ? ""
            : tagAnswer[6..].TrimEnd(';').Trim();
        return new RadioMemoryChannel(channel, hz, mode, tag);
    }

    /// <summary>
    /// Reads channels 1–99 in order, skipping unused ones. Cancellation is checked per channel, and
    /// a disconnect throws, discarding channels read so far.
    /// </summary>
    public Task<IReadOnlyList<RadioMemoryChannel>> ReadRadioMemoriesAsync(CancellationToken cancellationToken) =>
        Task.Run<IReadOnlyList<RadioMemoryChannel>>(() =>
        {
            var channels = new List<RadioMemoryChannel>();
            for (var channel = 1; channel <= RadioMemoryChannelCount; channel++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (!State.Connected)
                    throw new InvalidOperationException("The FT-710 disconnected while its memories were being read.");
                var entry = ReadMemoryChannel(channel);
                if (entry is not null) channels.Add(entry);
            }
            return channels;
        }, cancellationToken);

    /// <summary>
    /// The address must be in RadioMenuCatalog. The value starts at index 8, right after "EX" and
    /// the six-digit address, with the semicolon and trailing spaces trimmed.
    /// </summary>
    public string? ReadMenuValue(string address)
    {
        if (!State.Connected || RadioMenuCatalog.Find(address) is null) return null;
        var answer = Raw("EX" + address + ";");
        if (answer is null || answer.Length <= 8 || !answer.StartsWith("EX" + address, StringComparison.Ordinal)) return null;
        return answer[8..].TrimEnd(';').TrimEnd();
    }

    /// <summary>
    /// Checks run in order: unknown address, encoding error, then disconnection, each throwing. The
    /// return is the value read back, not the value written.
    /// </summary>
    public string? WriteMenuValue(string address, string value)
    {
        var item = RadioMenuCatalog.Find(address)
            ?? throw new InvalidOperationException("Unknown menu item " + address + ".");
        var encoded = item.Encode(value, out var error);
        if (encoded is null) throw new InvalidOperationException(error);
        if (!State.Connected) throw new InvalidOperationException("The FT-710 is not connected.");
        Raw("EX" + address + encoded + ";", false);
        CatConnectionProbe.Log($"Menu {item.Code} {item.Name} set to {encoded} from the RADIO MENU tab");
        return ReadMenuValue(address);
    }

    /// <summary>
    /// Reads addresses one by one; cancellation or a disconnect throws and the partial dictionary
    /// is lost.
    /// </summary>
    public Task<IReadOnlyDictionary<string, string?>> ReadMenuAsync(IReadOnlyList<string> addresses,
        CancellationToken cancellationToken) =>
        Task.Run<IReadOnlyDictionary<string, string?>>(() =>
        {
            var values = new Dictionary<string, string?>(StringComparer.Ordinal);
            foreach (var address in addresses)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (!State.Connected) throw new InvalidOperationException("The FT-710 is not connected.");
                values[address] = ReadMenuValue(address);
            }
            return values;
        }, cancellationToken);

    public Task<string?> WriteMenuAsync(string address, string value, CancellationToken cancellationToken) =>
        Task.Run(() => WriteMenuValue(address, value), cancellationToken);

    public void SetPtt(bool on)
    {
        bool send;
        lock (_pttOwnerLock)
        {
            // The internal claim is recorded first, whether or not anything is sent.
            _internalPttOwned = on;
            // A key-up is sent only when no external client still holds transmit; a key-down is
            // always attempted.
            send = on || _externalPttOwners.Count == 0;
        }
        if (!send) return;
        Interlocked.Increment(ref _pttGeneration);
        if (!on) Interlocked.Exchange(ref _pttReleasePending, 1);
        if (on) _awaitingReleaseConfirm = false;
        else BeginReleaseConfirm();
        // Key-down takes key-down priority so poll reads and release retries step aside until it
        // is done.
        var priority = on ? PrioritiseKeyDown() : null;
        try
        {
            using (EnterCommandLock())
            {
                // Refusal clears the internal claim again so it cannot block later releases.
                if (on && (State.Powered == false || _cwPlaybackRequested || State.Tuner.GetValueOrDefault() == 3))
                {
                    lock (_pttOwnerLock) _internalPttOwned = false;
                    throw new InvalidOperationException(State.Powered == false
                        ? "The radio is powered off. Power it on before transmitting."
                        : "Stop CW memory playback or tuning before starting another transmit operation.");
                }
                Raw(on ? "TX1;" : "TX0;", false);
                State.Ptt = on;
                if (on) KickTxMeters();
                Interlocked.Exchange(ref _pttCacheTimestamp, Stopwatch.GetTimestamp());
            }
            Emit();
        }
        finally
        {
            // The release-pending flag is cleared even when the write fails.
            if (!on) Interlocked.Exchange(ref _pttReleasePending, 0);
            priority?.Dispose();
        }
    }

    const string CwBreakInTypeMenu = "020116";
    // CW memory text limit
    public const int CwMemoryMaxLength = 50;
    // FT-710 "MR001" … "MR099"
    public const int RadioMemoryChannelCount = 99;

    // EX030104 tuner type values.
    public const int TunerTypeInt = 0, TunerTypeIntFast = 1, TunerTypeExt = 2, TunerTypeAtas = 3;

    /// <summary>Test-only: the mock transport behind the CAT broker, or null.</summary>
    internal MockTransport? MockForTesting => (_tp as CatBroker)?.TransportForTesting as MockTransport;
    internal MockTransport? CwKeyingMockForTesting => _cwKeyingTransport as MockTransport;

    /// <summary>
    /// Public constructor using the default transports, port discovery and scope reader; the scope
    /// availability check is null here.
    /// </summary>
    public RadioService(Func<string, int, ITransport>? serialTransportFactory = null,
        Func<string, ITransport>? cwKeyingTransportFactory = null,
        Func<ITransport>? mockTransportFactory = null, Func<List<ComPortInfo>>? portDiscovery = null)
        : this(serialTransportFactory, cwKeyingTransportFactory, mockTransportFactory, portDiscovery,
            static () => new Ft4222ScopeReader(), null) { }

    /// <summary>
    /// Any factory left null falls back to the matching default.
    /// </summary>
    internal RadioService(Func<string, int, ITransport>? serialTransportFactory,
        Func<string, ITransport>? cwKeyingTransportFactory,
        Func<ITransport>? mockTransportFactory,
        Func<List<ComPortInfo>>? portDiscovery, Func<IScopeReader> scopeReaderFactory,
        Func<bool>? scopeDeviceAvailable)
    {
        _serialTransportFactory = serialTransportFactory ??
            ((port, baud) => new SerialTransport(port, baud, 20, false));
        _cwKeyingTransportFactory = cwKeyingTransportFactory ?? (port => new DtrKeyingTransport(port));
        _mockTransportFactory = mockTransportFactory ?? (() => new MockTransport("0800"));
        _portDiscovery = portDiscovery ?? PortDiscovery.Find;
        _scopeReaderFactory = scopeReaderFactory;
        _scopeDeviceAvailable = scopeDeviceAvailable;
    }

    public RadioState Connect(string? port = null, bool mock = false, int baud = 38400, string? cwKeyingPort = null)
    {
        // Any previous session is torn down first, including transmit release and the RF/SQL
        // restore.
        Disconnect();
        Interlocked.Exchange(ref _vfoACacheHz, 0);
        Interlocked.Exchange(ref _vfoACacheTimestamp, 0);
        Interlocked.Exchange(ref _modeCacheTimestamp, 0);
        Interlocked.Exchange(ref _pttCacheTimestamp, 0);
        // The new state is built separately and published only once a transport works; on failure
        // it is published carrying LastError.
        var state = new RadioState();
        try
        {
            if (mock)
            {
                _tp = CreateBroker(_mockTransportFactory());
                state.Port = "MOCK";
                state.Mock = true;
                _tp.Open();
                State = state;
                Detect();
            }
            else
            {
                port ??= PortDiscovery.BestCatPort();
                if (string.IsNullOrEmpty(port))
                    throw new InvalidOperationException("FT-710 CAT driver not detected. Connect and power on the radio, then install the Yaesu USB driver if needed.");
                state.Port = port;
                CatConnectionProbe.Log("CAT port selected: " + port);
                CatConnectionProbe.Log($"Configured baud: {baud}");
                string? idReply = null;
                var radioId = "";
                var failures = new List<string>();
                string? otherModel = null;
                // Each baud in ProbeOrder gets a fresh transport that is disposed unless it
                // validates.
                foreach (var probeBaud in CatConnectionProbe.ProbeOrder(baud))
                {
                    var transport = _serialTransportFactory(port, probeBaud);
                    try
                    {
                        CatConnectionProbe.Log($"Opening CAT port: {port} @ {probeBaud}");
                        transport.Open();
                        CatConnectionProbe.Log("CAT probe sent: ID;");
                        idReply = transport.Command(CatCommands.ReadId, true, 700);
                        CatConnectionProbe.Log("CAT response received: " + (idReply ?? "<timeout>"));
                        var model = CatCommands.ModelForIdReply(idReply);
                        // Fires for any recognised model, including models that fail validation.
                        if (model is not null) RadioIdentified?.Invoke(port, model);
                        var valid = CatConnectionProbe.TryValidateId(idReply, out radioId);
                        // A recognised but unsupported model stops probing at once, so the error
                        // names that model.
                        if (!valid && model is not null)
                        {
                            otherModel = model;
                            transport.Dispose();
                            break;
                        }
                        if (!valid)
                        {
                            failures.Add($"{probeBaud}: {(idReply is null ? "no response" : "invalid response '" + idReply + "'")}");
                            transport.Dispose();
                            continue;
                        }
                        _tp = CreateBroker(transport);
                        state.Baud = probeBaud;
                        CatConnectionProbe.Log($"CAT connection verified: {CatCommands.KnownIds[radioId]} ({radioId}) on {port} @ {probeBaud}");
                        break;
                    }
                    catch (Exception e)
                    {
                        failures.Add($"{probeBaud}: {e.Message}");
                        CatConnectionProbe.Log($"CAT probe failed on {port} @ {probeBaud}: {e.Message}");
                        transport.Dispose();
                    }
                }
                if (_tp is null && otherModel is not null)
                    throw new InvalidOperationException(port + " is connected to an " + otherModel + ", not the FT-710. Choose the FT-710's Enhanced COM port in Radio > CAT port.");
                if (_tp is null)
                    throw new InvalidOperationException($"CAT validation failed on {port}. No valid supported Yaesu ID response was received ({string.Join("; ", failures)}). Check the Enhanced COM port and the radio CAT-1 baud setting.");
                // The validated transport, now behind the broker, is opened again through the
                // broker before first use.
                _tp.Open();
                State = state;
                // The probe's reply and validated ID are reused, so Detect sends no second ID
                // query.
                Detect(idReply, radioId);
            }
            ReadAll();
            ApplyReceiveStartupDefaults();
            // Connected is set only after the full read; Raw works meanwhile because it checks
            // only the transport.
            State.Connected = true;
            Interlocked.Increment(ref _successfulConnectionCount);
            State.LastError = "";
            var keyingPort = cwKeyingPort;
            // A keying port is chosen automatically only for real connections without an explicit
            // port; discovery errors are ignored.
            if (keyingPort is null && !mock)
            {
                try { keyingPort = PortDiscovery.ChooseStandardPort(_portDiscovery())?.Device; }
                catch { }
            }
            ConfigureComputerCwKeyingPort(keyingPort, false);
            StartPoll();
            EnableScope();
        }
        catch (Exception e)
        {
            // Failure cleanup closes the keying port and the CAT transport; the scope and poll
            // thread are started only on success.
            CloseCwKeyingTransport();
            state.Connected = false;
            state.LastError = e.Message;
            State = state;
            try { _tp?.Dispose(); } catch { }
            _tp = null;
            CatConnectionProbe.Log("CAT connection failed: " + e.Message);
        }
        Emit();
        return State;
    }

    /// <summary>
    /// Returns the current state when already connected. Otherwise sends PS1 on a temporary
    /// transport, waits WakeFlushMs before closing it, then WakeBootDelayMs before a normal
    /// Connect.
    /// </summary>
    public RadioState WakeAndConnect(string? port, int baud = 38400, string? cwKeyingPort = null)
    {
        if (State.Connected) return State;
        if (string.IsNullOrWhiteSpace(port))
        {
            State = new RadioState
            {
                Connected = false,
                LastError = "FT-710 CAT port is not available. The radio cannot be powered on over USB unless the USB interface remains active in standby.",
            };
            CatConnectionProbe.Log("Cold soft power-on aborted: no CAT port available.");
            Emit();
            return State;
        }
        try
        {
            CatConnectionProbe.Log($"Cold soft power-on: opening {port} @ {baud} to send PS1;");
            using (var transport = _serialTransportFactory(port, baud))
            {
                transport.Open();
                transport.Command(CatCommands.WritePowerOn, false, 600);
                Thread.Sleep(WakeFlushMs);
            }
            Thread.Sleep(WakeBootDelayMs);
        }
        catch (Exception e)
        {
            CatConnectionProbe.Log("Cold soft power-on failed on " + port + ": " + e.Message);
            State = new RadioState { Connected = false, LastError = "FT-710 power-on failed on " + port + ": " + e.Message };
            Emit();
            return State;
        }
        return Connect(port, false, baud, cwKeyingPort);
    }

    private void EnableScope()
    {
        // Mock sessions get a status string only; no scope hardware is started.
        if (State.Mock)
        {
            State.ScopeStatus = "demo (mock)";
            return;
        }
        Raw("AI0;", false);
        EnsureScopeOutputOn();
        StartScopeLifecycle();
    }

    /// <summary>
    /// Restarts only the scope stream; no CAT commands and no change to the scope output setting.
    /// </summary>
    public RadioState StartScopeOnly()
    {
        StopScopeLifecycle();
        StartScopeLifecycle();
        Emit();
        return State;
    }

    public void EnsureScopeOutputOn()
    {
        // ScuLan10 is null when the reply is missing or malformed; only a definite off triggers a
        // write.
        var answer = Raw("EX030126;");
        State.ScuLan10 = answer is null || answer.Length < 9 || !answer.StartsWith("EX030126") ? null : answer[8] == '1';
        if (State.ScuLan10 != false) return;
        SetScopeOutput(true);
        // Polls the scope device every 500 ms for up to 8 s (16 checks) until it appears.
        for (var waited = 0; waited < 8000 && !Ft4222ScopeReader.Probe().Ft4222.HasValue; waited += 500)
            Thread.Sleep(500);
    }

    public void SetScopeOutput(bool on)
    {
        Raw($"EX030126{(on ? 1 : 0)};", false);
        State.ScuLan10 = on;
        Emit();
    }

    public (bool Running, string Status, long Frames) ScopeHealth
    {
        get
        {
            var scope = _scope;
            if (scope is null) return (false, State.ScopeStatus, 0L);
            return scope.Health;
        }
    }

    /// <summary>
    /// Mock sessions return false. Scope output is ensured only while connected, and a lifecycle is
    /// created if none exists.
    /// </summary>
    public bool RestartScope()
    {
        if (State.Mock) return false;
        if (State.Connected) EnsureScopeOutputOn();
        _scope ??= CreateScopeLifecycle();
        var restarted = _scope.RestartManual();
        State.ScopeStatus = _scope.Health.Item2;
        Emit();
        return restarted;
    }

    private void StartScopeLifecycle()
    {
        _scope = CreateScopeLifecycle();
        _scope.Start();
        State.ScopeStatus = _scope.Health.Item2;
    }

    private ScopeLifecycle CreateScopeLifecycle()
    {
        // The lifecycle asks for PTT through a callback, so it always sees the current State.
        var lifecycle = new ScopeLifecycle(_scopeReaderFactory, _scopeDeviceAvailable, null, 3, null, () => State.Ptt);
        var receiveGate = new ScopeReceiveGate();
        lifecycle.FrameReady += frame =>
        {
            RemoteTimingTrace.ScopeFrame(frame.TransmitFlag);
            // Frames the receive gate accepts go to ScopeFrame; others are forwarded to
            // TransmitScopeFrame only when both the frame and State say transmit, and dropped
            // otherwise.
            if (receiveGate.Accept(in frame, State.Ptt, DateTime.UtcNow.Ticks))
            {
                ScopeFrame?.Invoke(frame);
                return;
            }
            if (frame.TransmitFlag && State.Ptt) TransmitScopeFrame?.Invoke(frame);
        };
        lifecycle.StatusChanged += status =>
        {
            State.ScopeStatus = status;
            Emit();
        };
        return lifecycle;
    }

    private void StopScopeLifecycle()
    {
        try { _scope?.Dispose(); } catch { }
        _scope = null;
    }

    public void Disconnect()
    {
        // Teardown order: release external owners and any local key-down, release the CW key, stop
        // playback, close the keying port, stop the scope, then stop the poll thread before the
        // transport goes.
        ReleaseAllExternalPtt();
        try { if (State.Ptt) SetPtt(false); } catch { }
        ReleaseComputerCwKey();
        StopCwMemoryPlayback();
        CloseCwKeyingTransport();
        StopScopeLifecycle();
        _pollCts?.Cancel();
        // Waits at most 1 s for the poll thread to finish.
        if (_pollThread is { IsAlive: true }) _pollThread.Join(1000);
        _pollThread = null;
        try
        {
            // Restores the knob function only when one was captured, it differs from the current
            // value and the transport is still open; errors are ignored.
            if (_operatorRfSqlVr >= 0 && State.RfSqlVr != _operatorRfSqlVr && _tp is { IsOpen: true })
            {
                Raw($"EX030102{_operatorRfSqlVr};", false);
                CatConnectionProbe.Log($"RF/SQL VR restored to operator setting (EX030102{_operatorRfSqlVr}) on disconnect");
            }
        }
        catch { }
        _operatorRfSqlVr = -1;
        try { _tp?.Dispose(); } catch { }
        _tp = null;
        Interlocked.Exchange(ref _vfoACacheHz, 0);
        Interlocked.Exchange(ref _vfoACacheTimestamp, 0);
        var wasConnected = State.Connected;
        State.Connected = false;
        State.Ptt = false;
        _cwKeyingStatus = "DISCONNECTED";
        // Emits only when a connected session actually ended.
        if (wasConnected) Emit();
    }

    /// <summary>
    /// Every broker transaction is forwarded to CatTransactionCompleted. With timing tracing on,
    /// write-only commands and PS commands are also logged with run and queue times.
    /// </summary>
    private CatBroker CreateBroker(ITransport transport)
    {
        var broker = new CatBroker(transport);
        broker.TransactionCompleted += transaction => CatTransactionCompleted?.Invoke(transaction);
        if (RemoteTimingTrace.Enabled)
        {
            broker.TransactionCompleted += transaction =>
            {
                var command = transaction.Command;
                if (transaction.ExpectedReply && !command.StartsWith("PS", StringComparison.Ordinal)) return;
                RemoteTimingTrace.Log("cat",
                    $"{command} done in {transaction.Duration.TotalMilliseconds:F1} ms (queued {transaction.QueueDuration.TotalMilliseconds:F1} ms)" +
                    (transaction.Response is { } response ? " -> " + response : "") +
                    (transaction.Error is { } error ? " ERROR " + error.Message : ""));
            };
        }
        return broker;
    }

    public bool SupportsComputerCwKeying => _cwKeyingTransport is { IsOpen: true, SupportsCwKeying: true };

    public string? ComputerCwKeyingPort => _cwKeyingPortName;

    public string ComputerCwKeyingStatus => !State.Connected ? "DISCONNECTED" : _cwKeyingStatus;

    public void ConfigureComputerCwKeyingPort(string? port) => ConfigureComputerCwKeyingPort(port, true);

    /// <summary>
    /// Releases and closes any current keying port first. Disconnected sessions only remember the
    /// port; mock sessions always use the mock transport; a port equal to the CAT port is refused
    /// with a conflict status.
    /// </summary>
    private void ConfigureComputerCwKeyingPort(string? port, bool emit)
    {
        using (EnterCommandLock())
        {
            ReleaseComputerCwKey();
            CloseCwKeyingTransport();
            _cwKeyingPortName = string.IsNullOrWhiteSpace(port) ? null : port.Trim();
            if (!State.Connected)
                _cwKeyingStatus = _cwKeyingPortName is null
                    ? "CW KEYING PORT NOT SELECTED"
                    : "CW KEYING PORT: " + _cwKeyingPortName + " SELECTED";
            else if (State.Mock)
            {
                _cwKeyingPortName = "MOCK";
                OpenMockCwKeyingTransport();
            }
            else if (_cwKeyingPortName is null)
                _cwKeyingStatus = "CW KEYING PORT NOT SELECTED";
            else if (_cwKeyingPortName.Equals(State.Port, StringComparison.OrdinalIgnoreCase))
                _cwKeyingStatus = "CW KEYING PORT CONFLICTS WITH CAT";
            else
                OpenCwKeyingTransport(_cwKeyingPortName);
        }
        if (emit) Emit();
    }

    private void OpenMockCwKeyingTransport()
    {
        try
        {
            _cwKeyingTransport = _mockTransportFactory();
            _cwKeyingTransport.Open();
            if (!_cwKeyingTransport.SupportsCwKeying)
                throw new NotSupportedException("Mock keying transport is unavailable.");
            _cwKeyingTransport.SetCwKey(false);
            _cwKeyingStatus = "CW KEYING: MOCK READY";
        }
        catch (Exception e)
        {
            CloseCwKeyingTransport();
            _cwKeyingStatus = "CW KEYING PORT ERROR: " + e.Message;
        }
    }

    /// <summary>
    /// The key line is set up before readiness is reported, and the port must still be open
    /// afterwards. Access and I/O errors report BUSY; other errors report the message.
    /// </summary>
    private void OpenCwKeyingTransport(string port)
    {
        try
        {
            _cwKeyingTransport = _cwKeyingTransportFactory(port);
            _cwKeyingTransport.Open();
            if (!_cwKeyingTransport.SupportsCwKeying)
                throw new NotSupportedException("Selected serial transport does not support DTR keying.");
            _cwKeyingTransport.SetCwKey(false);
            if (!_cwKeyingTransport.IsOpen)
                throw new IOException("The keying port closed while opening.");
            _cwKeyingStatus = "CW KEYING: " + port + " READY";
            CatConnectionProbe.Log("CW keying port opened: " + port + " (DTR and RTS low)");
        }
        catch (UnauthorizedAccessException)
        {
            CloseCwKeyingTransport();
            _cwKeyingStatus = "CW KEYING PORT BUSY";
        }
        catch (IOException)
        {
            CloseCwKeyingTransport();
            _cwKeyingStatus = "CW KEYING PORT BUSY";
        }
        catch (Exception e)
        {
            CloseCwKeyingTransport();
            _cwKeyingStatus = "CW KEYING PORT ERROR: " + e.Message;
        }
    }

    /// <summary>
    /// Key and PTT lines are dropped before disposal, each step in its own try so one failure
    /// cannot skip the rest.
    /// </summary>
    private void CloseCwKeyingTransport()
    {
        using (EnterCommandLock())
        {
            try
            {
                if (_cwKeyingTransport is { IsOpen: true, SupportsCwKeying: true } keying) keying.SetCwKey(false);
            }
            catch { }
            try
            {
                if (_cwKeyingTransport is { IsOpen: true } open && open is ICwPttTransport ptt) ptt.SetCwPtt(false);
            }
            catch { }
            try { _cwKeyingTransport?.Dispose(); } catch { }
            _cwKeyingTransport = null;
        }
    }

    public void SetComputerCwKey(bool down)
    {
        using (EnterCommandLock())
        {
            // Throws when no open keying-capable port is configured.
            if (_cwKeyingTransport is not { IsOpen: true, SupportsCwKeying: true } keying)
                throw new InvalidOperationException("Keyboard CW requires the FT-710 Standard COM port and PC KEYING = DTR.");
            keying.SetCwKey(down);
        }
    }

    public void ReleaseComputerCwKey()
    {
        using (EnterCommandLock())
        {
            try
            {
                if (_cwKeyingTransport is { IsOpen: true, SupportsCwKeying: true } keying) keying.SetCwKey(false);
            }
            catch { }
            try
            {
                if (_cwKeyingTransport is { IsOpen: true } open && open is ICwPttTransport ptt) ptt.SetCwPtt(false);
            }
            catch { }
        }
    }

    public bool SupportsComputerCwPtt =>
        _cwKeyingTransport is { IsOpen: true, SupportsCwKeying: true } and ICwPttTransport;

    public void SetComputerCwPtt(bool on)
    {
        using (EnterCommandLock())
        {
            if (_cwKeyingTransport is { IsOpen: true, SupportsCwKeying: true } keying && keying is ICwPttTransport ptt)
            {
                ptt.SetCwPtt(on);
                return;
            }
            throw new InvalidOperationException("RTS PTT needs the FT-710 Standard COM keying port.");
        }
    }

    /// <summary>
    /// The setting is the reply's second-to-last character, 0–3; compare it with PcKeyingRts and
    /// PcKeyingDtr.
    /// </summary>
    public int? ReadPcKeying()
    {
        if (!State.Connected) return null;
        using (EnterCommandLock())
        {
            var answer = Raw($"EX{PcKeyingMenu};");
            if (answer is not null && answer.Length >= 9 &&
                answer.StartsWith($"EX{PcKeyingMenu}", StringComparison.Ordinal) && answer[^2] is >= '0' and <= '3')
                return answer[^2] - '0';
            return null;
        }
    }

    /// <summary>
    /// Mock sessions skip ID validation. An unknown ID gets a generic model name, and the power
    /// state is read here so the first poll already knows it.
    /// </summary>
    private void Detect(string? idResponse = null, string? validatedRadioId = null)
    {
        var answer = idResponse ?? Raw(CatCommands.ReadId);
        var radioId = validatedRadioId ??
            (answer is null || !answer.StartsWith("ID") ? "" : answer[2..].TrimEnd(';'));
        if (!State.Mock && !CatConnectionProbe.TryValidateId(answer, out _))
            throw new InvalidOperationException("CAT validation failed: ID probe returned " + (answer ?? "no response") + ".");
        State.RadioId = radioId;
        State.Model = CatCommands.KnownIds.TryGetValue(radioId, out var model)
            ? model
            : "Yaesu CAT radio (ID " + (radioId.Length > 0 ? radioId : "?") + ")";
        var power = Raw(CatCommands.ReadPower);
        if (power is not null && power.StartsWith("PS") && power.Length > 2) State.Powered = power[2] == '1';
    }

    /// <summary>
    /// The command is normalised to an uppercase body without the semicolon. TX1, TX0 and mode
    /// changes are handled specially; everything else is forwarded and local state updated from the
    /// body.
    /// </summary>
    public string? ExecuteExternalCat(string clientId, string command, bool expectReply,
        int timeoutMs = 600, CancellationToken cancellationToken = default)
    {
        if (_tp is not CatBroker broker || !State.Connected)
            throw new InvalidOperationException("The radio CAT connection is not available.");
        var body = command.Trim().TrimEnd(';').ToUpperInvariant();
        if (body == "TX1")
        {
            // The client becomes an owner before sending, so a concurrent internal key-up cannot
            // release its transmit.
            lock (_pttOwnerLock) _externalPttOwners.Add(clientId);
            Interlocked.Increment(ref _pttGeneration);
            try
            {
                string? response;
                using (EnterCommandLock())
                {
                    if (State.Powered == false)
                        throw new InvalidOperationException("The radio is powered off. Power it on before transmitting.");
                    response = broker.Command(clientId, command, expectReply, timeoutMs, cancellationToken);
                    _awaitingReleaseConfirm = false;
                    State.Ptt = true;
                    KickTxMeters();
                    Interlocked.Exchange(ref _pttCacheTimestamp, Stopwatch.GetTimestamp());
                }
                Emit();
                return response;
            }
            catch
            {
                lock (_pttOwnerLock) _externalPttOwners.Remove(clientId);
                try{broker.Command(clientId + "-ptt-safety","TX0;",false,timeoutMs,CancellationToken.None);}catch{}
                State.Ptt = false;
                Interlocked.Exchange(ref _pttCacheTimestamp, Stopwatch.GetTimestamp());
                throw;
            }
        }
        if (body == "TX0")
        {
            bool externalRelease;
            lock (_pttOwnerLock)
                externalRelease = _externalPttOwners.Remove(clientId) &&
                    _externalPttOwners.Count == 0 && !_internalPttOwned;
            // Returns null without sending when another client or the app still holds transmit.
            if (!externalRelease) return null;
            Interlocked.Increment(ref _pttGeneration);
            Interlocked.Exchange(ref _pttReleasePending, 1);
            BeginReleaseConfirm();
            try
            {
                var response = broker.Command(clientId, command, expectReply, timeoutMs, cancellationToken);
                State.Ptt = false; Interlocked.Exchange(ref _pttCacheTimestamp, Stopwatch.GetTimestamp()); Emit();
                return response;
            }
            catch
            {
                // A failed release restores the claim so the owner set keeps matching the radio.
                lock (_pttOwnerLock) _externalPttOwners.Add(clientId);
                throw;
            }
            finally { Interlocked.Exchange(ref _pttReleasePending, 0); }
        }
        if (body.StartsWith("MD0", StringComparison.Ordinal) && body.Length > 3)
            return ExecuteExternalModeChangePreservingFrequency(broker, clientId, command, body,
                expectReply, timeoutMs, cancellationToken);
        var result = broker.Command(clientId, command, expectReply, timeoutMs, cancellationToken);
        // A plain FA read reply refreshes the VFO A cache.
        if (body == "FA" && TryParseFrequencyAnswer(result, out var frequency)) RecordVfoA(frequency);
        RefreshExternalStateChange(body);
        return result;
    }

    private string? ExecuteExternalModeChangePreservingFrequency(CatBroker broker, string clientId, string command,
        string body, bool expectReply, int timeoutMs, CancellationToken cancellationToken)
    {
        string? response;
        // Hold the radio gate across the complete external transaction, so no other client can
        // select the other VFO between the mode change and the frequency restore.
        using (EnterCommandLock())
        {
            // The active VFO and its cached frequency are taken before the mode change; a null or
            // zero frequency skips the restore.
            var frequencyVfo = char.ToLowerInvariant(State.ActiveVfo) == 'b' ? 'b' : 'a';
            var requestedFrequency = frequencyVfo == 'a' ? State.VfoA : State.VfoB;
            response = broker.Command(clientId, command, expectReply, timeoutMs, cancellationToken);
            if (requestedFrequency is { } hz && hz > 0)
            {
                var fa = frequencyVfo == 'a' ? "FA" : "FB";
                var restore = fa + CatCommands.EncodeFreq(hz) + ";";
                broker.Command(clientId, restore, expectReply: false, timeoutMs, CancellationToken.None);
                if (frequencyVfo == 'a') RecordVfoA(hz);
                else State.VfoB = hz;
            }
        }
        RefreshExternalStateChange(body);
        return response;
    }

    /// <summary>
    /// Returns the last recorded VFO A, succeeding only while connected with a positive value.
    /// </summary>
    public bool TryGetCachedVfoA(TimeSpan maxAge, out long hz)
    {
        hz = Interlocked.Read(ref _vfoACacheHz);
        return State.Connected && hz > 0;
    }

    public bool CwMemoryPlaybackActive => _cwPlaybackRequested;

    private TimeSpan CwPlaybackEndHold
    {
        get
        {
            // Example at 20 wpm and 300 ms delay: 8400/20 = 420, plus 300 plus 400 = 1120 ms.
            // Results clamp to 1000–3500 ms, and missing values default to 20 wpm and 300 ms.
            var wpm = State.CwSpeedWpm is { } speed && speed > 0 ? speed : 20;
            var wordGapMs = 8400d / wpm;
            var delayMs = State.CwDelayMs is { } delay && delay > 0 ? delay : 300;
            return TimeSpan.FromMilliseconds(Math.Clamp(wordGapMs + delayMs + 400d, 1000d, 3500d));
        }
    }

    /// <summary>
    /// Playback counts as finished only after transmit was seen and receive then held for
    /// CwPlaybackEndHold. The first receive sighting starts the timer and any transmit resets it.
    /// </summary>
    private void ObserveCwMemoryTransmitState()
    {
        using (EnterCommandLock())
        {
            if (!_cwPlaybackRequested) return;
            if (State.Ptt)
            {
                _cwPlaybackSawTransmit = true;
                _cwPlaybackRxSince = 0;
                return;
            }
            if (!_cwPlaybackSawTransmit) return;
            var now = Stopwatch.GetTimestamp();
            if (_cwPlaybackRxSince == 0)
            {
                _cwPlaybackRxSince = now;
                return;
            }
            if (Stopwatch.GetElapsedTime(_cwPlaybackRxSince, now) < CwPlaybackEndHold) return;
            _cwPlaybackRxSince = 0;
            _cwPlaybackRequested = false;
            State.CwMemoryPlaybackActive = false;
            _cwPlaybackSawTransmit = false;
            _cwPlaybackSafety?.Cancel();
            _cwPlaybackSafety?.Dispose();
            _cwPlaybackSafety = null;
            CwDiagnostics.Log("CW radio-memory playback completed and returned to RX");
        }
    }

    public bool TryGetCachedMode(TimeSpan maxAge, out string mode)
    {
        mode = State.Mode ?? "";
        return State.Connected && !string.IsNullOrWhiteSpace(mode);
    }
    /// <summary>None until a state read has completed.</summary>
    public bool? RadioPowered => State.Connected ? State.Powered : false;
    /// <summary>
    /// Reports 1 or 0 from State, succeeding whenever connected.
    /// </summary>
    public bool TryGetCachedPtt(TimeSpan maxAge, out int ptt)
    {
        ptt = State.Ptt == true ? 1 : 0;
        return State.Connected;
    }
    private void RecordVfoA(long hz)
    {
        State.VfoA = hz;
        Interlocked.Exchange(ref _vfoACacheHz, hz);
        Interlocked.Exchange(ref _vfoACacheTimestamp, Stopwatch.GetTimestamp());
    }
    /// <summary>
    /// Example: "FA014074000;" gives 14074000. It needs the FA prefix, a closing semicolon and a
    /// positive value.
    /// </summary>
    private static bool TryParseFrequencyAnswer(string? answer, out long hz)
    {
        hz = 0;
        return answer is not null && answer.Length >= 4 && answer.StartsWith("FA", StringComparison.Ordinal)
            && answer.EndsWith(';') && long.TryParse(answer[2..^1], out hz) && hz > 0;
    }

    /// <summary>
    /// Sends TX0 only when this client held transmit and was the last owner with no internal claim.
    /// </summary>
    public void ReleaseExternalCatClient(string clientId)
    {
        bool releaseTransmit;
        lock (_pttOwnerLock)
            releaseTransmit = _externalPttOwners.Remove(clientId) &&
                _externalPttOwners.Count == 0 && !_internalPttOwned;
        if (!releaseTransmit) return;
        Interlocked.Increment(ref _pttGeneration);
        Interlocked.Exchange(ref _pttReleasePending, 1);
        BeginReleaseConfirm();
        try
        {
            Raw("TX0;", false);
            State.Ptt = false;
            Interlocked.Exchange(ref _pttCacheTimestamp, Stopwatch.GetTimestamp());
            Emit();
        }
        finally { Interlocked.Exchange(ref _pttReleasePending, 0); }
    }

    /// <summary>
    /// Clears every external owner; TX0 goes out only if some existed, the app holds no claim and
    /// the transport is open, and its errors are ignored.
    /// </summary>
    public void ReleaseAllExternalPtt()
    {
        bool releaseTransmit;
        lock (_pttOwnerLock)
        {
            releaseTransmit = _externalPttOwners.Count > 0 && !_internalPttOwned;
            _externalPttOwners.Clear();
        }
        if (releaseTransmit && _tp?.IsOpen == true)
        {
            BeginReleaseConfirm();
            try { Raw("TX0;", false); } catch { }
            State.Ptt = false;
            Interlocked.Exchange(ref _pttCacheTimestamp, Stopwatch.GetTimestamp());
            Emit();
        }
    }
    internal int ExternalPttOwnerCount { get { lock (_pttOwnerLock) return _externalPttOwners.Count; } }

    // Hints which already-read facts the poll loop should re-read after an external write.
    [Flags]
    private enum ExternalRefresh { None = 0, VfoA = 1, VfoB = 2, Mode = 4, VfoSelection = 8, Ptt = 16 }
    /// <summary>
    /// Examples: "FA014074000" sets VfoA; a bare "FA" read sets nothing; "SV" sets both VFOs and
    /// the selection.
    /// </summary>
    private void HintExternalStateChange(string command)
    {
        var hint = command switch
        {
            _ when command.StartsWith("FA", StringComparison.Ordinal) && command.Length > 2 => ExternalRefresh.VfoA,
            _ when command.StartsWith("FB", StringComparison.Ordinal) && command.Length > 2 => ExternalRefresh.VfoB,
            _ when command.StartsWith("MD", StringComparison.Ordinal) && command.Length > 3 => ExternalRefresh.Mode,
            _ when command.StartsWith("VS", StringComparison.Ordinal) && command.Length > 2 => ExternalRefresh.VfoSelection,
            "SV" => ExternalRefresh.VfoA | ExternalRefresh.VfoB | ExternalRefresh.VfoSelection,
            _ => ExternalRefresh.None
        };
        if (hint != ExternalRefresh.None) Interlocked.Or(ref _externalRefreshHints, (int)hint);
    }

    /// <summary>
    /// Applies the written value locally right away, and the hint makes the poll loop confirm it.
    /// An FA write may also recenter the fixed scope.
    /// </summary>
    private void RefreshExternalStateChange(string command)
    {
        HintExternalStateChange(command);
        if (command.StartsWith("FA", StringComparison.Ordinal) && command.Length > 2 &&
            long.TryParse(command.AsSpan(2), out var hz))
        {
            RecordVfoA(hz);
            RecenterFixedScopeIfOutside(hz);
        }
        else if (command.StartsWith("FB", StringComparison.Ordinal) && command.Length > 2 &&
            long.TryParse(command.AsSpan(2), out var hzB)) State.VfoB = hzB;
        else if (command.StartsWith("MD0", StringComparison.Ordinal) && command.Length > 3)
        {
            var code = command[3..];
            State.Mode = CatCommands.CodeToMode.GetValueOrDefault(code, code);
            Interlocked.Exchange(ref _modeCacheTimestamp, Stopwatch.GetTimestamp());
        }
        else if (command.StartsWith("VS", StringComparison.Ordinal) && command.Length > 2)
            State.ActiveVfo = command[2] == '1' ? 'b' : 'a';
        Emit();
    }

    /// <summary>Keeps an external frequency write visible in the fixed scope window: only a
    /// frequency outside the current window recenters it.</summary>
    private void RecenterFixedScopeIfOutside(long frequency)
    {
        // Only in fixed scope mode. An unknown window, where right is not above left, also
        // recenters.
        if (ScopeCenterMode(State.ScopeModeIdx) != 2) return;
        var left = State.ScopeWinLeft;
        var right = State.ScopeWinRight;
        if (right > left && frequency >= left && frequency <= right) return;
        SetScopeFixedWindowCentered(frequency);
    }

    private void ApplyExternalRefreshHints()
    {
        // Swapping to zero consumes every hint at once; hints set after the swap wait for the next
        // pass.
        var hints = Interlocked.Exchange(ref _externalRefreshHints, 0);
        if ((hints & (int)ExternalRefresh.VfoA) != 0) ReadControl("vfoa");
        if ((hints & (int)ExternalRefresh.VfoB) != 0) ReadControl("vfob");
        if ((hints & (int)ExternalRefresh.Mode) != 0) ReadMode();
        if ((hints & (int)ExternalRefresh.VfoSelection) != 0) ReadControl("vfo_sel");
    }

    /// <summary>
    /// Menu addresses for modulation source and gain per mode family; other modes have none and
    /// their readers return null or false.
    /// </summary>
    private static (string source, string gain)? ModAddr(string? mode) => mode switch
    {
        "USB" or "LSB" => ("010114", "010115"),
        "AM" or "AM-N" => ("010214", "010215"),
        "FM" or "FM-N" or "DATA-FM" => ("010313", "010314"),
        "DATA" or "DATA-L" or "RTTY-L" or "RTTY-U" => ("010414", "010415"),
        _ => null,
    };

    public int? ReadModSource(string? mode = null)
    {
        if (ModAddr(mode ?? State.Mode) is not { } addr) return null;
        var answer = Raw("EX" + addr.source + ";");
        if (answer is null || !answer.StartsWith("EX" + addr.source)) return null;
        return ExInt(answer, addr.source);
    }

    public bool SetModSource(int value, string? mode = null)
    {
        if (ModAddr(mode ?? State.Mode) is not { } addr) return false;
        // Source clamps to 0–3 and is sent without readback.
        Raw($"EX{addr.source}{Math.Clamp(value, 0, 3)};", false);
        return true;
    }

    internal static string? ModSourceAddress(string? mode) =>
        mode is not null && ModAddr(mode) is { } addr ? addr.source : null;

    public int? ReadUsbModGain(string? mode = null)
    {
        if (ModAddr(mode ?? State.Mode) is not { } addr) return null;
        var answer = Raw("EX" + addr.gain + ";");
        if (answer is null || !answer.StartsWith("EX" + addr.gain)) return null;
        return ExInt(answer, addr.gain);
    }

    public bool SetUsbModGain(int value, string? mode = null)
    {
        if (ModAddr(mode ?? State.Mode) is not { } addr) return false;
        // Gain clamps to 0–100 and is sent as three digits, e.g. 45 → 045.
        Raw($"EX{addr.gain}{Math.Clamp(value, 0, 100):D3};", false);
        return true;
    }

    public static IReadOnlyList<string> TxBpfLabelsFor(string? mode) =>
        mode is "USB" or "LSB" ? TxBpfLabelsSsb : TxBpfLabels;

    private static IReadOnlyList<int> TxBpfValuesFor(string? mode) =>
        mode is "USB" or "LSB" ? TxBpfValuesSsb : TxBpfValuesStd;

    /// <summary>
    /// Maps a menu value to its list index, e.g. SSB value 6 → index 5. A value missing from the
    /// list clamps instead, so standard value 6 → index 4.
    /// </summary>
    private static int TxBpfIndexForValue(string? mode, int ex)
    {
        var values = TxBpfValuesFor(mode);
        for (var i = 0; i < values.Count; i++)
            if (values[i] == ex) return i;
        return Math.Clamp(ex, 0, values.Count - 1);
    }

    /// <summary>
    /// FM modes have no TX BPF address, so TxBpfSupported is false there.
    /// </summary>
    private static string? TxBpfAddr(string? mode) => mode switch
    {
        "USB" or "LSB" => "010113",
        "AM" or "AM-N" => "010213",
        "DATA" or "DATA-L" or "RTTY-L" or "RTTY-U" => "010413",
        _ => null,
    };

    public bool TxBpfSupported => TxBpfAddr(State.Mode) is not null;

    private int? ReadTxBpfRaw(string addr)
    {
        var answer = Raw("EX" + addr + ";");
        int? raw = answer is null || !answer.StartsWith("EX" + addr) ? null : ExInt(answer, addr);
        CwDiagnostics.Log($"TX BPF read EX{addr}; -> {answer ?? "<no response>"} raw={raw?.ToString() ?? "<null>"} mode={State.Mode ?? "<unknown>"}");
        return raw;
    }

    public int? ReadTxBpf()
    {
        var addr = TxBpfAddr(State.Mode);
        if (addr is null)
        {
            State.TxBpf = null;
            return null;
        }
        var raw = ReadTxBpfRaw(addr);
        State.TxBpf = raw is { } value ? TxBpfIndexForValue(State.Mode, value) : null;
        return State.TxBpf;
    }

    public bool SetTxBpf(int index) => SetTxBpfFor(State.Mode, index);

    public int? ReadSsbTxBpf()
    {
        var raw = ReadTxBpfRaw("010113");
        return raw is { } value ? TxBpfIndexForValue("USB", value) : null;
    }

    public bool SetSsbTxBpf(int index) => SetTxBpfFor("USB", index);

    /// <summary>
    /// Writes, then re-reads to verify, up to three times. The stored index changes only when the
    /// address matches the current mode, so an SSB write made in AM leaves the displayed value
    /// alone.
    /// </summary>
    private bool SetTxBpfFor(string? mode, int index)
    {
        var addr = TxBpfAddr(mode ?? "");
        if (addr is null) return false;
        var appliesToCurrentMode = TxBpfAddr(State.Mode ?? "") == addr;
        var values = TxBpfValuesFor(mode);
        index = Math.Clamp(index, 0, values.Count - 1);
        var ex = values[index];
        var command = $"EX{addr}{ex};";
        int? actual = null;
        for (var attempt = 1; attempt <= 3; attempt++)
        {
            CwDiagnostics.Log($"TX BPF write {command} (index {index}) attempt={attempt} mode={State.Mode ?? "<unknown>"}");
            Raw(command, false);
            // Waits 80, 120 and 160 ms on successive attempts.
            Thread.Sleep(40 + attempt * 40);
            actual = ReadTxBpfRaw(addr);
            if (actual == ex)
            {
                if (appliesToCurrentMode)
                {
                    State.TxBpf = index;
                    Emit();
                }
                return true;
            }
            CwDiagnostics.Log($"TX BPF verify retry requested_ex={ex} actual_ex={actual?.ToString() ?? "<null>"} attempt={attempt} mode={State.Mode ?? "<unknown>"}");
        }
        CwDiagnostics.Log($"TX BPF verify FAILED requested_ex={ex} actual_ex={actual?.ToString() ?? "<null>"} mode={State.Mode ?? "<unknown>"}");
        if (appliesToCurrentMode)
        {
            // After three failed checks State shows what the radio reported, or null.
            State.TxBpf = actual is { } value ? TxBpfIndexForValue(State.Mode, value) : null;
            Emit();
        }
        return false;
    }

    /// <summary>
    /// No clamp and no readback; FilterIdx takes the written value.
    /// </summary>
    public void SetFilterWidth(int shIndex)
    {
        Raw($"SH00{shIndex:D2};", false);
        State.FilterIdx = shIndex;
        Emit();
    }

    private char? ReadActiveVfo()
    {
        var answer = Raw("VS;");
        if (answer is null || answer.Length < 3 || !answer.StartsWith("VS")) return null;
        return answer[2] == '1' ? 'b' : 'a';
    }

    public void SetActiveVfo(char vfo)
    {
        var wanted = char.ToLowerInvariant(vfo) == 'b' ? 'b' : 'a';
        using (EnterCommandLock())
        {
            // Sends the swap only when the radio's reported VFO differs, falling back to the
            // cached VFO if the read fails.
            if ((ReadActiveVfo() ?? State.ActiveVfo) != wanted)
            {
                Raw("SV;", false);
                Thread.Sleep(60);
            }
            PublishActiveVfoWithItsMode(ReadActiveVfo() ?? wanted);
        }
        Emit();
    }

    public void SwapVfo()
    {
        using (EnterCommandLock())
        {
            // If the read after the swap fails, the opposite of the cached VFO is assumed.
            var expected = State.ActiveVfo == 'a' ? 'b' : 'a';
            Raw("SV;", false);
            Thread.Sleep(60);
            PublishActiveVfoWithItsMode(ReadActiveVfo() ?? expected);
        }
        Emit();
    }

    private void PublishActiveVfoWithItsMode(char vfo)
    {
        // Mode is queried before taking the gate and skipped while transmitting, so the gate is
        // never held during I/O.
        var mode = State.Ptt ? null : QueryMode();
        lock (_emitGate)
        {
            State.ActiveVfo = vfo;
            if (mode is not null) State.Mode = mode;
        }
    }

    public void CopyVfoAToB()
    {
        // Waits 60 ms before reading VFO B back.
        Raw("AB;", false);
        Thread.Sleep(60);
        ReadControl("vfob");
        Emit();
    }

    private void ReadSplit()
    {
        var answer = Raw("ST;");
        if (answer is not null && answer.Length >= 4 && answer.StartsWith("ST") && answer[2] is ('0' or '1'))
            State.Split = answer[2] == '1';
    }

    public void SetSplit(bool on)
    {
        Raw($"ST{(on ? 1 : 0)};", false);
        ReadSplit();
        Emit();
    }

    public void Tune()
    {
        using (PrioritiseKeyDown())
        {
            using (EnterCommandLock())
            {
                var transport = _tp;
                if (!State.Connected || transport is null || !transport.IsOpen)
                    throw new InvalidOperationException("The radio CAT connection is not available.");
                if (State.Powered == false)
                    throw new InvalidOperationException("The radio is powered off. Power it on before tuning.");
                // Refuses while transmitting, during CW playback or with tuner state 3.
                if (State.Ptt || _cwPlaybackRequested || State.Tuner.GetValueOrDefault() == 3)
                    throw new InvalidOperationException("Stop the current transmit operation before tuning.");
                // Sent directly on the transport; failure marks disconnected and attempts TX0
                // before rethrowing.
                try { transport.Command("AC003;", false, 600); }
                catch (Exception e)
                {
                    State.LastError = e.Message;
                    State.Connected = false;
                    try { transport.Command("TX0;", false, 600); } catch { }
                    throw;
                }
                // State 3 blocks key-down and CW playback until a later AC read reports otherwise.
                State.Tuner = 3;
            }
            Emit();
        }
    }

    public void CwZeroIn() => Raw("ZI0;", false);

    public void SetTuner(bool enabled)
    {
        if (!State.Connected || (enabled && State.Ptt)) return;
        Raw(enabled ? "AC001;" : "AC000;", false);
        ReadTuner();
        Emit();
    }

    private void ReadTuner()
    {
        var answer = Raw("AC;");
        if (answer is null) return;
        // Only an exact "AC00x;" with x of 0, 1 or 3 is accepted; any other reply sets null, while
        // no reply leaves State unchanged.
        State.Tuner = answer.Length == 6 && answer.StartsWith("AC00") && answer[5] == ';' &&
                      answer[4] is ('0' or '1' or '3')
            ? answer[4] - '0'
            : null;
    }

    /// <summary>
    /// Sent only when connected, with no readback or state change.
    /// </summary>
    public void AtasStart() { if (State.Connected) Raw("AC023;", false); }

    public void AtasStop() { if (State.Connected) Raw("AC020;", false); }

    public void AtasUp() { if (State.Connected) Raw("AC021;", false); }

    public void AtasDown() { if (State.Connected) Raw("AC022;", false); }

    public void SetTunerType(int type)
    {
        // Ignored while disconnected or transmitting; the type clamps to 0–3 and State follows the
        // read-back.
        if (!State.Connected || State.Ptt) return;
        type = Math.Clamp(type, TunerTypeInt, TunerTypeAtas);
        Raw($"EX030104{type};", false);
        ReadTunerType();
        Emit();
    }

    private void ReadTunerType()
    {
        var answer = Raw("EX030104;");
        State.TunerType = answer is not null && answer.Length == 10 && answer.StartsWith("EX030104") &&
                          answer[9] == ';' && answer[8] is >= '0' and <= '3'
            ? answer[8] - '0'
            : null;
    }

    public void SetRit(bool on) => SetClarFlags(on, null);

    public void SetXit(bool on) => SetClarFlags(null, on);

    private void SetClarFlags(bool? rx, bool? tx)
    {
        using (EnterCommandLock())
        {
            // Bumping the write counter first makes any clarifier poll already in flight discard
            // its reply.
            Interlocked.Increment(ref _clarWrites);
            // The current flags are read so the one not being changed is kept; if that read fails
            // nothing is written.
            if (ReadActiveClar() is { } clar)
            {
                var rit = rx ?? clar.rit;
                var xit = tx ?? clar.xit;
                Raw($"CF000{(rit ? 1 : 0)}{(xit ? 1 : 0)}000;", false);
                State.ClarOffset = clar.offset;
                State.RitOn = rit;
                State.XitOn = xit;
            }
        }
        Emit();
    }

    public void SetClarOffset(int hz)
    {
        // Clamps to ±9990, e.g. −250 → "CF001-0250;".
        hz = Math.Clamp(hz, -9990, 9990);
        WriteClarOffset(ClarOffsetCommand(hz), hz);
    }

    private static string ClarOffsetCommand(int hz) => $"CF001{(hz < 0 ? '-' : '+')}{Math.Abs(hz):D4};";

    public void ClarClear()
    {
        bool confirmed;
        using (EnterCommandLock())
        {
            // Only non-zero parts are written, then read back after 60 ms; LastError is set unless
            // the radio confirms offset 0 with both flags off.
            Interlocked.Increment(ref _clarWrites);
            var clar = ReadActiveClar();
            if (clar is { } before && (before.offset != 0 || before.rit || before.xit))
            {
                if (before.rit || before.xit) Raw("CF00000000;", false);
                if (before.offset != 0) Raw(ClarOffsetCommand(0), false);
                Thread.Sleep(60);
                clar = ReadActiveClar();
            }
            if (clar is { } after)
            {
                State.ClarOffset = after.offset;
                State.RitOn = after.rit;
                State.XitOn = after.xit;
            }
            confirmed = clar is { } final && final.offset == 0 && !final.rit && !final.xit;
        }
        if (!confirmed) State.LastError = "Clarifier CLR was not confirmed by the radio";
        Emit();
    }

    private void WriteClarOffset(string command, int hz)
    {
        using (EnterCommandLock())
        {
            Interlocked.Increment(ref _clarWrites);
            Raw(command, false);
            State.ClarOffset = hz;
        }
        Emit();
    }

    public int[]? ReadMicEq() => ReadEqBands(0);

    public int[]? ReadProcessorEq() => ReadEqBands(3);

    /// <summary>
    /// first = 0 gives bands 1–3, first = 3 bands 4–6. Reads are all-or-nothing: any missing or
    /// mismatched reply returns null before State changes.
    /// </summary>
    private int[]? ReadEqBands(int first)
    {
        var values = new int[9];
        for (var band = 0; band < 3; band++)
        {
            string[] addresses = [EqAddr[first + band].freq, EqAddr[first + band].level, EqAddr[first + band].bwth];
            for (var field = 0; field < 3; field++)
            {
                var answer = Raw("EX" + addresses[field] + ";");
                if (answer is null || !answer.StartsWith("EX" + addresses[field], StringComparison.Ordinal)) return null;
                values[band * 3 + field] = ExInt(answer, addresses[field]);
            }
        }
        for (var band = 0; band < 3; band++)
        {
            State.TxEq[$"eq{first + band + 1}f"] = values[band * 3];
            State.TxEq[$"eq{first + band + 1}l"] = values[band * 3 + 1];
            State.TxEq[$"eq{first + band + 1}b"] = values[band * 3 + 2];
        }
        Emit();
        return values;
    }

    public int? ReadControlValue(string name)
    {
        // The reply must start with the read command's prefix; the returned value is rounded to an
        // int.
        if (!Controls.All.TryGetValue(name, out var spec) || !spec.Readable) return null;
        var answer = Raw(spec.ReadCmd);
        if (answer is null || !answer.StartsWith(spec.ReadCmd.TrimEnd(';'), StringComparison.Ordinal)) return null;
        if (spec.Parse(answer) is not { } value) return null;
        State.Controls[name] = value;
        Emit();
        return (int)Math.Round(value);
    }

    /// <summary>
    /// Strips '+' so "+05" gives 5 and "-05" gives −5. A missing or unparsable reply returns 0,
    /// which looks the same as a real 0.
    /// </summary>
    private static int ExInt(string? ans, string addr)
    {
        if (ans is null || !ans.StartsWith("EX" + addr)) return 0;
        return int.TryParse(ans[(2 + addr.Length)..].TrimEnd(';').Replace("+", ""), out var v) ? v : 0;
    }

    /// <summary>
    /// Besides all six EQ bands, reads the AMC release, the RF/SQL knob function that
    /// ApplyReceiveStartupDefaults captures, display state and AGC.
    /// </summary>
    public void ReadTxEq()
    {
        for (var band = 0; band < EqAddr.Length; band++)
        {
            State.TxEq[$"eq{band + 1}f"] = ExInt(Raw("EX" + EqAddr[band].freq + ";"), EqAddr[band].freq);
            State.TxEq[$"eq{band + 1}l"] = ExInt(Raw("EX" + EqAddr[band].level + ";"), EqAddr[band].level);
            State.TxEq[$"eq{band + 1}b"] = ExInt(Raw("EX" + EqAddr[band].bwth + ";"), EqAddr[band].bwth);
        }
        State.AmcRelease = ExInt(Raw("EX030301;"), "030301");
        State.RfSqlVr = ExInt(Raw("EX030102;"), "030102");
        RestoreDisplayIfDark();
        var agc = Raw("GT0;");
        if (agc is not null && agc.Length >= 4 && agc.StartsWith("GT0") && int.TryParse(agc[3..].TrimEnd(';'), out var v))
            State.Agc = v;
    }

    public void SetRadioPower(bool on)
    {
        try
        {
            using (EnterCommandLock())
            {
                var transport = _tp;
                if (!State.Connected || transport is null || !transport.IsOpen)
                    throw new InvalidOperationException("The radio CAT connection is not available.");
                if (!on)
                {
                    // Power off is refused during any transmit activity and needs an exact "TX0;"
                    // reply first.
                    if (TransmitActivityPending)
                        throw new InvalidOperationException("Power off is disabled while transmitting or a transmit operation is pending.");
                    if (transport.Command("TX;", true, 600) != "TX0;" || TransmitActivityPending)
                        throw new InvalidOperationException("Power off requires the radio to confirm receive state.");
                }
                try { transport.Command($"PS{(on ? 1 : 0)};", false, 600); }
                catch (Exception e)
                {
                    State.LastError = e.Message;
                    State.Connected = false;
                    throw;
                }
                State.Powered = on;
                // The generation bump makes an in-flight PS poll discard its reply, and the zeroed
                // due time makes the next pass read power.
                Interlocked.Increment(ref _powerGeneration);
                Volatile.Write(ref _nextPowerPollTicks, 0);
            }
        }
        finally { Emit(); }
    }

    internal bool TransmitActivityPending
    {
        get
        {
            // True while transmitting, tuning, playing CW memory, confirming a release, keying
            // down or releasing, or while any PTT claim is held.
            if (State.Ptt || State.Tuner.GetValueOrDefault() == 3 || _cwPlaybackRequested || _awaitingReleaseConfirm
                || Volatile.Read(ref _keyDownPending) != 0 || Volatile.Read(ref _pttReleasePending) != 0) return true;
            lock (_pttOwnerLock) return _internalPttOwned || _externalPttOwners.Count != 0;
        }
    }

    public void ReadDimmer()
    {
        var answer = Raw("DA;");
        // Contrast, brightness and LED are the two-digit fields at 4, 6 and 8. Blanked means
        // brightness and LED both 0, in which case the last non-zero brightness and LED are kept.
        if (answer is null || !answer.StartsWith("DA") || answer.Length < 11) return;
        if (!int.TryParse(answer.AsSpan(4, 2), out var contrast) || !int.TryParse(answer.AsSpan(6, 2), out var brightness) ||
            !int.TryParse(answer.AsSpan(8, 2), out var led)) return;
        State.DisplayContrast = contrast;
        State.DisplayBlanked = brightness == 0 && led == 0;
        if (!State.DisplayBlanked)
        {
            State.DisplayBrightness = brightness;
            State.DisplayLed = led;
        }
    }

    private void RestoreDisplayIfDark()
    {
        ReadDimmer();
        if (!State.DisplayBlanked) return;
        // Keeps contrast and writes 10 into both the brightness and LED fields of the DA layout.
        Raw($"DA00{State.DisplayContrast:00}1010;", false);
        State.DisplayBlanked = false;
    }

    public void SetAmcRelease(int v)
    {
        v = Math.Clamp(v, 0, 2);
        Raw($"EX030301{v};", false);
        State.AmcRelease = v;
        Emit();
    }

    public void SetRfSqlVr(int v)
    {
        // Clamps to 0–2 and bypasses EnsureRfSqlVr, updating State directly.
        v = Math.Clamp(v, 0, 2);
        Raw($"EX030102{v};", false);
        State.RfSqlVr = v;
        Emit();
    }

    public void SetAgc(int v)
    {
        v = Math.Clamp(v, 0, 4);
        Raw($"GT0{v};", false);
        State.Agc = v;
        Emit();
    }

    public void SetEqFreq(int band, int idx)
    {
        // The band index is not range-checked; the frequency index is written as two digits.
        Raw($"EX{EqAddr[band].freq}{idx:D2};", false);
        State.TxEq[$"eq{band + 1}f"] = idx;
        Emit();
    }

    public void SetEqLevel(int band, int dB)
    {
        // Clamps to −20…+10 dB with an explicit sign, e.g. −5 → "-05", 3 → "+03".
        dB = Math.Clamp(dB, -20, 10);
        Raw($"EX{EqAddr[band].level}{(dB < 0 ? "-" : "+")}{Math.Abs(dB):D2};", false);
        State.TxEq[$"eq{band + 1}l"] = dB;
        Emit();
    }

    public void SetEqBwth(int band, int v)
    {
        v = Math.Clamp(v, 0, 10);
        Raw($"EX{EqAddr[band].bwth}{v:D2};", false);
        State.TxEq[$"eq{band + 1}b"] = v;
        Emit();
    }

    private static int Num2(string? ans)
    {
        // The number after the two-letter prefix; 0 on a short or unparsable reply.
        if (ans is null || ans.Length < 3) return 0;
        return int.TryParse(ans[2..].TrimEnd(';'), out var v) ? v : 0;
    }

    public void ReadVox()
    {
        var vox = Raw("VX;");
        if (vox is not null && vox.Length > 2) State.VoxOn = vox[2] == '1';
        var gain = Raw("VG;");
        if (gain is not null) State.VoxGain = Num2(gain);
        var delay = Raw("VD;");
        if (delay is not null) State.VoxDelayIdx = Num2(delay);
        var antiVox = Raw("AV;");
        if (antiVox is not null) State.AntiVox = Num2(antiVox);
        var select = Raw("EX030405;");
        if (select is not null) State.VoxSelect = ExInt(select, "030405");
    }

    public void SetVoxSelect(int value)
    {
        value = Math.Clamp(value, 0, 2);
        Raw($"EX030405{value};", false);
        State.VoxSelect = value;
        // Each VOX setter re-reads all VOX values, so State reflects what the radio kept.
        ReadVox();
        Emit();
    }

    public void SetVox(bool on)
    {
        Raw($"VX{(on ? 1 : 0)};", false);
        ReadVox();
        Emit();
    }

    public void SetVoxGain(int v)
    {
        v = Math.Clamp(v, 0, 100);
        Raw($"VG{v:D3};", false);
        ReadVox();
        Emit();
    }

    public void SetVoxDelay(int idx)
    {
        idx = Math.Clamp(idx, 0, 33);
        Raw($"VD{idx:D2};", false);
        ReadVox();
        Emit();
    }

    public void SetAntiVox(int v)
    {
        v = Math.Clamp(v, 1, 100);
        Raw($"AV{v:D3};", false);
        ReadVox();
        Emit();
    }

    private static int SsIdx(string? ans)
    {
        // One hex digit at position 4, e.g. 'A' → 10; anything else gives 0.
        if (ans is null || ans.Length < 5 || !ans.StartsWith("SS")) return 0;
        if (!Uri.IsHexDigit(ans[4])) return 0;
        return Convert.ToInt32(ans[4].ToString(), 16);
    }

    public void ReadScopeSettings()
    {
        State.ScopeSpeed = SsIdx(Raw("SS00;"));
        State.ScopePeak = SsIdx(Raw("SS01;"));
        State.ScopeColor = SsIdx(Raw("SS03;"));
        var span = Raw("SS05;");
        var mode = Raw("SS06;");
        State.ScopeSpanIdx = SsIdx(span);
        State.ScopeModeIdx = SsIdx(mode);
        CatConnectionProbe.Log($"SCOPE connect read: SS05 -> {span ?? "(none)"} SS06 -> {mode ?? "(none)"}; holding span {State.ScopeSpanIdx}, mode {ScopeModeLabel(State.ScopeModeIdx)}");
        ReadScopeLevel();
    }

    private static string ScopeModeLabel(int cat)
    {
        var label = ScopeCenterMode(cat) switch
        {
            0 => "CENTER",
            1 => "CURSOR",
            _ => "FIX",
        };
        return $"{cat} ({label})";
    }

    /// <summary>
    /// Skips this method and its caller, this class, the session wrapper and System frames,
    /// collapsing nested types to their outer type. Up to three names are joined with " &lt; ",
    /// e.g. "ScopeView.OnDrag &lt; Host.Run".
    /// </summary>
    private static string ScopeCaller()
    {
        var callers = new List<string>();
        foreach (var frame in new StackTrace(2, false).GetFrames())
        {
            var method = frame.GetMethod();
            var declaring = method?.DeclaringType;
            if (method is null || declaring is null) continue;
            var type = declaring.DeclaringType ?? declaring;
            if (type == typeof(RadioService) || type.Name == "SwitchableRadioSession") continue;
            if (type.Namespace?.StartsWith("System") ?? false) continue;
            callers.Add(type.Name + "." + method.Name);
            if (callers.Count == 3) break;
        }
        return callers.Count != 0 ? string.Join(" < ", callers) : "unknown";
    }

    private static string SinceWrite(long ticks)
    {
        // 0 means the app never wrote the value; under 2 s reports the age; older changes are
        // reported as not written by the app.
        if (ticks == 0) return "app has not written it";
        var ms = (Stopwatch.GetTimestamp() - ticks) * 1000d / Stopwatch.Frequency;
        return ms < 2000 ? $"app wrote it {ms:0} ms ago" : "NOT written by the app";
    }

    /// <summary>
    /// Folds every scope mode index into 0, 1 or 2; unknown indexes count as 0.
    /// </summary>
    private static int ScopeCenterMode(int cat) => cat switch
    {
        0 or 3 or 4 or 5 => 0,
        1 or 6 or 7 or 8 => 1,
        2 or 9 or 10 or 11 => 2,
        _ => 0,
    };

    public void ReadScopeWindow()
    {
        // The FD query uses the center mode as its parameter. In mode 0 the reply is the centre,
        // e.g. 14,200,000 Hz at span index 7 gives 14,100,000–14,300,000; otherwise it is the left
        // edge.
        var centerMode = ScopeCenterMode(State.ScopeModeIdx);
        var answer = Raw($"FD00{centerMode};");
        if (answer is null || answer.Length < 14 || !answer.StartsWith("FD") ||
            !long.TryParse(answer.AsSpan(5, 9), out var hz)) return;
        var spanIdx = State.ScopeSpanIdx;
        var width = spanIdx >= 0 && spanIdx < SpanWidth.Length ? SpanWidth[spanIdx] : 0;
        if (width <= 0) return;
        if (centerMode == 0)
        {
            State.ScopeWinLeft = hz - width / 2;
            State.ScopeWinRight = hz + width / 2;
            return;
        }
        State.ScopeWinLeft = hz;
        State.ScopeWinRight = hz + width;
    }

    /// <summary>
    /// The value goes out as one hex digit, e.g. SetScope(6, 10) sends "SS06A0000;", matching SsIdx
    /// on read.
    /// </summary>
    private void SetScope(int p2, int p3) => Raw($"SS0{p2}{p3:X}0000;", false);

    public void SetScopeSpeed(int i)
    {
        SetScope(0, i);
        State.ScopeSpeed = i;
        Emit();
    }

    public void SetScopePeak(int i)
    {
        SetScope(1, i);
        State.ScopePeak = i;
        Emit();
    }

    public void SetScopeColor(int i)
    {
        SetScope(3, i);
        State.ScopeColor = i;
        Emit();
    }

    public void SetScopeMode(int i)
    {
        CatConnectionProbe.Log($"SCOPE app wrote mode {ScopeModeLabel(State.ScopeModeIdx)} -> {ScopeModeLabel(i)} via {ScopeCaller()}");
        SetScope(6, i);
        State.ScopeModeIdx = i;
        _lastScopeModeWriteTicks = Stopwatch.GetTimestamp();
        Emit();
    }

    public void SetScopeSpan(int i)
    {
        if (i != State.ScopeSpanIdx)
            CatConnectionProbe.Log($"SCOPE app wrote span {State.ScopeSpanIdx} -> {i} via {ScopeCaller()}");
        SetScope(5, i);
        State.ScopeSpanIdx = i;
        _lastScopeSpanWriteTicks = Stopwatch.GetTimestamp();
        Emit();
    }

    public void SetScopeCursorWindowCentered(long centerHz) => SetScopeWindowCentered(centerHz, 1);

    public void SetScopeFixedWindowCentered(long centerHz) => SetScopeWindowCentered(centerHz, 2);

    /// <summary>
    /// Example: span index 7 (200 kHz) centred on 14,200,000 gives left edge 14,100,000, clamped to
    /// 30 kHz–74.8 MHz. Logging happens every time in center mode, otherwise at most once per 2 s.
    /// </summary>
    private void SetScopeWindowCentered(long centerHz, int mode)
    {
        var spanIdx = State.ScopeSpanIdx;
        var width = spanIdx >= 0 && spanIdx < SpanWidth.Length ? SpanWidth[spanIdx] : 200000L;
        var left = Math.Clamp(centerHz - width / 2, 30000L, 75000000L - width);
        var now = Stopwatch.GetTimestamp();
        if (ScopeCenterMode(State.ScopeModeIdx) == 0 || now - _lastScopeWindowLogTicks > Stopwatch.Frequency * 2)
        {
            _lastScopeWindowLogTicks = now;
            CatConnectionProbe.Log($"SCOPE app wrote FD00{mode} window {left} Hz with mode {ScopeModeLabel(State.ScopeModeIdx)} via {ScopeCaller()}");
        }
        Raw($"FD00{mode}{CatCommands.EncodeFreq(left)};", false);
        State.ScopeWinLeft = left;
        State.ScopeWinRight = left + width;
        Emit();
    }

    /// <summary>
    /// The worker writes only in fixed mode and only if the State, scope mode, span and VFOs still
    /// match the queued request. VFOs are re-checked under the lock, and writes are spaced at least
    /// 35 ms apart.
    /// </summary>
    public void QueueScopePan(long left)
    {
        Interlocked.Exchange(ref _panActivityTicks, DateTime.UtcNow.Ticks);
        lock (_panLock)
        {
            _pendingPan = (left, State.ScopeModeIdx, State.ScopeSpanIdx, State.VfoA, State.VfoB, State);
            if (_panWorker) return;
            _panWorker = true;
        }
        Task.Run(async () =>
        {
            while (true)
            {
                (long left, int mode, int span, long? vfoA, long? vfoB, RadioState state) request;
                lock (_panLock)
                {
                    if (_pendingPan is not { } next) { _panWorker = false; break; }
                    request = next;
                    _pendingPan = null;
                }
                if (State.Connected && ScopeCenterMode(State.ScopeModeIdx) == 2 && ReferenceEquals(State, request.state)
                    && State.ScopeModeIdx == request.mode && State.ScopeSpanIdx == request.span
                    && State.VfoA == request.vfoA && State.VfoB == request.vfoB)
                {
                    var width = SpanWidth[Math.Clamp(State.ScopeSpanIdx, 0, SpanWidth.Length - 1)];
                    var target = Math.Clamp(request.left, 30000L, 75000000L - width);
                    var written = false;
                    using (EnterCommandLock())
                    {
                        if (State.VfoA == request.vfoA && State.VfoB == request.vfoB)
                        {
                            Raw("FD002" + CatCommands.EncodeFreq(target) + ";", false);
                            State.ScopeWinLeft = target;
                            State.ScopeWinRight = target + width;
                            written = true;
                        }
                    }
                    if (written) Emit();
                }
                await Task.Delay(35).ConfigureAwait(false);
            }
        });
    }

    public void QueueScopeTune(char vfo, long hz) => QueueScopeTuneCore(vfo, hz, null, true);

    public void QueueScopeDragTune(char vfo, long hz, bool final) => QueueScopeTuneCore(vfo, hz, null, final);

    public void QueueScopeTuneAndPan(char vfo, long hz, long left) => QueueScopeTuneCore(vfo, hz, left, true);

    /// <summary>
    /// A tune cancels any pending pan and pauses polling. The worker writes the latest target every
    /// 25 ms or slower, skipping it while disconnected or transmitting, and a tune-and-pan then
    /// queues the pan.
    /// </summary>
    private void QueueScopeTuneCore(char vfo, long hz, long? finalScopeLeft, bool final)
    {
        lock (_panLock) _pendingPan = null;
        Interlocked.Exchange(ref _panActivityTicks, DateTime.UtcNow.Ticks);
        lock (_tuneLock)
        {
            _pendingTune.Submit(new LatestDesiredFrequencyMailbox.Target(vfo, hz, finalScopeLeft, final));
            if (_tuneWorker) return;
            _tuneWorker = true;
        }
        Task.Run(async () =>
        {
            while (true)
            {
                await Task.Delay(25).ConfigureAwait(false);
                LatestDesiredFrequencyMailbox.Target target;
                lock (_tuneLock)
                {
                    if (!_pendingTune.TryTake(out target)) { _tuneWorker = false; break; }
                }
                using (EnterCommandLock())
                {
                    if (!State.Connected || State.Ptt) continue;
                    WriteFrequency(target.Vfo, target.Hz);
                    if (target.ScopeLeft is { } left) QueueScopePan(left);
                }
                Emit();
            }
        });
    }

    /// <summary>
    /// Index 0 → −30 dB, 60 → 0 dB, 120 → +30 dB in 0.5 dB steps; out-of-range indexes clamp.
    /// </summary>
    public static double LevelDb(int idx) => Math.Clamp(idx, 0, 120) * 0.5 - 30;

    public void SetScopeLevel(int idx)
    {
        idx = Math.Clamp(idx, 0, 120);
        // Example: index 61 gives 0.5 dB, sent as "SS04+00.5;"; zero is sent as "+00.0".
        var level = LevelDb(idx).ToString("+00.0;-00.0;+00.0", CultureInfo.InvariantCulture);
        Raw("SS04" + level + ";", false);
        State.ScopeLevel = idx;
        Emit();
    }

    private void ReadScopeLevel()
    {
        var answer = Raw("SS04;");
        if (answer is not null && answer.Length >= 9 && answer.StartsWith("SS04") &&
            double.TryParse(answer[4..].TrimEnd(';'), NumberStyles.Float, CultureInfo.InvariantCulture, out var db))
            State.ScopeLevel = (int)Math.Round((db + 30) / 0.5);
    }

    private string? Raw(string cmd, bool expectReply = true, int timeoutMs = 600)
    {
        // Returns null without a transport. Poll reads yield to interactive callers before and
        // after taking the lock, and service due TX meters first except for the TX query.
        if (_tp is null || !_tp.IsOpen) return null;
        var pollRead = Thread.CurrentThread == _pollThread && expectReply;
        var yieldable = pollRead && !Monitor.IsEntered(_cmdLock);
        if (yieldable && InteractiveCatPending) return null;
        if (pollRead && cmd != "TX;" && !Monitor.IsEntered(_cmdLock)) PollTxMetersIfDue();
        using (EnterCommandLock())
        {
            // Poll reads return null while a key-up is being written, even when already holding
            // the lock.
            if (pollRead && Volatile.Read(ref _pttReleasePending) != 0) return null;
            if (yieldable && InteractiveCatPending) return null;
            try
            {
                if (pollRead && _tp is CatBroker broker)
                    return broker.TryPollCommand(cmd, true, out var answer, timeoutMs) ? answer : null;
                return _tp.Command(cmd, expectReply, timeoutMs);
            }
            catch (Exception e)
            {
                // Any transport exception records LastError and marks the session disconnected,
                // which ends PollLoop; callers see null.
                State.LastError = e.Message;
                State.Connected = false;
                return null;
            }
        }
    }

    private void StartPoll()
    {
        // All due times reset so the first pass reads TX status, meters, power, noise reduction
        // and CW settings immediately.
        _nextTxMeterPollTicks = _nextTxStatusPollTicks = 0;
        _nextPowerPollTicks = 0;
        _nextNoiseReductionPollTicks = _nextCwPollTicks = 0;
        _servicingTxMeters = false;
        _pollCts = new CancellationTokenSource();
        var token = _pollCts.Token;
        _pollThread = new Thread(() => PollLoop(token)) { IsBackground = true, Name = "ft710-poll" };
        _pollThread.Start();
    }

    private void PollLoop(CancellationToken token)
    {
        var clock = Stopwatch.StartNew();
        long nextSlowPoll = 0;
        var slowPhase = 0;
        while (!token.IsCancellationRequested && State.Connected)
        {
            // Idles while an SWR sweep runs or a pan or scope tune happened in the last 200 ms.
            if (Volatile.Read(ref _swrSweepActive) != 0)
            {
                token.WaitHandle.WaitOne(25);
                continue;
            }
            if (DateTime.UtcNow.Ticks - Interlocked.Read(ref _panActivityTicks) < TimeSpan.FromMilliseconds(200).Ticks)
            {
                token.WaitHandle.WaitOne(25);
                continue;
            }
            var started = clock.ElapsedMilliseconds;
            try
            {
                ReadPowerIfDue();
                // With power off only power is polled, once per 150 ms cycle, and state is still
                // emitted.
                if (State.Powered == false)
                {
                    Emit();
                    token.WaitHandle.WaitOne(SMeterIntervalMs);
                    continue;
                }
                ApplyExternalRefreshHints();
                // While transmitting, TX status is queried at most every 150 ms; in receive every
                // cycle.
                if (!State.Ptt || Stopwatch.GetTimestamp() >= _nextTxStatusPollTicks) ReadPolledPtt();
                if (State.Ptt) PollTxMetersIfDue();
                else
                {
                    ReadSMeter();
                    State.PoMeter = State.AlcMeter = State.SwrMeter = State.CompMeter = null;
                }
                ObserveCwMemoryTransmitState();
                if (clock.ElapsedMilliseconds >= nextSlowPoll)
                {
                    nextSlowPoll = clock.ElapsedMilliseconds + PollIntervalMs;
                    foreach (var name in FastPoll) ReadControl(name);
                    // Rotating phases: filter and shift in receive, then clarifier, tuner, split,
                    // VOX and notch controls, then scope span, mode and window in receive.
                    switch (slowPhase++ % 3)
                    {
                        case 0:
                            if (!State.Ptt && !ReceivePassbandBusy)
                            {
                                ReadFilter();
                                ReadIfShift();
                            }
                            break;
                        case 1:
                            ReadClar();
                            ReadTuner();
                            ReadSplit();
                            ReadVox();
                            foreach (var name in new[] { "auto_notch", "manual_notch", "notch_frequency", "contour", "contour_frequency", "mic_eq" })
                                ReadControl(name);
                            break;
                        case 2:
                            if (!State.Ptt)
                            {
                                var span = Raw("SS05;");
                                if (span is not null && span.Length >= 5 && span.StartsWith("SS05"))
                                {
                                    var spanIdx = SsIdx(span);
                                    if (spanIdx != State.ScopeSpanIdx)
                                        CatConnectionProbe.Log($"SCOPE radio reports span {State.ScopeSpanIdx} -> {spanIdx} ({SinceWrite(_lastScopeSpanWriteTicks)})");
                                    State.ScopeSpanIdx = spanIdx;
                                }
                                var mode = Raw("SS06;");
                                if (mode is not null && mode.Length >= 5 && mode.StartsWith("SS06"))
                                {
                                    var modeIdx = SsIdx(mode);
                                    if (modeIdx != State.ScopeModeIdx)
                                        CatConnectionProbe.Log($"SCOPE radio reports mode {ScopeModeLabel(State.ScopeModeIdx)} -> {ScopeModeLabel(modeIdx)} ({SinceWrite(_lastScopeModeWriteTicks)})");
                                    State.ScopeModeIdx = modeIdx;
                                }
                                ReadScopeWindow();
                            }
                            break;
                    }
                    // Noise reduction and CW settings refresh at most every 3 s, only on slow
                    // passes.
                    if (clock.ElapsedTicks >= _nextNoiseReductionPollTicks)
                    {
                        _nextNoiseReductionPollTicks = clock.ElapsedTicks + Stopwatch.Frequency * 3;
                        ReadNoiseReductionState("poll");
                    }
                    if ((State.RadioId == "0800" || State.Mock) && clock.ElapsedTicks >= _nextCwPollTicks)
                    {
                        _nextCwPollTicks = clock.ElapsedTicks + Stopwatch.Frequency * 3;
                        ReadCwSettings();
                    }
                }
                Emit();
            }
            catch { }
            var wait = (int)Math.Max(0, SMeterIntervalMs - (clock.ElapsedMilliseconds - started));
            var deadline = clock.ElapsedMilliseconds + wait;
            do
            {
                // Waits out the rest of the 150 ms cycle. Cancellation ends it, the wake event or
                // 10 ms slices while transmitting let meter bursts run in between.
                if (WaitHandle.WaitAny(new WaitHandle[] { token.WaitHandle, _pollWake }, State.Ptt ? Math.Min(10, wait) : wait) == 0) break;
                try { PollTxMetersIfDue(); } catch { }
                wait = (int)Math.Max(0, deadline - clock.ElapsedMilliseconds);
            } while (wait > 0);
        }
    }

    private void ReadPowerIfDue()
    {
        // Skipped while transmitting and at most once per second, with a 120 ms timeout.
        if (State.Ptt) return;
        var now = Stopwatch.GetTimestamp();
        if (now < Volatile.Read(ref _nextPowerPollTicks)) return;
        Volatile.Write(ref _nextPowerPollTicks, now + Stopwatch.Frequency);
        var generation = Interlocked.Read(ref _powerGeneration);
        var answer = Raw("PS;", true, 120);
        using (EnterCommandLock())
        {
            // Applied only if no SetRadioPower ran meanwhile and the reply is exactly PS0 or PS1.
            if (generation == Interlocked.Read(ref _powerGeneration) && answer is "PS0;" or "PS1;")
                State.Powered = answer[2] == '1';
        }
    }

    private void ReadPolledPtt()
    {
        _nextTxStatusPollTicks = Stopwatch.GetTimestamp() + Stopwatch.Frequency * 150 / 1000;
        var wasPtt = State.Ptt;
        var generation = Interlocked.Read(ref _pttGeneration);
        var answer = Raw("TX;");
        // The reply is ignored if a PTT write happened while it was in flight; '1' and '2' both
        // count as transmitting.
        if (generation == Interlocked.Read(ref _pttGeneration) && answer is not null && answer.Length == 4 &&
            answer.StartsWith("TX") && answer[2] is ('0' or '1' or '2'))
        {
            var transmitting = answer[2] != '0';
            if (_awaitingReleaseConfirm)
            {
                if (!transmitting)
                {
                    _awaitingReleaseConfirm = false;
                    State.Ptt = false;
                }
                else if (Stopwatch.GetElapsedTime(Interlocked.Read(ref _releaseCommandedTicks)).TotalMilliseconds >= ReleaseSettleMs)
                {
                    bool owned;
                    lock (_pttOwnerLock) owned = _internalPttOwned || _externalPttOwners.Count > 0;
                    if (Volatile.Read(ref _keyDownPending) == 0)
                    {
                        if (!owned && answer[2] == '1' && Interlocked.Increment(ref _releaseRetries) <= MaxReleaseRetries)
                        {
                            Interlocked.Exchange(ref _releaseCommandedTicks, Stopwatch.GetTimestamp());
                            Raw("TX0;", false);
                        }
                        else
                        {
                            _awaitingReleaseConfirm = false;
                            State.Ptt = true;
                        }
                    }
                }
            }
            else State.Ptt = transmitting;
            Interlocked.Exchange(ref _pttCacheTimestamp, Stopwatch.GetTimestamp());
        }
        if (State.Ptt != wasPtt) Emit();
    }

    public long StateSequence => Interlocked.Read(ref _stateSequence);

    /// <summary>
    /// Snapshots are cloned and numbered under the gate, then handlers run outside it, so a handler
    /// never holds the gate.
    /// </summary>
    private void Emit()
    {
        if (t_deferEmit)
        {
            t_emitDeferred = true;
            return;
        }
        RadioState snapshot;
        lock (_emitGate)
        {
            snapshot = State.Clone();
            snapshot.Sequence = ++_stateSequence;
        }
        StateChanged?.Invoke(snapshot);
    }

    /// <summary>
    /// Raises the interactive counter for non-poll threads without taking the command lock.
    /// </summary>
    private readonly struct InteractiveCatPriority : IDisposable
    {
        private readonly RadioService _owner;
        private readonly bool _interactive;

        public InteractiveCatPriority(RadioService owner)
        {
            _owner = owner;
            _interactive = Thread.CurrentThread != owner._pollThread;
            if (_interactive) Interlocked.Increment(ref owner._interactiveCatPending);
        }

        public void Dispose()
        {
            if (_interactive) Interlocked.Decrement(ref _owner._interactiveCatPending);
        }
    }

    private readonly struct CommandLockLease : IDisposable
    {
        private readonly RadioService _owner;
        private readonly bool _interactive;

        /// <summary>
        /// The counter rises before blocking on the lock so the poll thread already yields while
        /// this caller waits; it is lowered again if entering throws.
        /// </summary>
        public CommandLockLease(RadioService owner)
        {
            _owner = owner;
            _interactive = Thread.CurrentThread != owner._pollThread;
            if (_interactive) Interlocked.Increment(ref owner._interactiveCatPending);
            try { Monitor.Enter(owner._cmdLock); }
            catch
            {
                if (_interactive) Interlocked.Decrement(ref owner._interactiveCatPending);
                throw;
            }
        }

        public void Dispose()
        {
            Monitor.Exit(_owner._cmdLock);
            if (_interactive) Interlocked.Decrement(ref _owner._interactiveCatPending);
        }
    }

    private sealed class KeyDownPriority : IDisposable
    {
        private RadioService? _owner;

        public KeyDownPriority(RadioService owner)
        {
            _owner = owner;
            Interlocked.Increment(ref owner._keyDownPending);
        }

        public void Dispose()
        {
            // Interlocked exchange makes a second Dispose a no-op, so the counter drops only once.
            var owner = Interlocked.Exchange(ref _owner, null);
            if (owner is not null) Interlocked.Decrement(ref owner._keyDownPending);
        }
    }

    private sealed class CatSessionLease : IDisposable
    {
        private Action? _release;

        public CatSessionLease(Action release) => _release = release;

        /// <summary>
        /// The release action runs at most once, however many times Dispose is called.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref _release, null)?.Invoke();
    }
}
