/*
 * Drives the radio through a relay connection. User actions become "radio.command" envelopes sent
 * through the control client, and the station's messages come back through OnMessage, which
 * replaces the shared RadioState, clears pending CW ids, completes waiters and raises
 * StateChanged. Transmitting works through a lease: SetPtt or Tune picks a random nonzero lease
 * id, and a transmit.status, a release or a disconnect clears it. The timer sends heartbeats every
 * 150 ms while a lease is being heartbeated and every second otherwise. Slider-like commands pass
 * through a per-control coalescer, and other outgoing commands flush it first so they cannot
 * overtake a pending move. Commands that need an outcome register a callback or a task under their
 * id, and MarkDisconnected and Dispose fail all of them.
 */
using System.Text.Json;
using FT710Remote.Audio;
using FT710Remote.Protocol;
using FT710Remote.Radio;
using FT710Remote.Scope;
using FT710Remote.ViewModels;

namespace FT710Remote.Remote;

/// <summary>
/// The session subscribes to the control client in the constructor and unsubscribes only in
/// Dispose.
/// </summary>
internal sealed class RemoteRadioSession : IRadioSession, IRemoteCwTextSender, IRemoteCwKeySender, IDisposable
{
    private readonly RelayControlClient _control;
    private readonly System.Threading.Timer _heartbeat;
    /// <summary>
    /// Counter shared by every command id. Interlocked.Increment makes the first id 1, so id 0 is
    /// left for envelopes that expect no matched answer.
    /// </summary>
    private long _commandId;
    private long _heartbeatSequence;
    /// <summary>
    /// 0 means no transmit lease is held. Otherwise it holds the random id carried by
    /// transmit.request, heartbeats and transmit.release.
    /// </summary>
    private long _leaseId;
    /// <summary>
    /// Selects the 150 ms heartbeat period and is sent inside each heartbeat.
    /// </summary>
    private volatile bool _leaseHeartbeat;
    /// <summary>
    /// True when the current lease came from Tune, which makes PttLeasePending false and silences
    /// the normal end-of-grant notice.
    /// </summary>
    private volatile bool _leaseIsTune;
    /// <summary>
    /// Set to 1 while a heartbeat send is in flight, so timer ticks never stack sends.
    /// </summary>
    private int _heartbeatPending;
    /// <summary>
    /// Id of a cwMemoryPlay command that the station has not yet reported as playing, or 0 when
    /// there is none.
    /// </summary>
    private long _cwPlayPending;
    /// <summary>
    /// Last notice, re-applied to incoming states until _noticeUntil, which is 8 seconds after it
    /// was set.
    /// </summary>
    private string? _notice;
    private DateTime _noticeUntil;
    /// <summary>
    /// Same role as _cwPlayPending, but for the cwText command.
    /// </summary>
    private long _cwTextPending;
    public Func<Task<bool>>? PrepareTransmitAsync { get; set; }
    public event Action<PairingGrantMessage>? PairingGranted;
    public Action? EndTransmit { get; set; }
    private readonly RemoteCommandCoalescer _coalescer = new(null, null);
    public RadioState State { get; private set; } = new();
    public RemoteRadioSession(RelayControlClient control)
    {
        _control = control;
        _control.MessageReceived += OnMessage;
        _control.Disconnected += MarkDisconnected;
        // First tick after 1 s, then every second. SetPtt, Tune and SendHeartbeat change the
        // period later.
        _heartbeat = new Timer(_ => SendHeartbeat(), null, 1000, 1000);
    }
    public event Action<RadioState>? StateChanged;
    public event Action<ScopeFrameData>? ScopeFrame;
    public bool ReceivePassbandBusy => false;
    public bool SupportsLocalAudio => false;
    /// <summary>
    /// True from the moment PTT or tune is pressed, before the station has granted anything.
    /// </summary>
    public bool TransmitPending => Interlocked.Read(ref _leaseId) != 0;
    public bool SessionActive => _control.IsConnected;
    /// <summary>
    /// The local pending id makes this true at once after PlayCwMemory, before the station's state
    /// catches up.
    /// </summary>
    public bool CwMemoryPlaybackActive => Interlocked.Read(ref _cwPlayPending) != 0 || State.CwMemoryPlaybackActive;
    public bool PttLeasePending => Interlocked.Read(ref _leaseId) != 0 && !_leaseIsTune;
    public bool TxBpfSupported => State.Mode is "USB" or "LSB" or "AM" or "AM-N" or "DATA" or "DATA-L" or "RTTY-L" or "RTTY-U";
    public bool SliderBusy(string name) => false;
    public void AcceptScope(ScopeFrameData frame) => ScopeFrame?.Invoke(frame);
    /// <summary>
    /// Starts as an empty string, so the first traced state always differs from it and is logged.
    /// </summary>
    private string? _lastTracedState = "";
    private void OnMessage(ControlEnvelope message)
    {
        if (message.Type == "radio.state")
        {
            var payload = message.Read<RadioStateMessage>();
            if (payload != null)
            {
                // State is replaced wholesale on each radio.state, so flags written into the old
                // State are lost. Only the notice is re-applied below.
                State = RadioStateMapper.FromMessage(payload);
                if (Infrastructure.RemoteTimingTrace.Enabled)
                {
                    // The trace logs only when this summary changes, not on every state message.
                    var key = $"ptt={State.Ptt} a={State.VfoA} b={State.VfoB} mode={State.Mode} powered={State.Powered} cw={State.CwMemoryPlaybackActive} connected={State.Connected}";
                    if (key != _lastTracedState) { _lastTracedState = key; Infrastructure.RemoteTimingTrace.Log("state<", key); }
                }
                // Once the station reports playback, the local pending id has done its job and the
                // station flag takes over. The same applies to CW text on the next line.
                if (State.CwMemoryPlaybackActive) Interlocked.Exchange(ref _cwPlayPending, 0);
                if (State.CwTextActive) Interlocked.Exchange(ref _cwTextPending, 0);
                // A notice set at t=0 is still shown on states arriving at t=7 s, but not on one
                // at t=8 s. A station-supplied error takes precedence.
                if (_notice is not null && DateTime.UtcNow < _noticeUntil && string.IsNullOrEmpty(State.LastError)) State.LastError = _notice;
                // Every StateChanged raise in this class passes State.Clone(), never State itself.
                StateChanged?.Invoke(State.Clone());
            }
        }
        if (message.Type == "transmit.status")
        {
            var status = message.Read<TransmitStatusMessage>();
            if (status != null)
            {
                // Granted and transmitting is the steady running case, so nothing changes.
                if (status.Granted && status.Transmitting) return;
                var current = Interlocked.Read(ref _leaseId);
                // A status for a different lease, such as an earlier press, is ignored so it
                // cannot end the current one. A status with LeaseId 0 applies to whatever lease is
                // held.
                if (current != 0 && status.LeaseId != 0 && status.LeaseId != current) return;
                if (current == 0)
                {
                    // The station said no before we thought we had a grant:
                    // say so, and stop.
                    if (!status.Granted)
                    {
                        Notice(status.Reason ?? "Remote transmit was denied");
                        StateChanged?.Invoke(State.Clone());
                    }
                    // A status that is granted but not transmitting needs no action when no lease
                    // is held.
                    return;
                }
                // Only one path clears a given lease: this status, SetPtt(false) or a disconnect.
                // If the lease changed in between, this status is stale and dropped.
                if (Interlocked.CompareExchange(ref _leaseId, 0, current) != current) return;
                _leaseHeartbeat = false;
                EndTransmit?.Invoke();
                // With the lease now cleared, a denial always gets a notice. A grant that ended
                // gets a notice only for a PTT lease; a tune lease ends silently.
                if (!status.Granted)
                {
                    Notice(status.Reason ?? "Remote transmit was denied");
                    StateChanged?.Invoke(State.Clone());
                }
                else if (!_leaseIsTune)
                {
                    // Conditions changed after a good grant.
                    Notice("Transmit stopped by the station: " + (status.Reason ?? "no reason given"));
                    StateChanged?.Invoke(State.Clone());
                }
            }
        }
        // The station going away goes through the same teardown as a broken connection.
        if (message.Type == "peer.disconnected") MarkDisconnected("Station disconnected");
        if (message.Type == "station.pairing.grant")
        {
            var grant = message.Read<PairingGrantMessage>();
            if (grant is not null) PairingGranted?.Invoke(grant);
        }
        if (message.Type == "command.result")
        {
            var result = message.Read<CommandResultMessage>();
            if (result is not null)
            {
                // Results for RequestDataAsync are consumed here and skip the notice, the state
                // raise and the answer callback, because that caller reports failures itself.
                if (CompleteDataWaiter(message.Id, result)) return;
                var pending = Interlocked.Read(ref _cwPlayPending);
                // A failed play clears the pending id only while it still matches, so a newer play
                // is left alone. The CW text check below works the same way.
                if (!result.Success && pending != 0 && message.Id == pending) Interlocked.CompareExchange(ref _cwPlayPending, 0, pending);
                var textPending = Interlocked.Read(ref _cwTextPending);
                if (!result.Success && textPending != 0 && message.Id == textPending) Interlocked.CompareExchange(ref _cwTextPending, 0, textPending);
                if (!result.Success) Notice(result.Error ?? "The station rejected a remote command");
                // Raised for successful results too, so views re-read the pending flags and any
                // notice.
                StateChanged?.Invoke(State.Clone());
                Answered(message.Id, result.Success);
            }
        }
    }
    /// <summary>Describes the microphone's state when transmitting cannot start.</summary>
    public Func<string>? MicrophoneStatus { get; set; }
    /// <summary>
    /// Writes into the current State as well, so the StateChanged raised next shows the message at
    /// once.
    /// </summary>
    private void Notice(string message) { _notice = message; _noticeUntil = DateTime.UtcNow.AddSeconds(8); State.LastError = message; }
    private void MarkDisconnected(string reason)
    {
        _leaseHeartbeat = false;
        // With the lease cleared, a BeginTransmitAsync still waiting on the microphone will find 0
        // and not send its request.
        _leaseId = 0;
        _cwPlayPending = 0;
        _cwTextPending = 0;
        _coalescer.Reset();
        EndTransmit?.Invoke();
        State.Connected = false;
        State.Ptt = false;
        State.CwMemoryPlaybackActive = false;
        State.CwTextActive = false;
        State.LastError = reason;
        StateChanged?.Invoke(State.Clone());
        // Pending callbacks receive false, and data waiters receive a failed result that carries
        // the reason, so no caller waits for an answer that cannot come.
        AnswerAllAsFailed();
        FailDataWaiters(reason);
    }
    /// <summary>
    /// No callback is passed, so names that CoalesceKey recognises are coalesced.
    /// </summary>
    private void Command(string name, params (string Name, object? Value)[] values)
        => CommandWithAnswer(name, null, values);
    /// <summary>Asks the station for a receive audio quality.</summary>
    public void RequestReceiveQuality(RemoteAudioQuality quality)
        => FireAndForget(ControlEnvelope.Create("radio.command",
            new RadioCommandMessage("audioQuality",
                new Dictionary<string, System.Text.Json.JsonElement>
                {
                    ["value"] = JsonSerializer.SerializeToElement(quality.ToString(), ProtocolJson.Options)
                }), 0));
    /// <summary>
    /// Like Command, but also reports whether the station carried it out: each
    /// command gets an id, and the station sends command.result back with the
    /// same one.
    /// </summary>
    private void CommandWithAnswer(string name, Action<bool>? answered, params (string Name, object? Value)[] values)
    {
        // Slider moves coalesce: only the newest value per control is worth
        // sending while the radio catches up.
        if (answered == null)
        {
            // Only commands without an answer callback reach this point. A null key means the
            // command is sent straight away.
            var key = CoalesceKey(name, values);
            if (key != null)
            {
                // For example, SetFrequency('A', 7074000) gives the payload string
                // "vfo=A,hz=7074000" and the key "frequency:A".
                var payload = string.Join(",", values.Select(v => v.Name + "=" + v.Value));
                _coalescer.Submit(key, payload, () => SendCommandNow(name, null, values));
                return;
            }
        }
        // Anything else going out must not overtake a pending slider move.
        _coalescer.Flush();
        SendCommandNow(name, answered, values);
    }
    /// <summary>
    /// Commands with the same key compete in the coalescer. The key includes the VFO, the control
    /// name or the EQ band where there is one, so "frequency:A" and "frequency:B" stay separate.
    /// setControl from QueueControl and from SetControl share one key per name.
    /// </summary>
    internal static string? CoalesceKey(string name, (string Name, object? Value)[] values) => name switch
    {
        // scopeDragTune and scopeTune both land through QueueScopeTune.
        "scopeTune" or "scopeDragTune" => "scopeTune",
        "scopePan" or "scopeTunePan" => name,
        "frequency" => "frequency:" + values.FirstOrDefault(v => v.Name == "vfo").Value,
        "setControl" => "setControl:" + values.FirstOrDefault(v => v.Name == "name").Value,
        "voxDelay" or "clarOffset" or "amcRelease" or "scopeCenter" or "voxGain" or "antiVox"
            or "rfSqlVr" => name,
        "eqLevel" or "eqWidth" or "eqFreq" => name + ":" + values.FirstOrDefault(v => v.Name == "band").Value,
        _ => null
    };
    private void SendCommandNow(string name, Action<bool>? answered, (string Name, object? Value)[] values)
    {
        // ToDictionary throws if two values share a name, and every name used in this class is
        // unique per command.
        var payload = values.ToDictionary(v => v.Name, v => JsonSerializer.SerializeToElement(v.Value, ProtocolJson.Options));
        // The id is taken at the actual send, so a coalesced command gets its id only when the
        // coalescer runs it.
        var id = Interlocked.Increment(ref _commandId);
        // The callback is registered before the envelope goes out, so even a very fast
        // command.result finds it.
        if (answered != null) lock (_answerWaiters) _answerWaiters[id] = answered;
        if (Infrastructure.RemoteTimingTrace.Enabled)
        {
            var c = values == null || values.Length == 0 ? "" : string.Join(",", values.Select(v => v.Name + "=" + v.Value));
            Infrastructure.RemoteTimingTrace.Log("send", name + "(" + c + ") id=" + id);
        }
        // The caller is not told about send failures. SendSafeAsync turns them into a disconnect.
        FireAndForget(ControlEnvelope.Create("radio.command", new RadioCommandMessage(name, payload), id));
    }
    // Remote commands that want to know the outcome register here, keyed by
    // the command id the remote stamped on them.
    private readonly Dictionary<long, Action<bool>> _answerWaiters = new();
    /// <summary>
    /// Kept apart from the answer callbacks, because RequestDataAsync needs the whole result and
    /// not just success.
    /// </summary>
    private readonly Dictionary<long, TaskCompletionSource<CommandResultMessage>> _dataWaiters = new();
    private void Answered(long id, bool success)
    {
        Action<bool>? a;
        // Removing under the lock guarantees each callback runs at most once. It is invoked after
        // the lock is released.
        lock (_answerWaiters) { if (!_answerWaiters.Remove(id, out a)) return; }
        a(success);
    }
    private void AnswerAllAsFailed()
    {
        Action<bool>[] waiters;
        // Snapshot and clear under the lock, then call the callbacks outside it, so they never run
        // while the lock is held.
        lock (_answerWaiters) { waiters = _answerWaiters.Values.ToArray(); _answerWaiters.Clear(); }
        foreach (var a in waiters) a(false);
    }
    /// <summary>
    /// The task is discarded. Exceptions are handled inside SendSafeAsync, so none escape
    /// unobserved.
    /// </summary>
    private void FireAndForget(ControlEnvelope message) => _ = SendSafeAsync(message);
    private async Task SendSafeAsync(ControlEnvelope message)
    {
        try { await _control.SendAsync(message); }
        catch (Exception ex) { MarkDisconnected(ex.Message); }
    }
    public void SetRadioPower(bool on)
    {
        if (!SessionActive || !State.Connected || !State.SupportsRadioPower || State.Mock) return;
        // Power-off is refused unless the radio is known to be powered and idle: no PTT, no lease,
        // no CW playback and Tuner not equal to 3. Power-on only needs the first guard.
        if (!on && (State.Powered != true || State.Ptt || TransmitPending || CwMemoryPlaybackActive || State.Tuner == 3))
            return;
        Command("radioPower", ("on", on));
    }
    public bool PlayCwMemory(int memoryType, int slot)
    {
        // The range checks reject bad input silently. For example, slot 6 or memoryType 2 returns
        // false and sends nothing.
        if (!SessionActive || !State.Connected || !State.SupportsCwMemoryPlayback ||
            State.Powered != true || State.Mode is not ("CW" or "CW-L" or "CW-R") ||
            State.Ptt || TransmitPending || CwMemoryPlaybackActive || State.Tuner == 3 ||
            memoryType is < 0 or > 1 || slot is < 1 or > 5)
            return false;
        // The id is taken here rather than in SendCommandNow, so it can be stored as pending
        // before the envelope exists.
        var id = Interlocked.Increment(ref _commandId);
        Interlocked.Exchange(ref _cwPlayPending, id);
        var values = new Dictionary<string, JsonElement>
        {
            ["type"] = JsonSerializer.SerializeToElement(memoryType, ProtocolJson.Options),
            ["slot"] = JsonSerializer.SerializeToElement(slot, ProtocolJson.Options)
        };
        _coalescer.Flush(); // the play must not overtake a pending slider move
        Infrastructure.RemoteTimingTrace.Log("send", $"cwMemoryPlay(type={memoryType},slot={slot}) id={id}");
        FireAndForget(ControlEnvelope.Create("radio.command",
            new RadioCommandMessage("cwMemoryPlay", values), id));
        // Raised so that CwMemoryPlaybackActive, now true through the pending id, shows at once.
        StateChanged?.Invoke(State.Clone());
        return true;
    }
    public void StopCwMemoryPlayback()
    {
        if (!SessionActive || !State.Connected || !State.SupportsCwMemoryPlayback) return;
        // Only the local pending id is cleared. State.CwMemoryPlaybackActive stays set until the
        // station sends a state without it.
        Interlocked.Exchange(ref _cwPlayPending, 0);
        Command("cwMemoryStop");
    }
    private void SendHeartbeat()
    {
        // No heartbeats go out before the handshake, although the timer keeps ticking.
        if (!_control.HandshakeComplete) return;
        // If the previous heartbeat is still being sent, this tick is skipped rather than queued.
        if (Interlocked.Exchange(ref _heartbeatPending, 1) != 0) return;
        // The envelope id carries the lease held at this tick, or 0 when none is held.
        var lease = Interlocked.Read(ref _leaseId);
        _ = SendHeartbeatAsync(lease);
        // The period is re-chosen on every tick from _leaseHeartbeat, so clearing the flag
        // elsewhere slows heartbeats to 1 s by the next tick.
        if (_leaseHeartbeat) _heartbeat.Change(150, 150);
        else _heartbeat.Change(1000, 1000);
    }
    private async Task SendHeartbeatAsync(long lease)
    {
        try
        {
            // The sequence grows by one for each heartbeat actually sent.
            await _control.SendAsync(ControlEnvelope.Create("heartbeat", new HeartbeatMessage(Interlocked.Increment(ref _heartbeatSequence), _leaseHeartbeat, DateTimeOffset.UtcNow), lease));
        }
        catch (Exception ex) { MarkDisconnected(ex.Message); }
        finally { Interlocked.Exchange(ref _heartbeatPending, 0); }
    }
    public void SetPtt(bool on)
    {
        if (on)
        {
            // PTT is ignored while CW memory playback is active or pending.
            if (CwMemoryPlaybackActive) return;
            // A PTT lease already held means PTT is down, so there is nothing to do. A tune lease
            // is released first, which sends its transmit.release, and PTT then takes over.
            if (_leaseId != 0)
            {
                if (!_leaseIsTune) return;
                SetPtt(false);
            }
            // The range is 1 to long.MaxValue - 1, so the lease can never be 0, which means "no
            // lease".
            var lease = Random.Shared.NextInt64(1, long.MaxValue);
            _leaseIsTune = false;
            _leaseId = lease;
            _leaseHeartbeat = true;
            Infrastructure.RemoteTimingTrace.Log("ptt", "pressed");
            StateChanged?.Invoke(State.Clone());
            // Due time 0 sends a lease heartbeat at once, then every 150 ms while the microphone
            // starts.
            _heartbeat.Change(0, 150);
            // Ask for the transmit turn only once the microphone is running,
            // so the first words are not clipped while Windows wakes it up.
            _ = BeginTransmitAsync(lease);
            return;
        }
        // The exchange returns the lease that was held, so the release is sent once, for that
        // lease. Releasing with no lease still runs EndTransmit and raises state, but sends
        // nothing.
        var previous = Interlocked.Exchange(ref _leaseId, 0);
        _leaseHeartbeat = false;
        if (previous != 0)
            Infrastructure.RemoteTimingTrace.Log("ptt", "released");
        EndTransmit?.Invoke();
        StateChanged?.Invoke(State.Clone());
        _heartbeat.Change(1000, 1000);
        // The lease goes both in the release message and as the envelope id.
        if (previous != 0) FireAndForget(ControlEnvelope.Create("transmit.release", new TransmitReleaseMessage(previous, "Operator released PTT"), previous));
    }
    private async Task BeginTransmitAsync(long lease)
    {
        try
        {
            // A null PrepareTransmitAsync means there is nothing to prepare. A false result means
            // the microphone could not start.
            if (PrepareTransmitAsync is not null && !await PrepareTransmitAsync())
            {
                // Microphone not ready: drop the claim without asking the
                // station for a turn it would only have to revoke.
                if (Interlocked.CompareExchange(ref _leaseId, 0, lease) == lease)
                {
                    _leaseHeartbeat = false;
                    // The reason is read first: ending the transmit resets the microphone's status.
                    var reason = MicrophoneStatus?.Invoke() ?? "unknown error";
                    EndTransmit?.Invoke();
                    Notice("Could not start transmitting: " + reason);
                    StateChanged?.Invoke(State.Clone());
                }
                return;
            }
            // The request is sent only if this same lease is still held. After a release and a new
            // press, the newer press's own task sends its request.
            if (Interlocked.Read(ref _leaseId) == lease)
            {
                Infrastructure.RemoteTimingTrace.Log("send", "transmit.request (microphone ready)");
                await _control.SendAsync(ControlEnvelope.Create("transmit.request", new TransmitRequestMessage(lease, false), lease));
            }
            else if (Interlocked.Read(ref _leaseId) == 0)
                // The release arrived while Windows was still waking the
                // microphone: the request was never sent, so the station's
                // transmit context must be shut from this side.
                EndTransmit?.Invoke();
        }
        catch (Exception ex) { MarkDisconnected(ex.Message); }
    }
    public void Tune()
    {
        // Tune is refused while any lease is held, PTT or tune, and during CW memory playback.
        if (_leaseId != 0 || CwMemoryPlaybackActive) return;
        var lease = Random.Shared.NextInt64(1, long.MaxValue);
        // Unlike PTT, tune asks the station right away, without waiting for the microphone.
        _leaseIsTune = true;
        _leaseId = lease;
        _leaseHeartbeat = true;
        StateChanged?.Invoke(State.Clone());
        _heartbeat.Change(0, 150);
        // Pending slider commands go out before the tune request.
        _coalescer.Flush();
        FireAndForget(ControlEnvelope.Create("transmit.request", new TransmitRequestMessage(lease, true), lease));
    }
    public void CwZeroIn() => CwSetting("cwZero");

