using FT710Remote.Infrastructure;
using FT710Remote.Protocol;
using FT710Remote.Radio;

namespace FT710Remote.Remote;

/// <summary>
/// The remote operator's transmit turn at the station. A lease keys the radio (PTT, or an antenna
/// tuner run) and stays while the client's heartbeats keep coming; it ends on release, on a
/// missing heartbeat, when the remote microphone audio stops, when the tuner run is over, when the
/// radio goes away, or at the station's transmit limit (<see cref="RemoteTransmitLimitSetting"/>).
/// Every start and end is raised as a <see cref="TransmitStatusMessage"/>.
/// </summary>
internal sealed class TransmitLeaseManager : IDisposable
{
    internal static readonly TimeSpan HeartbeatTimeout = TimeSpan.FromSeconds(1);
    internal static readonly TimeSpan AudioTimeout = TimeSpan.FromSeconds(1);

    private readonly RadioService _radio;
    private readonly Func<bool> _audioReady;
    private readonly bool _owned;
    private readonly object _gate = new();
    private readonly Timer _watchdog;
    private Lease? _lease;

    private sealed class Lease(long id, bool tune, long startedMs)
    {
        public long Id { get; } = id;
        public bool Tune { get; } = tune;
        public long StartedMs { get; } = startedMs;
        public long HeardMs { get; set; } = startedMs;
        public long AudioLostMs { get; set; }
        public bool SawTuning { get; set; }
    }

    /// <param name="audioReady">Whether the remote microphone audio is arriving; a PTT lease ends without it.</param>
    /// <param name="owned">Whether the radio is this manager's own, to disconnect when it is disposed.</param>
    public TransmitLeaseManager(RadioService radio, Func<bool> audioReady, bool owned)
    {
        _radio = radio;
        _audioReady = audioReady;
        _owned = owned;
        _watchdog = new Timer(_ => Watch(), null, Timeout.Infinite, Timeout.Infinite);
    }

    public event Action<TransmitStatusMessage>? StatusChanged;

    public bool HasLease { get { lock (_gate) return _lease is not null; } }

    /// <summary>One minute of the transmit limit; shorter in the tests.</summary>
    internal TimeSpan Minute { get; init; } = TimeSpan.FromMinutes(1);

    private static long NowMs => Environment.TickCount64;

    public bool TryAcquire(long leaseId, bool tune, out string? error)
    {
        lock (_gate)
        {
            if (_lease is not null)
            {
                error = _lease.Id == leaseId ? null : "Another remote transmission is in progress.";
                return error is null;
            }
        }
        try
        {
            if (tune) _radio.Tune();
            else _radio.SetPtt(true);
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
        lock (_gate) _lease = new Lease(leaseId, tune, NowMs);
        _watchdog.Change(100, 100);
        error = null;
        StatusChanged?.Invoke(new TransmitStatusMessage(leaseId, true, true, null));
        return true;
    }

    public void Heartbeat(long leaseId)
    {
        lock (_gate)
            if (_lease?.Id == leaseId) _lease.HeardMs = NowMs;
    }

    public void Release(long leaseId, string? reason) => End(leaseId, reason);

    public void ReleaseAll(string reason) => End(null, reason);

    /// <summary>Ends the lease within <paramref name="milliseconds"/>; false when there was none or the unkey did not finish in time.</summary>
    public bool TryReleaseAll(string reason, int milliseconds)
    {
        var ending = Task.Run(() => End(null, reason));
        return ending.Wait(milliseconds) && ending.Result;
    }

    /// <summary>A tuner run ends when the radio stops tuning; any lease ends when the radio is gone or off.</summary>
    public void ObserveState(RadioState state)
    {
        long id;
        string? reason = null;
        lock (_gate)
        {
            if (_lease is null) return;
            id = _lease.Id;
            if (!state.Connected || state.Powered == false) reason = "The station radio is unavailable.";
            else if (_lease.Tune && state.Tuner == 3) _lease.SawTuning = true;
            else if (_lease.Tune && _lease.SawTuning) reason = "Tuning finished.";
        }
        if (reason is not null) End(id, reason);
    }

    private void Watch()
    {
        long id;
        string? reason = null;
        lock (_gate)
        {
            if (_lease is not { } lease) return;
            id = lease.Id;
            var now = NowMs;
            var limit = RemoteTransmitLimitSetting.Minutes * Minute;
            if (now - lease.HeardMs > HeartbeatTimeout.TotalMilliseconds)
                reason = "The remote computer stopped answering.";
            else if (now - lease.StartedMs > limit.TotalMilliseconds)
                reason = $"The station's remote transmit limit of {RemoteTransmitLimitSetting.Minutes} min was reached.";
            else if (!lease.Tune && !_audioReady())
            {
                if (lease.AudioLostMs == 0) lease.AudioLostMs = now;
                else if (now - lease.AudioLostMs > AudioTimeout.TotalMilliseconds) reason = "The remote microphone audio stopped.";
            }
            else lease.AudioLostMs = 0;
        }
        if (reason is not null) End(id, reason);
    }

    /// <summary>Unkeys and reports the end of the lease <paramref name="leaseId"/> (any lease when null); false when there was none.</summary>
    private bool End(long? leaseId, string? reason)
    {
        Lease lease;
        lock (_gate)
        {
            if (_lease is null || (leaseId is not null && _lease.Id != leaseId)) return false;
            lease = _lease;
            _lease = null;
        }
        _watchdog.Change(Timeout.Infinite, Timeout.Infinite);
        // TX0 ends a PTT turn and a tuner run's carrier alike.
        try { _radio.SetPtt(false); }
        catch { /* the radio may already be gone */ }
        StatusChanged?.Invoke(new TransmitStatusMessage(lease.Id, true, false, reason));
        return true;
    }

    public void Dispose()
    {
        ReleaseAll("Remote access closed.");
        _watchdog.Dispose();
        if (_owned) _radio.Disconnect();
    }
}