    public void SetCwKeyerType(int type) => CwSetting("cwKeyerType", type);
    public void SetCwKeyerEnabled(bool enabled) => CwSetting("cwKeyer", enabled);
    public void SetCwBreakInEnabled(bool enabled) => CwSetting("cwBreakIn", enabled);
    public void SetCwFullBreakIn(bool full) => CwSetting("cwFullBreakIn", full);
    public void SetCwSpeed(int wpm) => CwSetting("cwSpeed", wpm);
    public void SetCwPitch(int hz) => CwSetting("cwPitch", hz);
    public void SetCwDelay(int milliseconds) => CwSetting("cwDelay", milliseconds);
    private void CwSetting(string name, object? value = null)
    {
        // All CW settings need the station to report CW-settings support. A null value, as for
        // cwZero, sends the command with no values.
        if (!SessionActive || !State.Connected || !State.SupportsCwSettings) return;
        if (value == null) Command(name);
        else Command(name, ("value", value));
    }
    // ---- CW text ----
    public bool SupportsCwText => State.SupportsCwText;
    public bool CwTextActive => Interlocked.Read(ref _cwTextPending) != 0 || State.CwTextActive;
    /// <summary>
    /// Explicit interface member that exposes the same State object.
    /// </summary>
    RadioState IRemoteCwTextSender.State => State;

    public async Task<bool> SendCwTextAsync(string text, int wpm, TimeSpan expected, CancellationToken token)
    {
        // Unlike PlayCwMemory, an unknown power state (Powered null) passes here; only Powered ==
        // false refuses.
        if (!SessionActive || !State.Connected || !State.SupportsCwText ||
            State.Powered == false || State.Mode is not ("CW" or "CW-L" or "CW-R") ||
            State.Ptt || TransmitPending || CwMemoryPlaybackActive || CwTextActive ||
            State.Tuner == 3)
            return false;
        // RunContinuationsAsynchronously keeps this method from resuming inline inside Answered on
        // the message-handling path.
        var accepted = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var id = Interlocked.Increment(ref _commandId);
        // Setting the pending id before sending makes CwTextActive true at once, which also blocks
        // a second send through the guard above.
        Interlocked.Exchange(ref _cwTextPending, id);
        // Register the answer path lock before the message exists, so the
        // acceptance ack cannot beat the waiter.
        lock (_answerWaiters) _answerWaiters[id] = ok => accepted.TrySetResult(ok);
        var values = new Dictionary<string, JsonElement>
        {
            ["text"] = JsonSerializer.SerializeToElement(text, ProtocolJson.Options),
            ["wpm"] = JsonSerializer.SerializeToElement(wpm, ProtocolJson.Options)
        };
        Infrastructure.RemoteTimingTrace.Log("send", $"cwText(wpm={wpm},chars={text.Length}) id={id}");
        _coalescer.Flush();
        FireAndForget(ControlEnvelope.Create("radio.command", new RadioCommandMessage("cwText", values), id));
        StateChanged?.Invoke(State.Clone());
        try
        {
            // The keying starts almost immediately; a long silence here means
            // the station never took the command.
            if (!await accepted.Task.WaitAsync(TimeSpan.FromSeconds(10), token)) return false;
            // Now wait for the station to finish (its state says when) or bail
            // out with a safety margin past the expected length.
            var limit = DateTime.UtcNow + expected + TimeSpan.FromSeconds(15);
            // CwTextActive stays true until the station has reported text active (which clears the
            // pending id) and then inactive. With expected = 20 s, the stop is forced about 35 s
            // after acceptance.
            while (CwTextActive && State.Connected)
            {
                if (DateTime.UtcNow > limit)
                {
                    StopCwText();
                    Notice("The station did not finish sending CW in time; it was stopped.");
                    return false;
                }
                await Task.Delay(50, token);
            }
            // Returns false if the connection dropped while keying.
            return State.Connected;
        }
        catch (TimeoutException)
        {
            StopCwText();
            Notice("The station did not answer the CW send.");
            return false;
        }
        finally
        {
            // Clears only this call's id, on every exit, including cancellation through the token,
            // which is not caught here and reaches the caller.
            Interlocked.CompareExchange(ref _cwTextPending, 0, id);
        }
    }
    /// <summary>One straight-key event, fire and forget.</summary>
    public void SendCwKey(long burst, int sequence, double atMs, bool down, bool keepalive, int delayMs)
    {
        // Checks CW text support but not State.Connected. Key events use id 0 and do not flush the
        // coalescer.
        if (!SessionActive || !State.SupportsCwText) return;
        FireAndForget(ControlEnvelope.Create("cw.key",
            new CwKeyMessage(burst, sequence, atMs, down, keepalive, delayMs), 0));
    }
    public void StopCwText()
    {
        // The pending id is cleared locally even when the stop command cannot be sent.
        Interlocked.Exchange(ref _cwTextPending, 0);
        if (SessionActive && State.SupportsCwText)
            Command("cwTextStop");
    }

    /// <summary>
    /// ATAS commands have no coalescing key, so each one flushes pending slider moves and is sent
    /// in order.
    /// </summary>
    public void AtasStart() => Command("atas", ("action", "start"));
    public void AtasStop() => Command("atas", ("action", "stop"));
    public void AtasUp() => Command("atas", ("action", "up"));
    public void AtasDown() => Command("atas", ("action", "down"));
    public void SetTunerType(int type) => Command("tunerType", ("value", type));
    public void QueueControl(string name, double value) => Command("setControl", ("name", name), ("value", value));
    public void QueueReceivePassband(int? width, int? shift) => Command("receivePassband", ("width", width), ("shift", shift));
    public void QueueScopeLevel(int value) => Command("scopeLevel", ("value", value));
    public void QueueScopePan(long left) => Command("scopePan", ("left", left));
    public void QueueScopeTune(char vfo, long hz) => Command("scopeTune", ("vfo", vfo), ("hz", hz));
    /// <summary>
    /// Sends the same scopeTune command as QueueScopeTune, so drag updates and plain tunes replace
    /// each other while queued.
    /// </summary>
    public void QueueScopeDragTune(char vfo, long hz, bool final) => Command("scopeTune", ("vfo", vfo), ("hz", hz));
    public void QueueScopeTuneAndPan(char vfo, long hz, long left) => Command("scopeTunePan", ("vfo", vfo), ("hz", hz), ("left", left));
    /// <summary>Writes a control on the station, optionally reading it back.</summary>
    public void SetControl(string name, double value, bool readBack = true) => Command("setControl", ("name", name), ("value", value), ("readBack", readBack));
    public void SetFrequency(char vfo, long hz) => Command("frequency", ("vfo", vfo), ("hz", hz));
    public void SetMode(string mode) => Command("mode", ("mode", mode));
    public void SetMode(string mode, Action<bool> answered) => CommandWithAnswer("mode", answered, ("mode", mode));
    /// <summary>
    /// Always null remotely. The caller gets no value, and the radio keeps its own.
    /// </summary>
    public int? ReadModSource(string? mode = null) => null; // unknown remotely: the radio keeps its value
    /// <summary>
    /// Returns true once the command is queued, without waiting for the station. SetUsbModGain and
    /// SetTxBpf behave the same way.
    /// </summary>
    public bool SetModSource(int value, string? mode = null) { Command("modSource", ("value", value), ("mode", mode)); return true; }
    public bool SetUsbModGain(int value, string? mode = null) { Command("usbModGain", ("value", value), ("mode", mode)); return true; }
    /// <summary>
    /// Read from the last station state, not queried.
    /// </summary>
    public int? ReadTxBpf() => State.TxBpf;
    public bool SetTxBpf(int value) { Command("txBpf", ("value", value)); return true; }
    public void SetFilterWidth(int shIndex) => Command("filterWidth", ("value", shIndex));
    public void SetActiveVfo(char vfo) => Command("activeVfo", ("vfo", vfo));
    public void SetActiveVfo(char vfo, Action<bool> answered) => CommandWithAnswer("activeVfo", answered, ("vfo", vfo));
    public void SwapVfo() => Command("swapVfo");
    public void SwapVfo(Action<bool> answered) => CommandWithAnswer("swapVfo", answered);
    public void CopyVfoAToB() => Command("copyVfoAToB");
    public void SetSplit(bool on) => Command("split", ("on", on));
    public void SetTuner(bool enabled) => Command("tuner", ("enabled", enabled));
    public void SetRit(bool on) => Command("rit", ("on", on));
    public void SetXit(bool on) => Command("xit", ("on", on));
    public void SetClarOffset(int hz) => Command("clarOffset", ("hz", hz));
    public void ClarClear() => Command("clarClear");
    public void SetAmcRelease(int value) => Command("amcRelease", ("value", value));
    public void SetVoxSelect(int value) => Command("voxSelect", ("value", value));
    public void SetRfSqlVr(int value) => Command("rfSqlVr", ("value", value));
    public void SetAgc(int value) => Command("agc", ("value", value));
    public void SetEqFreq(int band, int index) => Command("eqFreq", ("band", band), ("value", index));
    public void SetEqLevel(int band, int db) => Command("eqLevel", ("band", band), ("value", db));
    public void SetEqBwth(int band, int value) => Command("eqWidth", ("band", band), ("value", value));
    public void SetVox(bool on) => Command("vox", ("on", on));
    public void SetVoxGain(int value) => Command("voxGain", ("value", value));
    public void SetVoxDelay(int index) => Command("voxDelay", ("value", index));
    public void SetAntiVox(int value) => Command("antiVox", ("value", value));
    public void SetScopeSpeed(int index) => Command("scopeSpeed", ("value", index));
    public void SetScopePeak(int index) => Command("scopePeak", ("value", index));
    public void SetScopeColor(int index) => Command("scopeColor", ("value", index));
    public void SetScopeMode(int index) => Command("scopeMode", ("value", index));
    public void SetScopeSpan(int index) => Command("scopeSpan", ("value", index));
    public void SetScopeFixedWindowCentered(long centerHz) => Command("scopeCenter", ("hz", centerHz));
    public async Task<IReadOnlyList<RadioMemoryChannel>> ReadRadioMemoriesAsync(CancellationToken cancellationToken)
    {
        // The station has 60 s to answer. If it sends no data, the JSON text "null" deserializes
        // to null and an empty array is returned.
        var result = await RequestDataAsync("radioMemories", TimeSpan.FromSeconds(60), cancellationToken);
        return JsonSerializer.Deserialize<RadioMemoryChannel[]>(result, ProtocolJson.Options) ?? Array.Empty<RadioMemoryChannel>();
    }
    public async Task<IReadOnlyDictionary<string, string>> ReadMenuAsync(IReadOnlyList<string> addresses, CancellationToken cancellationToken)
    {
        var result = await RequestDataAsync("menuRead", TimeSpan.FromSeconds(30), cancellationToken,
            ("addresses", addresses.ToArray()));
        // No data gives an empty dictionary.
        return JsonSerializer.Deserialize<Dictionary<string, string>>(result, ProtocolJson.Options)
               ?? new Dictionary<string, string>();
    }
    public async Task<string?> WriteMenuAsync(string address, string value, CancellationToken cancellationToken)
    {
        var result = await RequestDataAsync("menuWrite", TimeSpan.FromSeconds(15), cancellationToken,
            ("address", address), ("value", value));
        // Returns the string the station put in the result data, or null when the data was absent.
        return JsonSerializer.Deserialize<string?>(result, ProtocolJson.Options);
    }
    /// <summary>One request that brings an answer back, instead of fire and forget.</summary>
    private async Task<string> RequestDataAsync(string name, TimeSpan timeout, CancellationToken cancellationToken, params (string, object?)[] values)
    {
        // Throws instead of queueing when there is no connection.
        if (!SessionActive) throw new InvalidOperationException("Not connected to the station.");
        var payload = values.ToDictionary(v => v.Item1, v => JsonSerializer.SerializeToElement(v.Item2, ProtocolJson.Options));
        var id = Interlocked.Increment(ref _commandId);
        var reply = new TaskCompletionSource<CommandResultMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before sending, so a fast reply cannot arrive with no waiter to receive it.
        lock (_dataWaiters) _dataWaiters[id] = reply;
        try
        {
            // Unlike fire-and-forget commands, a send failure here reaches the caller as an
            // exception and does not mark the session disconnected.
            await _control.SendAsync(ControlEnvelope.Create("radio.command", new RadioCommandMessage(name, payload), id));
            var result = await reply.Task.WaitAsync(timeout, cancellationToken);
            if (!result.Success)
                throw new InvalidOperationException(result.Error?.StartsWith("Unsupported remote command", StringComparison.Ordinal) == true
                    ? "The station's 710 Console needs updating for this."
                    : result.Error ?? "The station could not do this.");
            // Missing data becomes the JSON literal "null", so the Deserialize calls above return
            // null and fall back.
            return result.Data ?? "null";
        }
        catch (TimeoutException) { throw new InvalidOperationException("The station did not answer in time."); }
        finally { lock (_dataWaiters) _dataWaiters.Remove(id); }
    }
    private bool CompleteDataWaiter(long id, CommandResultMessage result)
    {
        TaskCompletionSource<CommandResultMessage>? waiter;
        // Returns false for ids that do not belong to data requests, so OnMessage goes on with its
        // normal command.result handling.
        lock (_dataWaiters) { if (!_dataWaiters.Remove(id, out waiter)) return false; }
        waiter.TrySetResult(result);
        return true;
    }
    private void FailDataWaiters(string reason)
    {
        TaskCompletionSource<CommandResultMessage>[] waiters;
        lock (_dataWaiters) { waiters = _dataWaiters.Values.ToArray(); _dataWaiters.Clear(); }
        // A disconnect completes each waiting RequestDataAsync with a failed result, which it
        // rethrows as InvalidOperationException carrying the reason.
        foreach (var waiter in waiters) waiter.TrySetResult(new CommandResultMessage(false, reason, null));
    }

    public void Dispose()
    {
        // Order matters: stop CW playback and release PTT while the connection and heartbeat still
        // exist, flush pending sliders, then stop the timer and unsubscribe, and finally fail
        // whatever is still waiting.
        if (CwMemoryPlaybackActive) StopCwMemoryPlayback();
        SetPtt(false);
        _coalescer.Flush();
        _coalescer.Dispose();
        _heartbeat.Dispose();
        _control.MessageReceived -= OnMessage;
        _control.Disconnected -= MarkDisconnected;
        AnswerAllAsFailed();
        FailDataWaiters("The remote session ended.");
    }
}
