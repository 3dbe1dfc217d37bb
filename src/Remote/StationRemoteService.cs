/*
 * Connects a local FT-710 session to a remote computer through a relay, using one control
 * connection for JSON envelopes and two media connections for Opus audio and scope frames. Control
 * messages that must not wait (CW key, heartbeat, transmit release, peer disconnect, rejoin) are
 * handled as they arrive, and all others go through an unbounded channel read by one worker that
 * runs them one at a time under _commandGate. A session epoch counter advances whenever a session
 * ends, and queued commands, background reads and CW cleanups compare against it, so work from an
 * ended session is dropped. Radio state changes are reduced to the newest pending snapshot and
 * sent one at a time. Transmit goes through a lease manager, and the mod source is switched to USB
 * for a lease and put back when the lease ends. A session starts with GenerateCodeAsync or
 * StartDirectAsync and ends with DisableAsync, EmergencyStop or DisposeAsync.
 */
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using FT710Remote.Audio;
using FT710Remote.Cat;
using FT710Remote.Infrastructure;
using FT710Remote.Protocol;
using FT710Remote.Radio;
using FT710Remote.Scope;
using FT710Remote.ViewModels;
using Microsoft.Win32;
using System.Threading.Channels;

namespace FT710Remote.Remote;

/// <summary>
/// The radio and RX audio bridge are borrowed: the service only subscribes to their events and
/// removes those subscriptions in DisposeAsync. The relay clients, encoder, TX sink, key player,
/// lease manager and gate are disposed by the service itself.
/// </summary>
internal sealed class StationRemoteService : IAsyncDisposable
{
    private readonly RadioService _radio;
    private readonly AudioBridge _rxAudio;
    private readonly RelayControlClient _control;
    private readonly RelayMediaClient _audioMedia;
    private readonly RelayMediaClient _scopeMedia;
    /// <summary>
    /// Starts at maximum quality; an audioQuality command can lower it for one remote, and
    /// EndRemoteSession resets it to maximum so the next session does not inherit that choice.
    /// </summary>
    private readonly OpusStreamEncoder _rxEncoder = new(RemoteAudioQuality.Maximum) { TraceName = "rx" };
    /// <summary>
    /// Plays the remote microphone packets pushed by OnAudioPacket; its IsRunning and LastPacketUtc
    /// decide IsRemoteTxAudioReady and the RemoteTxAudioStatus text.
    /// </summary>
    private readonly OpusPlaybackSink _remoteTxSink = new(owned: true);
    /// <summary>
    /// Each sample is this machine's UTC ticks minus the sender's packet timestamp, so it includes
    /// any clock difference between the two computers.
    /// </summary>
    private readonly AudioLatencyTrace _txPacketAgeTrace = new("station TX packet age (raw clocks)");
    /// <summary>
    /// Given IsRemoteTxAudioReady as its readiness check; its StatusChanged event is forwarded to
    /// the remote by OnTransmitStatus.
    /// </summary>
    private readonly TransmitLeaseManager _transmit;
    /// <summary>
    /// One permit, held for a whole queued message by ProcessControlMessageAsync and by each CW
    /// cleanup task, so a CW memory stop after a disconnect never overlaps a command that is still
    /// talking to the radio.
    /// </summary>
    private readonly SemaphoreSlim _commandGate = new(1, 1);
    // Every queued message becomes one unit of work here, drained in arrival
    // order by a single task created when the service is.
    private readonly Channel<(ControlEnvelope Message, int Epoch, double ArrivedMs)> _work = Channel.CreateUnbounded<(ControlEnvelope, int, double)>(
        new UnboundedChannelOptions { SingleReader = true });
    // A counter that only ever advances lets an operation tell which session
    // owns it, without a flag a stale task could leave set.
    private int _sessionEpoch;
    /// <summary>
    /// Generation returned by the last remote PlayCwMemory; the disconnect cleanup in
    /// StopRemoteCwAsync passes it to StopCwMemoryPlayback.
    /// </summary>
    private long _remoteCwGeneration;
    /// <summary>
    /// The CW text sender currently running for the remote, or null. While set it blocks CW memory
    /// play, ATAS start, power off, remote keying and transmit leases, and radio.state reports it
    /// as active.
    /// </summary>
    private CwKeyboardViewModel? _remoteCwText;
    // Counted in characters, like every on-screen field.
    internal const int MaxRemoteCwTextChars = 300;
    /// <summary>
    /// Receives cw.key messages; its callbacks drive the computer CW key line, ask RemoteKeyAllowed
    /// before keying, raise PTT through StartRemoteKeyPtt and drop it again.
    /// </summary>
    private readonly RemoteCwKeyPlayer _remoteKey;
    /// <summary>
    /// Epoch of the session that started the current CW memory playback and the current CW text, or
    /// -1 for none; StopRemoteCwAsync stops them only when that epoch has ended.
    /// </summary>
    private int _remoteCwEpoch = -1, _remoteCwTextEpoch = -1;
    /// <summary>
    /// Newest state waiting to be sent; a newer state replaces it before it goes out, so only the
    /// latest snapshot is sent after a burst.
    /// </summary>
    private RadioState? _pendingState;
    /// <summary>
    /// True while a DrainStateAsync loop is running; guarded by _stateGate together with
    /// _pendingState.
    /// </summary>
    private bool _stateSending;
    /// <summary>
    /// Highest non-zero state sequence accepted into the queue; a lower one arriving later is
    /// dropped.
    /// </summary>
    private long _queuedStateSequence;
    /// <summary>
    /// Created for each start, linked to the caller's token, and cancelled and disposed in
    /// DisableConnectionAsync; SendAsync uses its token while it exists.
    /// </summary>
    private CancellationTokenSource? _lifetime;
    private Timer? _codeExpiryTimer;
    private bool _paired;
    /// <summary>
    /// Per-channel packet counters, pre-incremented so the first packet of each channel carries 1.
    /// </summary>
    private uint _rxSequence, _scopeSequence;
    /// <summary>
    /// Time of the last scope frame sent, in UTC ticks; used to throttle OnScopeFrame.
    /// </summary>
    private long _lastScopeTicks;
    /// <summary>
    /// Mod source read from the radio before it was switched for remote transmit; null means the
    /// station has not switched it.
    /// </summary>
    private int? _savedModSource;
    /// <summary>
    /// The mode whose mod source was saved, so the restore writes the value back to that same mode.
    /// </summary>
    private string? _savedModMode;
    /// <summary>
    /// Set by AnswerRejoinAsync when a saved computer's proof is accepted, and read and cleared by
    /// the next session.paired so a rejoining computer is not given a new pairing grant. Written on
    /// the receive path and read by the worker.
    /// </summary>
    private volatile bool _rejoinAccepted;
    /// <summary>
    /// Highest radio state sequence seen by OnRadioState, advanced with compare-and-exchange.
    /// </summary>
    private long _lastStateSequence;
    /// <summary>
    /// 1 while a ReRegisterAsync loop runs; Interlocked.Exchange lets only one loop start.
    /// </summary>
    private int _reRegistering;
    /// <summary>
    /// Guards _cwCleanupTask so each new cleanup is chained after the previous one.
    /// </summary>
    private readonly object _cwCleanupGate = new();
    private Task _cwCleanupTask = Task.CompletedTask;
    private readonly object _stateGate = new();
    /// <summary>
    /// Lease ids whose release has been received, kept so a grant still being made for that lease
    /// can notice it; holds the 16 most recent.
    /// </summary>
    private readonly Queue<long> _releasedBeforeGrant = new();
    private readonly object _releasedGate = new();

    /// <summary>
    /// Raised after status fields change, from the UI path as well as from worker, timer and relay
    /// callbacks, so handlers can run on any thread.
    /// </summary>
    public event Action? Changed;
    public bool Enabled { get; private set; }
    public bool IsPaired => _paired;
    /// <summary>
    /// Empty when no code is being offered: before registration, after pairing, after expiry, and
    /// on the Direct Remote path.
    /// </summary>
    public string ShareCode { get; private set; } = "";
    public DateTimeOffset? CodeExpiresAt { get; private set; }
    public string Status { get; private set; } = "Remote access off";
    public string? LastError { get; private set; }
    /// <summary>
    /// Token from the relay or Direct Remote registration; ExpireCodeAsync compares it so that a
    /// timer left from an earlier registration does nothing.
    /// </summary>
    public string? SessionToken { get; private set; }
    /// <summary>Local relay leg.</summary>
    public bool ControlSocketConnected => _control.IsConnected;
    public bool AudioSocketConnected => _audioMedia.IsConnected;
    public bool ScopeSocketConnected => _scopeMedia.IsConnected;
    public bool PttLeaseActive => _transmit.HasLease;
    /// <summary>Station-owned remote identity; supplied by the shell before remote access starts.</summary>
    public RelayRemoteSettings? Remembered { get; set; }
    /// <summary>
    /// False when no remembered settings were supplied.
    /// </summary>
    private bool RememberComputers => Remembered?.RememberComputers == true;
    /// <summary>
    /// Called each time remote CW text starts or remote key PTT is raised, so changed preferences
    /// apply to the next use.
    /// </summary>
    internal Func<CwKeyingPortPreferences?> CwKeyingPreferences { get; set; } = CwKeyingPortPreferences.Load;
    /// <summary>Why remote TX audio is not ready, or empty while it is. Shown next to the indicator.</summary>
    public string RemoteTxAudioStatus =>
        !_paired ? "" :
        IsRemoteTxAudioReady() ? "remote microphone audio arriving" :
        _remoteTxSink.LastPacketUtc == default ? "no remote microphone audio yet" :
        $"remote microphone audio stopped {(DateTime.UtcNow - _remoteTxSink.LastPacketUtc).TotalSeconds:0}s ago";

    /// <summary>
    /// The key player's callbacks are only delegates, so fields assigned below, such as _transmit,
    /// are read when the callbacks run, not when they are created. The worker is started last,
    /// after every handler is attached.
    /// </summary>
    public StationRemoteService(RadioService radio, AudioBridge rxAudio, RemoteConnectionOptions? options = null)
    {
        _radio = radio;
        _rxAudio = rxAudio;
        _remoteKey = new(
            key => _radio.SetComputerCwKey(key),
            RemoteKeyAllowed,
            StartRemoteKeyPtt,
            () =>
            {
                try { _radio.SetComputerCwPtt(false); }
                catch { /* the radio may already be gone */ }
            },
            message => CwDiagnostics.Log(message),
            true);
        _control = new(options);
        _audioMedia = new(options);
        _scopeMedia = new(options);
        _transmit = new(radio, IsRemoteTxAudioReady, owned: false);
        _transmit.StatusChanged += OnTransmitStatus;
        _radio.StateChanged += OnRadioState;
        _radio.ScopeFrame += OnScopeFrame;
        _rxAudio.AudioCaptured += OnRxAudio;
        _rxEncoder.PacketReady += OnRxOpus;
        _audioMedia.PacketReceived += OnAudioPacket;
        _audioMedia.Disconnected += OnMediaDisconnected;
        _control.MessageReceived += OnControlMessage;
        _control.Disconnected += OnDisconnected;
        // The worker runs for the life of the service and ends when DisposeAsync completes the
        // channel writer.
        _ = Task.Run(ControlWorkerAsync);
    }

    /// <summary>
    /// Carries queued messages in the order they arrived, one at a time.
    /// </summary>
    /// <remarks>
    /// Commands stay serialised by _commandGate; a message from a session that
    /// has already ended is skipped.
    /// </remarks>
    private async Task ControlWorkerAsync()
    {
        // ReadAllAsync ends once the writer is completed and every queued item has been read.
        await foreach (var item in _work.Reader.ReadAllAsync())
        {
            // A first, cheap epoch check; ProcessControlMessageAsync checks again after taking the
            // gate, since the session can end while a command waits for it.
            if (item.Epoch != Volatile.Read(ref _sessionEpoch)) continue;
            // started minus ArrivedMs is the time the message spent waiting in the queue; Now
            // minus started is its run time.
            double started = RemoteTimingTrace.Now;
            // ProcessControlMessageAsync catches command errors itself; this catch keeps the loop
            // running if anything still escapes.
            try { await ProcessControlMessageAsync(item.Message, item.Epoch); }
            catch { /* the command, not the session, failed; carry on */ }
            if (RemoteTimingTrace.Enabled && item.Message.Type is "radio.command" or "transmit.request")
            {
                // For a radio.command named frequency with vfo=a and hz=14074000 this builds
                // "frequency(vfo=a,hz=14074000)"; a command with no arguments gives only its name.
                string what = item.Message.Type == "radio.command" && item.Message.Read<RadioCommandMessage>() is { } c
                    ? c.Name + (c.Arguments is { Count: > 0 } a
                        ? "(" + string.Join(",", a.Select(kv => kv.Key + "=" + kv.Value)) + ")" : "")
                    : "transmit.request";
                RemoteTimingTrace.Log("command",
                    $"{what} id={item.Message.Id} waited {started - item.ArrivedMs:F1} ms, ran {RemoteTimingTrace.Now - started:F1} ms");
            }
        }
    }

    /// <summary>
    /// Tears down any existing session first, so a call made while the radio is disconnected still
    /// ends the old session before it throws. On success it registers, stores the code and token,
    /// arms the expiry timer and connects both media legs; on failure it marks remote access off
    /// and rethrows. Changed is raised in both cases.
    /// </summary>
    public async Task GenerateCodeAsync(CancellationToken cancellationToken = default)
    {
        await DisableConnectionAsync("Generating a new code");
        if (!_radio.State.Connected) throw new InvalidOperationException("Connect the FT-710 before enabling remote access.");

        Enabled = true;
        Status = "Contacting relay";
        LastError = null;
        Changed?.Invoke();
        _lifetime = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        try
        {
            // When saved computers are remembered, the saved StationId is passed with the
            // registration; otherwise null is passed.
            var registered = await _control.RegisterStationAsync(
                _lifetime.Token, RememberComputers ? Remembered!.StationId : null);
            ShareCode = registered.ShareCode;
            SessionToken = registered.StationToken;
            CodeExpiresAt = registered.ExpiresAt;
            // The timer captures this registration's token, so it only retires this code.
            ArmCodeExpiry(registered.StationToken, registered.ExpiresAt);
            // Both media legs connect at the same time; if either fails, WhenAll throws and the
            // catch below marks remote access unavailable.
            await Task.WhenAll(
                _audioMedia.ConnectAsync("/relay/station/audio", registered.StationToken, _lifetime.Token),
                _scopeMedia.ConnectAsync("/relay/station/scope", registered.StationToken, _lifetime.Token));
            Status = "Share code ready";
        }
        catch
        {
            Enabled = false;
            Status = "Remote access unavailable";
            throw;
        }
        finally { Changed?.Invoke(); }
    }

    /// <summary>Join a Direct Remote gateway's station room.</summary>
    /// <remarks>
    /// No share code, expiry timer or saved-computer registration exists on this path.
    /// </remarks>
    public async Task StartDirectAsync(string stationId, string stationName, CancellationToken cancellationToken = default)
    {
        // Same sequence as GenerateCodeAsync, but the relay registration is replaced by a direct
        // registration that returns only the session token used for both media legs.
        await DisableConnectionAsync("Starting Direct Remote");
        if (!_radio.State.Connected) throw new InvalidOperationException("Connect the FT-710 before enabling Direct Remote.");
        Enabled = true;
        Status = "Starting Direct Remote";
        LastError = null;
        Changed?.Invoke();
        _lifetime = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        try
        {
            SessionToken = await _control.RegisterDirectStationAsync(stationId, stationName, _lifetime.Token);
            await Task.WhenAll(
                _audioMedia.ConnectAsync("/direct/station/audio", SessionToken, _lifetime.Token),
                _scopeMedia.ConnectAsync("/direct/station/scope", SessionToken, _lifetime.Token));
            Status = "Direct Remote ready";
        }
        catch
        {
            Enabled = false;
            Status = "Direct Remote unavailable";
            throw;
        }
        finally { Changed?.Invoke(); }
    }

    /// <summary>
    /// Ends the session and relay connections and leaves Status at "Remote access off".
    /// </summary>
    public Task DisableAsync() => DisableConnectionAsync("Remote access off");

    /// <summary>
    /// Releases transmit state synchronously for the UI close path and guarantees the radio is not left keyed.
    /// </summary>
    /// <remarks>
    /// Deliberately bypasses _commandGate: the caller is closing the window and
    /// cannot wait behind a CAT exchange that is in flight.
    /// </remarks>
    public void EmergencyStop(string reason)
    {
        // CW text and the remote key are stopped before the lease is released, so neither can key
        // the radio again after the release.
        StopRemoteCwText(reason);
        _remoteKey.Stop(reason);
        // If the release succeeds within the budget, nothing else is needed.
        if (_transmit.TryReleaseAll(reason, 750)) return;
        // No owned lease remains, or its unkey did not finish within the close
        // budget: unkey the radio directly.
        try { _radio.SetPtt(false); }
        catch { /* the radio is going away too */ }
    }

    /// <summary>
    /// The epoch is advanced first, so queued and in-flight work sees that the session has ended
    /// before anything is torn down. Leases are released on the thread pool because ReleaseAll is
    /// synchronous. CW cleanup is awaited before the lifetime token is cancelled, and the media
    /// legs, TX sink and mod source are dealt with before the control client is disposed last.
    /// </summary>
    private async Task DisableConnectionAsync(string status)
    {
        var endedEpoch = EndRemoteSession();
        Enabled = false;
        _paired = false;
        ShareCode = "";
        CodeExpiresAt = null;
        SessionToken = null;
        _codeExpiryTimer?.Dispose();
        _codeExpiryTimer = null;
        // The wait for ReleaseAll happens on a pool thread, so the caller's context is not blocked
        // while the radio unkeys.
        await Task.Run(() => _transmit.ReleaseAll(status));
        // CW cleanup takes _commandGate, so this also waits for any command in progress to finish.
        await StopRemoteCwAsync(endedEpoch);
        // Cancelled only after the release and CW cleanup, so any sends they trigger still run
        // with a live token.
        _lifetime?.Cancel();
        _lifetime?.Dispose();
        _lifetime = null;
        await _audioMedia.DisposeAsync();
        await _scopeMedia.DisposeAsync();
        _remoteTxSink.Stop();
        // Runs after the media legs close; RestoreModSource writes nothing if the radio is already
        // disconnected.
        RestoreModSource();
        await _control.DisposeAsync();
        Status = status;
        Changed?.Invoke();
    }

    /// <summary>
    /// Runs on the control client's MessageReceived event. The message types handled inline below
    /// return early; every other type is queued with the epoch at arrival.
    /// </summary>
    private void OnControlMessage(ControlEnvelope message)
    {
        // CW keying, heartbeats, releases and session events are handled on the
        // receiving thread so they never wait behind a queued radio command;
        // everything else goes through _work in arrival order.
        if (message.Type == "cw.key")
        {
            // Keying from an unpaired sender is ignored; each accepted message is stamped with the
            // key player's own clock at arrival.
            if (_paired)
            {
                var key = message.Read<CwKeyMessage>();
                if (key is not null) _remoteKey.Accept(key, _remoteKey.NowMs);
            }
            return;
        }
        if (message.Type == "heartbeat")
        {
            var heartbeat = message.Read<HeartbeatMessage>();
            // Only a heartbeat that reports transmitting is passed to the lease manager, together
            // with the envelope id.
            if (heartbeat?.Transmitting == true) _transmit.Heartbeat(message.Id);
            return;
        }
        if (message.Type == "transmit.release")
        {
            var release = message.Read<TransmitReleaseMessage>();
            if (release is not null)
            {
                // This can overtake the transmit.request whose grant is still
                // waiting; remember it so the grant does not leave the radio keyed.
                lock (_releasedGate)
                {
                    _releasedBeforeGrant.Enqueue(release.LeaseId);
                    while (_releasedBeforeGrant.Count > 16) _releasedBeforeGrant.Dequeue();
                }
                TxVisualTrace.Log("remote", false, "release received");
                RemoteTimingTrace.Log("release", $"transmit.release lease={release.LeaseId}");
                // Also releases the lease directly, for the case where it was already granted.
                _transmit.Release(release.LeaseId, release.Reason);
            }
            return;
        }
        if (message.Type == "peer.disconnected")
        {
            // Ends the radio session but keeps the relay connection and Enabled unchanged, so
            // another computer can pair without a new registration. Unlike DisableConnectionAsync,
            // ReleaseAll runs synchronously on the receive thread here.
            var endedEpoch = EndRemoteSession();
            _paired = false;
            _transmit.ReleaseAll("Remote disconnected");
            _remoteTxSink.Stop();
            RestoreModSource();
            // Not awaited: the memory stop waits for _commandGate and must not block the receive
            // thread.
            _ = StopRemoteCwAsync(endedEpoch);
            Status = RememberComputers
                ? "Remote disconnected - waiting for a saved computer"
                : "Remote disconnected";
            Changed?.Invoke();
            return;
        }
        if (message.Type == "station.rejoin.request")
        {
            var request = message.Read<RejoinRequestMessage>();
            // Runs in the background because accepting a rejoin awaits CW cleanup, which waits for
            // _commandGate.
            if (request is not null) _ = AnswerRejoinAsync(request);
            return;
        }
        // TryWrite on an unbounded channel fails only after DisposeAsync completes the writer, so
        // messages are dropped only once the service is being disposed.
        _work.Writer.TryWrite((message, Volatile.Read(ref _sessionEpoch), RemoteTimingTrace.Now));
    }

    /// <summary>
    /// Everything after the first await runs while holding _commandGate, which the finally always
    /// returns. Any exception becomes LastError and, when the message has a non-zero id, a failed
    /// command.result.
    /// </summary>
    private async Task ProcessControlMessageAsync(ControlEnvelope message, int epoch)
    {
        await _commandGate.WaitAsync();
        try
        {
            // The session may have ended while this command queued up behind an
            // earlier one; running it then would key a radio nobody is
            // controlling any more.
            if (epoch != Volatile.Read(ref _sessionEpoch)) return;

            switch (message.Type)
            {
                case "session.paired":
                    // A pairing that reaches the worker after remote access was turned off is
                    // ignored.
                    if (!Enabled) break;
                    // The rejoin flag is consumed whether or not a grant follows.
                    var wasRejoin = _rejoinAccepted;
                    _rejoinAccepted = false;
                    // Only a first-time pairing with remembering on receives a grant. Remember
                    // returns the computer id and grant, which are sent together with the station
                    // id and this machine's name.
                    if (!wasRejoin && RememberComputers && message.Read<SessionPairedResponse>() is { } paired)
                    {
                        var (computerId, grant) = Remembered!.Remember(paired.PeerName);
                        await SendAsync(ControlEnvelope.Create("station.pairing.grant",
                            new PairingGrantMessage(Remembered.StationId, Environment.MachineName,
                                computerId, grant), 0));
                    }
                    // Sending the grant can take a while; the epoch check stops a
                    // session that ended meanwhile from being armed again.
                    if (!Enabled || epoch != Volatile.Read(ref _sessionEpoch)) break;
                    _paired = true;
                    ShareCode = "";
                    CodeExpiresAt = null;
                    _codeExpiryTimer?.Dispose();
                    _codeExpiryTimer = null;
                    // Falls back to a generic status when the pairing payload cannot be read.
                    Status = message.Read<SessionPairedResponse>() is { } info ? "Connected to " + info.PeerName : "Remote connected";
                    Changed?.Invoke();
                    // The first full state is sent directly, without the state queue, so the new
                    // remote starts from current values; the TX output is then opened in the
                    // background.
                    await SendStateAsync(_radio.State);
                    WarmRemoteTxSink();
                    break;
                case "radio.command":
                    if (message.Read<RadioCommandMessage>() is { } command)
                        await ExecuteCommandAsync(message.Id, command);
                    break;
                case "transmit.request":
                    // Checked again before the lease is granted; the radio can
                    // have powered off or started something else while the
                    // request waited its turn behind _commandGate.
                    if (message.Read<TransmitRequestMessage>() is { } request)
                    {
                        // A refusal is sent as a transmit.status that is neither granted nor
                        // transmitting, tagged with the lease id.
                        if (RemoteTransmitRefusal() is { } refusal)
                        {
                            await SendAsync(ControlEnvelope.Create("transmit.status",
                                new TransmitStatusMessage(request.LeaseId, false, false, refusal), request.LeaseId));
                            break;
                        }
                        // Only a real transmit needs the remote microphone; wait
                        // for it before the mod source is touched.
                        var timing = Stopwatch.StartNew();
                        // Recorded for the trace only, to show whether the audio was already
                        // flowing when the request arrived.
                        bool audioReadyOnArrival = IsRemoteTxAudioReady();
                        // Waits up to 1500 ms while holding _commandGate, so commands queued
                        // behind this request wait as well. Tune requests skip the wait.
                        if (!request.Tune) await WaitForRemoteTxAudioAsync();
                        long audioWaitMs = timing.ElapsedMilliseconds;
                        // A release received during the audio wait cancels the request quietly: no
                        // grant is made and no status is sent.
                        lock (_releasedGate)
                            if (_releasedBeforeGrant.Contains(request.LeaseId))
                            {
                                TxVisualTrace.Log("remote", false, $"released before grant; audio wait {audioWaitMs} ms");
                                break;
                            }
                        // The session can have ended during the wait; the request is dropped
                        // without a reply.
                        if (!_paired || epoch != Volatile.Read(ref _sessionEpoch)) break;
                        // Radio conditions are checked again after the wait, because CW, tuning or
                        // power can have changed meanwhile.
                        if (RemoteTransmitRefusal() is { } raceRefusal)
                        {
                            await SendAsync(ControlEnvelope.Create("transmit.status",
                                new TransmitStatusMessage(request.LeaseId, false, false, raceRefusal), request.LeaseId));
                            break;
                        }
                        string? error = null, acquireError = null;
                        bool granted, sourceReady;
                        long sourceMs;
                        // Key-down takes priority over other radio traffic while
                        // the source is switched and the lease acquired.
                        using (request.Tune ? null : _radio.PrioritiseKeyDown())
                        {
                            // Tune short-circuits PrepareModSource, so the mod source stays as it
                            // is; the lease is tried only when the source is ready.
                            sourceReady = request.Tune || PrepareModSource(out error);
                            // Time spent preparing the source alone: with 1620 ms elapsed and 1500
                            // ms of audio wait, sourceMs is 120.
                            sourceMs = timing.ElapsedMilliseconds - audioWaitMs;
                            // A tune request carries no mic audio and changes no source.
                            granted = sourceReady && _transmit.TryAcquire(request.LeaseId, request.Tune, out acquireError);
                        }
                        // The source could not be prepared; nothing was acquired, so only the
                        // refusal is sent.
                        if (!sourceReady)
                        {
                            TxVisualTrace.Log("remote", false, $"refused: {error}; audio wait {audioWaitMs} ms (ready on arrival {audioReadyOnArrival})");
                            await SendAsync(ControlEnvelope.Create("transmit.status",
                                new TransmitStatusMessage(request.LeaseId, false, false, error), request.LeaseId));
                        }
                        else
                        {
                            TxVisualTrace.Log("remote", granted,
                                $"{(granted ? "granted" : "refused: " + acquireError)}; audio wait {audioWaitMs} ms (ready on arrival {audioReadyOnArrival}), mod source {sourceMs} ms, key {timing.ElapsedMilliseconds - audioWaitMs - sourceMs} ms");
                            bool releasedWhileWaiting;
                            lock (_releasedGate) releasedWhileWaiting = _releasedBeforeGrant.Contains(request.LeaseId);
                            // A release that arrived while the grant was being made,
                            // or a session that ended meanwhile, must not leave the
                            // radio keyed.
                            if (granted && (releasedWhileWaiting || !_paired)) _transmit.Release(request.LeaseId, "Released before transmit started");
                            // PrepareModSource may already have switched the source, and no lease
                            // exists whose end would restore it, so it is restored here. A granted
                            // lease is reported through the lease manager's StatusChanged, which
                            // OnTransmitStatus forwards.
                            if (!granted)
                            {
                                RestoreModSource();
                                await SendAsync(ControlEnvelope.Create("transmit.status",
                                    new TransmitStatusMessage(request.LeaseId, false, false, acquireError), request.LeaseId));
                            }
                        }
                    }
                    break;
            }
        }
        catch (Exception exception)
        {
            LastError = exception.Message;
            Changed?.Invoke();
            // Id 0 means the sender expects no reply. SendAsync handles its own failures, so this
            // send cannot escape the catch.
            if (message.Id != 0) await SendAsync(ControlEnvelope.Create("command.result", new CommandResultMessage(false, exception.Message), message.Id));
        }
        finally { _commandGate.Release(); }
    }

    /// <summary>
    /// The epoch is read first so the background menu reads, CW text and memory playback can be
    /// tied to this session. Checks run in order: paired, audioQuality (which needs no radio),
    /// radio connected, power gate, long CAT reads, then the command switch and a final connection
    /// check before success is reported.
    /// </summary>
    private async Task ExecuteCommandAsync(long id, RadioCommandMessage command)
    {
        var epoch = Volatile.Read(ref _sessionEpoch);
        if (!_paired) throw new InvalidOperationException("Station radio is unavailable.");
        if (command.Name == "audioQuality")
        {
            // Changes only the encoding quality of receive audio for this session;
            // EndRemoteSession resets it.
            _rxEncoder.Quality = RemoteAudioQualityInfo.Parse(command.Get("value", (string?)null));
            if (id != 0) await SendAsync(ControlEnvelope.Create("command.result", new CommandResultMessage(true), id));
            return;
        }
        if (!_radio.State.Connected) throw new InvalidOperationException("Station radio is unavailable.");
        // While the radio is switched off, only switching it on and stopping
        // CW are allowed.
        if (_radio.State.Powered == false &&
            command.Name is not ("cwMemoryStop" or "cwTextStop") &&
            !(command.Name == "radioPower" && command.Get("on", true)))
            throw new InvalidOperationException("The station radio is powered off. Switch it on before changing radio controls.");
        if (command.Name is "radioMemories" or "menuRead" or "menuWrite")
        {
            // These talk to the radio's CAT directly and can take seconds, so
            // they must not hold _commandGate.
            _ = AnswerWithDataAsync(id, epoch, command);
            return;
        }
        switch (command.Name)
        {
            case "frequency":
                // Arguments missing from the command fall back to the defaults given to Get, so a
                // frequency without hz passes 0.
                _radio.SetFrequency(command.Get("vfo", 'a'), command.Get("hz", 0L));
                break;
            case "cwMemoryPlay":
                // Memory playback may only start when no other transmit
                // operation is active.
                if (_transmit.HasLease || _radio.CwMemoryPlaybackActive
                    || _radio.State.Tuner == 3 || Volatile.Read(ref _remoteCwText) is not null || _remoteKey.Active)
                    throw new InvalidOperationException("CW memory playback was refused because another transmit operation is active.");
                if (!_radio.PlayCwMemory(command.Get("type", 0), command.Get("slot", 1), out var memoryGeneration))
                    throw new InvalidOperationException(
                        "CW memory playback was refused (not in CW, already transmitting, or no such memory).");
                // The generation scopes this remote command's later stop to
                // this exact playback.
                Interlocked.Exchange(ref _remoteCwGeneration, memoryGeneration);
                // Records the session that started this playback, so a disconnect cleanup stops it
                // only when that session has ended.
                Volatile.Write(ref _remoteCwEpoch, epoch);
                break;
            case "cwMemoryStop":
                _radio.StopCwMemoryPlayback();
                // No remote playback remains for a later cleanup to stop.
                Volatile.Write(ref _remoteCwEpoch, -1);
                break;
            case "cwText":
                await StartRemoteCwTextAsync(command, epoch);
                break;
            case "cwTextStop":
                // Stops the sender if one is running; its background task clears _remoteCwText
                // when it finishes.
                StopRemoteCwText("STOPPED BY REMOTE");
                break;
            case "cwSpeed":
                _radio.SetCwSpeed(command.Get("value", 20));
                break;
            case "cwPitch":
                _radio.SetCwPitch(command.Get("value", 600));
                break;
            case "cwDelay":
                _radio.SetCwDelay(command.Get("value", 0));
                break;
            case "cwBreakIn":
                _radio.SetCwBreakInEnabled(command.Get("value", true));
                break;
            case "cwFullBreakIn":
                _radio.SetCwFullBreakIn(command.Get("value", false));
                break;
            case "cwKeyer":
                _radio.SetCwKeyerEnabled(command.Get("value", true));
                break;
            case "cwKeyerType":
                _radio.SetCwKeyerType(command.Get("value", 0));
                break;
            case "cwZero":
                // Outside CW modes nothing is sent to the radio, yet the command still reports
                // success.
                if (_radio.State.Mode is "CW" or "CW-L" or "CW-R") _radio.CwZeroIn();
                break;
            case "cwMemoryText":
                // Diagnostics only: logs what the memory slot holds.
                RemoteTimingTrace.Log("cw", $"memory {command.Get("slot", 1)} = '{_radio.ReadCwMemoryText(command.Get("slot", 1))}'");
                break;
            case "radioPower":
                var wantPower = command.Get("on", true);
                // Power off is refused while any transmit is active; power on is never blocked
                // here.
                if (!wantPower && (_radio.State.Ptt || _transmit.HasLease ||
                    _radio.CwMemoryPlaybackActive || Volatile.Read(ref _remoteCwText) is not null || _radio.State.Tuner == 3))
                    throw new InvalidOperationException("The radio is transmitting. Stop transmit before switching it off.");
                _radio.SetRadioPower(wantPower);
                break;
            case "scopeTune":
                _radio.QueueScopeTune(command.Get("vfo", 'a'), command.Get("hz", 0L));
                break;
            case "scopeDragTune":
                _radio.QueueScopeDragTune(command.Get("vfo", 'a'), command.Get("hz", 0L), command.Get("final", true));
                break;
            case "scopeTunePan":
                _radio.QueueScopeTuneAndPan(command.Get("vfo", 'a'), command.Get("hz", 0L), command.Get("left", 0L));
                break;
            case "mode":
                _radio.SetMode(command.Get("mode", "USB"));
                break;
            case "activeVfo":
                _radio.SetActiveVfo(command.Get("vfo", 'a'));
                break;
            case "swapVfo":
                _radio.SwapVfo();
                break;
            case "copyVfoAToB":
                _radio.CopyVfoAToB();
                break;
            case "split":
                _radio.SetSplit(command.Get("on", false));
                break;
            case "setControl":
                // Station-only controls (AF and mic gain) are not changed remotely.
                if (!IsStationOnlyControl(command.Get("name", "")))
                {
                    // The presence of readBack chooses the path: without it the change is queued,
                    // and with it SetControl is called with the readBack value.
                    if (command.Arguments?.ContainsKey("readBack") != true)
                        _radio.QueueControl(command.Get("name", ""), command.Get("value", 0d));
                    else _radio.SetControl(command.Get("name", ""), command.Get("value", 0d),
                        command.Get("readBack", true));
                }
                break;
            case "receivePassband":
                _radio.QueueReceivePassband(command.Get("width", (int?)null),
                    command.Get("shift", (int?)null));
                break;
            case "filterWidth":
                _radio.SetFilterWidth(command.Get("value", 0));
                break;
            case "txBpf":
                _radio.SetTxBpf(command.Get("value", 0));
                break;
            case "modSource":
                _radio.SetModSource(command.Get("value", 0), command.Get("mode", (string?)null));
                break;
            case "usbModGain":
                _radio.SetUsbModGain(command.Get("value", 0), command.Get("mode", (string?)null));
                break;
            case "tuner":
                _radio.SetTuner(command.Get("enabled", false));
                break;
            case "atas":
                // ATAS tuning transmits, so starting it gets the same gate as
                // any other transmit.
                switch (command.Get("action", ""))
                {
                    case "start":
                        if (_radio.State.Ptt || _transmit.HasLease || _radio.CwMemoryPlaybackActive ||
                            _radio.State.Tuner == 3 || Volatile.Read(ref _remoteCwText) is not null ||
                            _remoteKey.Active)
                            throw new InvalidOperationException(
                                "ATAS tune was refused because another transmit operation is active.");
                        _radio.AtasStart();
                        break;
                    case "stop":
                        _radio.AtasStop();
                        break;
                    case "up":
                        _radio.AtasUp();
                        break;
                    case "down":
                        _radio.AtasDown();
                        break;
                }
                break;
            case "tunerType":
                _radio.SetTunerType(command.Get("value", 0));
                break;
            case "rit":
                _radio.SetRit(command.Get("on", false));
                break;
            case "xit":
                _radio.SetXit(command.Get("on", false));
                break;
            case "clarOffset":
                _radio.SetClarOffset(command.Get("hz", 0));
                break;
            case "clarClear":
                _radio.ClarClear();
                break;
            case "amcRelease":
                _radio.SetAmcRelease(command.Get("value", 0));
                break;
            case "voxSelect":
                _radio.SetVoxSelect(command.Get("value", 0));
                break;
            case "rfSqlVr":
                _radio.SetRfSqlVr(command.Get("value", 0));
                break;
            case "agc":
                _radio.SetAgc(command.Get("value", 0));
                break;
            case "eqFreq":
                _radio.SetEqFreq(command.Get("band", 0), command.Get("value", 0));
                break;
            case "eqLevel":
                _radio.SetEqLevel(command.Get("band", 0), command.Get("value", 0));
                break;
            case "eqWidth":
                _radio.SetEqBwth(command.Get("band", 0), command.Get("value", 0));
                break;
            case "vox":
                _radio.SetVox(command.Get("on", false));
                break;
            case "voxGain":
                _radio.SetVoxGain(command.Get("value", 0));
                break;
            case "voxDelay":
                _radio.SetVoxDelay(command.Get("value", 0));
                break;
            case "antiVox":
                _radio.SetAntiVox(command.Get("value", 1));
                break;
            case "scopeLevel":
                _radio.QueueScopeLevel(command.Get("value", 0));
                break;
            case "scopePan":
                _radio.QueueScopePan(command.Get("left", 0L));
                break;
            case "scopeSpeed":
                _radio.SetScopeSpeed(command.Get("value", 0));
                break;
            case "scopePeak":
                _radio.SetScopePeak(command.Get("value", 0));
                break;
            case "scopeColor":
                _radio.SetScopeColor(command.Get("value", 0));
                break;
            case "scopeMode":
                _radio.SetScopeMode(command.Get("value", 0));
                break;
            case "scopeSpan":
                _radio.SetScopeSpan(command.Get("value", 0));
                break;
            case "scopeCenter":
                _radio.SetScopeFixedWindowCentered(command.Get("hz", 0L));
                break;
            default:
                // The exception is caught by ProcessControlMessageAsync and returned as a failed
                // command.result.
                throw new InvalidOperationException("Unsupported remote command: " + command.Name);
        }
        // A command that left the radio disconnected is reported as failed.
        if (!_radio.State.Connected) throw new InvalidOperationException(
            _radio.State.LastError ?? "Station radio disconnected while executing the command.");
        // A successful command replies only when it carried a non-zero id.
        if (id != 0) await SendAsync(ControlEnvelope.Create("command.result", new CommandResultMessage(true), id));
    }

    /// <summary>
    /// Answers memory reads, menu reads and menu writes with their data.
    /// </summary>
    private async Task AnswerWithDataAsync(long id, int epoch, RadioCommandMessage command)
    {
        CommandResultMessage result;
        try
        {
            object payload = command.Name switch
            {
                "radioMemories" => await _radio.ReadRadioMemoriesAsync(CancellationToken.None),
                "menuRead" => await _radio.ReadMenuAsync(
                    command.Get("addresses", Array.Empty<string>())
                        .Where(a => RadioMenuCatalog.Find(a) is not null).Take(64).ToArray(),
                    CancellationToken.None),
                _ => await _radio.WriteMenuAsync(
                    command.Get("address", ""), command.Get("value", ""), CancellationToken.None),
            };
            result = new CommandResultMessage(true, Data: JsonSerializer.Serialize(payload, ProtocolJson.Options));
        }
        catch (Exception exception) { result = new CommandResultMessage(false, exception.Message); }
        // The session may have ended while the radio was being interrogated.
        if (id == 0 || !_paired || epoch != Volatile.Read(ref _sessionEpoch)) return;
        await SendAsync(ControlEnvelope.Create("command.result", result, id));
    }

    /// <summary>Why the radio cannot key, or null when it can.</summary>
    private string? RemoteTransmitRefusal()
    {
        // Checks run in a fixed order and the first match is returned, so an unpaired or
        // disconnected station is reported before any CW or tuning state.
        if (!_paired || !_radio.State.Connected)
            return "Station radio is unavailable.";
        if (_radio.State.Powered == false)
            return "The station radio is powered off. Switch it on before transmitting.";
        if (_radio.CwMemoryPlaybackActive)
            return "CW memory playback is active. Stop it before transmitting.";
        if (Volatile.Read(ref _remoteCwText) is not null)
            return "Remote CW is being sent. Stop it before transmitting.";
        if (_remoteKey.Active)
            return "The remote key is sending CW. Stop keying before transmitting.";
        if (_radio.State.Tuner == 3)
            return "The radio is tuning. Stop it before starting another transmit operation.";
        return null;
    }

    /// <summary>
    /// Drops the current session without touching the radio or the saved source kind.
    /// </summary>
    /// <returns>The epoch that just ended.</returns>
    private int EndRemoteSession()
    {
        // Advancing the epoch invalidates queued messages and background work. With epoch 3 the
        // counter becomes 4 and 3 is returned, which StopRemoteCwAsync then uses to stop CW
        // started in session 3 or earlier.
        _paired = false;
        _rxEncoder.Quality = RemoteAudioQuality.Maximum;
        return Interlocked.Increment(ref _sessionEpoch) - 1;
    }

    /// <summary>
    /// Runs under _commandGate, but only setup happens here; the sending itself runs in a
    /// background task so the gate is released while CW is being sent.
    /// </summary>
    private async Task StartRemoteCwTextAsync(RadioCommandMessage command, int epoch)
    {
        if (_transmit.HasLease || _radio.CwMemoryPlaybackActive || _radio.State.Tuner == 3 ||
            Volatile.Read(ref _remoteCwText) is not null || _remoteKey.Active)
            throw new InvalidOperationException("Remote CW was refused because another transmit operation is active.");
        // Text is trimmed before the length check, so all-whitespace text is refused as empty.
        var text = command.Get("text", "").Trim();
        // Speed is clamped to 4-60 wpm: 80 becomes 60 and 2 becomes 4.
        var wpm = Math.Clamp(command.Get("wpm", 20), 4, 60);
        if (text.Length == 0 || text.Length > MaxRemoteCwTextChars)
            throw new InvalidOperationException(
                $"Remote CW text must be 1-{MaxRemoteCwTextChars} characters.");
        // No sidetone: it would go into the remote audio path.
        var remoteCw = new CwKeyboardViewModel(_radio, () => null, null, null,
            CwKeyingPreferences()) { SidetoneEnabled = false, Wpm = wpm, Text = text };
        remoteCw.ObserveRadioState();
        // Disposed before throwing, since the sender is not stored anywhere.
        if (!remoteCw.CanSend)
        {
            var reason = remoteCw.Status;
            remoteCw.Dispose();
            throw new InvalidOperationException("The station cannot send PC CW: " + reason);
        }
        // The epoch is written before the sender is published, so StopRemoteCwAsync never sees a
        // running sender without its session.
        Volatile.Write(ref _remoteCwTextEpoch, epoch);
        Volatile.Write(ref _remoteCwText, remoteCw);
        // Sent before sending starts, so the remote sees CW text as active right away.
        await SendStateAsync(_radio.State);
        _ = Task.Run(async () =>
        {
            try { await remoteCw.SendTextAsync(text); }
            catch (Exception error) { LastError = error.Message; Changed?.Invoke(); }
            finally
            {
                // Clears the field only if it still holds this sender, so a newer sender started
                // meanwhile is left alone.
                if (Interlocked.CompareExchange(ref _remoteCwText, null, remoteCw) == remoteCw)
                    Volatile.Write(ref _remoteCwTextEpoch, -1);
                remoteCw.Dispose();
                // A fresh state tells the remote that CW text has ended.
                if (_paired) QueueState(_radio.State);
            }
        });
    }

    /// <summary>
    /// Stops the running sender, if any, without clearing _remoteCwText; the sender's own task
    /// clears it when its send ends.
    /// </summary>
    private void StopRemoteCwText(string status)
    {
        Volatile.Write(ref _remoteCwTextEpoch, -1);
        Volatile.Read(ref _remoteCwText)?.Stop(status);
    }

    /// <summary>
    /// Remote keying needs a paired, connected, powered radio in a CW mode, with no lease, memory
    /// playback, CW text or tuning active, and a radio that supports computer CW keying.
    /// </summary>
    private bool RemoteKeyAllowed() =>
        _paired && _radio.State.Connected &&
        _radio.State.Powered != false && _radio.State.Mode is "CW" or "CW-L" or "CW-R" &&
        !_transmit.HasLease && !_radio.CwMemoryPlaybackActive &&
        Volatile.Read(ref _remoteCwText) is null && _radio.State.Tuner != 3 &&
        _radio.SupportsComputerCwKeying;

    /// <summary>
    /// Returns null when the preferences do not ask for RTS PTT or none are loaded, false when it
    /// is wanted but the radio cannot provide it, and true once PTT has been raised.
    /// </summary>
    private bool? StartRemoteKeyPtt()
    {
        if (CwKeyingPreferences()?.UseRtsForCwPtt != true) return null;
        if (!_radio.SupportsComputerCwPtt || _radio.ReadPcKeying() != 2) return false;
        _radio.SetComputerCwPtt(true);
        return true;
    }

    /// <summary>
    /// Stops remote keying right away. CW text is stopped only if it belongs to an ended session:
    /// with endedEpoch 3, text started in session 3 is stopped, while text from session 4 after a
    /// rejoin keeps going. The memory playback stop is chained after earlier cleanups and waits for
    /// _commandGate.
    /// </summary>
    private Task StopRemoteCwAsync(int endedEpoch)
    {
        _remoteKey.Stop("remote disconnected");
        var pendingEpoch = Volatile.Read(ref _remoteCwTextEpoch);
        if (pendingEpoch >= 0 && pendingEpoch <= endedEpoch)
            StopRemoteCwText("REMOTE DISCONNECTED");
        Task cleanup;
        lock (_cwCleanupGate)
        {
            // Each cleanup awaits the one before it, so cleanups run in the order they were
            // requested.
            var previous = _cwCleanupTask;
            _cwCleanupTask = cleanup = Task.Run(async () =>
            {
                await previous;
                await _commandGate.WaitAsync();
                try
                {
                    var memoryEpoch = Volatile.Read(ref _remoteCwEpoch);
                    // With memoryEpoch 5 and endedEpoch 4 the playback belongs to a newer session
                    // and is left running; -1 means nothing to stop.
                    if (memoryEpoch < 0 || memoryEpoch > endedEpoch) return;
                    Volatile.Write(ref _remoteCwEpoch, -1);
                    _radio.StopCwMemoryPlayback(Interlocked.Read(ref _remoteCwGeneration));
                }
                catch (Exception error)
                {
                    LastError = error.Message;
                    Changed?.Invoke();
                }
                finally { _commandGate.Release(); }
            });
        }
        return cleanup;
    }

    internal static bool IsStationOnlyControl(string name) => name is "af_gain" or "mic_gain";

    /// <summary>
    /// Non-zero sequences are forced to move forward: with latest 10, a state with sequence 12 is
    /// stored and passed on, and one with 9 arriving afterwards is dropped. An equal sequence
    /// passes; sequence 0 bypasses ordering.
    /// </summary>
    private void OnRadioState(RadioState state)
    {
        if (state.Sequence != 0)
        {
            var latest = Interlocked.Read(ref _lastStateSequence);
            while (state.Sequence > latest)
            {
                var stored = Interlocked.CompareExchange(ref _lastStateSequence, state.Sequence, latest);
                if (stored == latest) break;
                latest = stored;
            }
            if (state.Sequence < latest) return;
        }
        _transmit.ObserveState(state);
        // Once playback is no longer active, the memory epoch is cleared so a later cleanup has
        // nothing to stop.
        if (!_radio.CwMemoryPlaybackActive)
            Volatile.Write(ref _remoteCwEpoch, -1);
        if (_paired) QueueState(state);
        // Losing the radio ends remote access; the teardown runs in the background.
        if (!state.Connected && Enabled) _ = DisableConnectionAsync("Radio disconnected");
    }

    /// <summary>
    /// Only the newest snapshot waits; a lower sequence than one already queued is dropped. A clone
    /// is queued, and a new drain loop starts only if none is running.
    /// </summary>
    private void QueueState(RadioState state)
    {
        lock (_stateGate)
        {
            if (state.Sequence != 0)
            {
                if (state.Sequence < _queuedStateSequence) return;
                _queuedStateSequence = state.Sequence;
            }
            _pendingState = state.Clone();
            if (_stateSending) return;
            _stateSending = true;
        }
        _ = DrainStateAsync();
    }

    /// <summary>
    /// Sends one snapshot at a time until none is pending. _stateSending is cleared in the same
    /// locked step that finds the queue empty, so a concurrent QueueState either leaves a state for
    /// this loop or starts a new loop.
    /// </summary>
    private async Task DrainStateAsync()
    {
        while (true)
        {
            RadioState? state;
            lock (_stateGate)
            {
                state = _pendingState;
                _pendingState = null;
                if (state is null)
                {
                    _stateSending = false;
                    break;
                }
            }
            await SendStateAsync(state);
            if (RemoteTimingTrace.Enabled)
            {
                var trace = $"ptt={state.Ptt} a={state.VfoA} b={state.VfoB} mode={state.Mode} " +
                    $"powered={state.Powered} connected={state.Connected}";
                if (trace != _lastTracedState)
                {
                    _lastTracedState = trace;
                    // Logged once sent, not merely queued.
                    RemoteTimingTrace.Log("state>", $"seq {state.Sequence} {trace}");
                }
            }
        }
    }

    /// <summary>
    /// Last state summary logged by DrainStateAsync, used to skip logging the same summary twice in
    /// a row.
    /// </summary>
    private string _lastTracedState = "";

    private void OnRxAudio(CapturedAudioChunk chunk)
    {
        // Receive is muted while this station is transmitting.
        if (_paired && !_radio.State.Ptt) _rxEncoder.TryWrite(chunk);
    }

    private void OnRxOpus(byte[] opus)
    {
        // The encoder can finish a packet after the session has ended; such packets are dropped.
        if (!_paired) return; // encode that ran past the disconnect
        // The sequence is pre-incremented and the packet is stamped with UTC ticks; the TrySend
        // result is ignored, so a packet the leg cannot take is lost.
        _ = _audioMedia.TrySend(BinaryPacketCodec.Encode(new(
            BinaryChannel.Rx, BinaryPacketKind.Opus, ++_rxSequence,
            DateTime.UtcNow.Ticks, opus)));
    }

    /// <summary>
    /// Packets that fail to decode or are not Opus are ignored.
    /// </summary>
    private void OnAudioPacket(ReadOnlyMemory<byte> bytes)
    {
        // The payload may be backed by the transport's shared buffer, so it is
        // fully consumed before returning.
        if (BinaryPacketCodec.TryDecode(bytes, out var packet) && packet.Kind == BinaryPacketKind.Opus)
        {
            var sourceTicks = DateTime.UtcNow.Ticks;
            // Ticks are converted to whole milliseconds: a difference of 250,000 ticks is a 25 ms
            // sample.
            _txPacketAgeTrace.Sample((sourceTicks - packet.TimestampTicks) / TimeSpan.TicksPerMillisecond);
            _remoteTxSink.Push(packet.Sequence, packet.Payload.Span);
        }
    }

    /// <summary>
    /// Sends at most one frame every 66 ms, about 15 per second. Each bin is scaled from a 0-1
    /// float to a byte: 0.5 gives 127.5, which Math.Round rounds to even as 128; 1.2 is clamped to
    /// 255 and -0.1 to 0.
    /// </summary>
    private void OnScopeFrame(ScopeFrameData frame)
    {
        if (!_paired || !_scopeMedia.IsConnected) return;
        var now = DateTime.UtcNow.Ticks;
        if (now - Interlocked.Read(ref _lastScopeTicks) < TimeSpan.FromMilliseconds(66).Ticks) return;
        Interlocked.Exchange(ref _lastScopeTicks, now);
        var bins = new byte[frame.Bins.Length];
        for (var i = 0; i < bins.Length; i++)
            bins[i] = (byte)Math.Clamp((int)Math.Round(frame.Bins[i] * 255f), 0, 255);
        var encoded = ScopeFrameCodec.Encode(new(frame.CenterHz, frame.SpanHz,
            frame.WindowLeftHz, frame.FirstBin, frame.LastBin, bins));
        _ = _scopeMedia.TrySend(BinaryPacketCodec.Encode(new(
            BinaryChannel.Scope, BinaryPacketKind.ScopeFrame, ++_scopeSequence, now, encoded)));
    }

    /// <summary>
    /// Runs on the thread pool after pairing, so opening the device does not hold _commandGate.
    /// </summary>
    private void WarmRemoteTxSink()
    {
        // Open the remote TX output in advance so key-down does not wait for
        // it to start.
        _ = Task.Run(() =>
        {
            if (_remoteTxSink.IsRunning) return;
            var timing = Stopwatch.StartNew();
            var opened = _remoteTxSink.StartIfStopped();
            TxVisualTrace.Log("remote", false,
                $"TX audio output opened in advance: {opened}, {timing.ElapsedMilliseconds} ms");
        });
    }

    /// <summary>
    /// Polls every 10 ms for up to 1500 ms and returns either way; the caller checks readiness
    /// again through PrepareModSource.
    /// </summary>
    private async Task WaitForRemoteTxAudioAsync()
    {
        var waited = Stopwatch.StartNew();
        while (waited.ElapsedMilliseconds < 1500 && !IsRemoteTxAudioReady())
            await Task.Delay(10);
    }

    /// <summary>
    /// Needs the audio leg connected, the sink running and a microphone packet within the last 600
    /// ms; a last packet 700 ms old counts as not ready.
    /// </summary>
    private bool IsRemoteTxAudioReady() =>
        _audioMedia.IsConnected &&
        _remoteTxSink.IsRunning &&
        DateTime.UtcNow - _remoteTxSink.LastPacketUtc < TimeSpan.FromMilliseconds(600);

    /// <summary>
    /// A saved source means the radio was already switched for an earlier lease, so nothing is read
    /// or written. If the current source is already 1, it is saved as 1 and not written. If the
    /// read returns nothing or the switch fails, the saved fields are cleared so RestoreModSource
    /// writes nothing.
    /// </summary>
    private bool PrepareModSource(out string? error)
    {
        error = null;
        if (!IsRemoteTxAudioReady())
        {
            error = "Remote microphone audio is not ready";
            return false;
        }
        if (_savedModSource is not null) return true; // already on remote USB source
        try
        {
            // Save the current source for this exact mode so it can be
            // restored, then switch to USB.
            _savedModMode = _radio.State.Mode;
            _savedModSource = _radio.ReadModSource(_savedModMode);
            if (_savedModSource is null ||
                (_savedModSource != 1 && !_radio.SetModSource(1, _savedModMode)))
                throw new InvalidOperationException("USB modulation is unavailable in this mode");
            return true;
        }
        catch (Exception exception)
        {
            error = exception.Message;
            _savedModSource = null;
            _savedModMode = null;
            return false;
        }
    }

    /// <summary>
    /// The saved fields are cleared before writing, so a second call does nothing. If the radio is
    /// disconnected, the saved value is dropped without being written.
    /// </summary>
    private void RestoreModSource()
    {
        var saved = _savedModSource;
        var restoreMode = _savedModMode;
        _savedModSource = null;
        _savedModMode = null;
        if (saved is int value && _radio.State.Connected)
        {
            try { _radio.SetModSource(value, restoreMode); }
            catch { /* the radio may already be gone */ }
        }
    }

    /// <summary>
    /// Every status from the lease manager is forwarded to the remote with its lease id; a status
    /// that is not transmitting also restores the mod source.
    /// </summary>
    private void OnTransmitStatus(TransmitStatusMessage status)
    {
        // Reset the measurements at the edges so they cover exactly one transmission.
        if (status.Transmitting) { _txPacketAgeTrace.Reset(); _remoteTxSink.QueueTrace.Reset(); }
        else { _txPacketAgeTrace.Flush("over"); _remoteTxSink.QueueTrace.Flush("over"); }
        if (!status.Transmitting)
        {
            TxVisualTrace.Log("remote", false, "lease ended: " + status.Reason);
            RestoreModSource();
        }
        _ = SendAsync(ControlEnvelope.Create("transmit.status", status, status.LeaseId));
    }

    /// <summary>
    /// Ends transmit and CW from the current session, which is treated as ended by passing the
    /// current epoch, but leaves the session paired and the epoch unchanged.
    /// </summary>
    private void OnMediaDisconnected(string reason)
    {
        _transmit.ReleaseAll(reason);
        _ = StopRemoteCwAsync(Volatile.Read(ref _sessionEpoch));
        // Report the dropped media leg on the station's own status line.
        if (Enabled)
        {
            LastError = reason;
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// live requires a connected, non-mock radio whose RadioId is "0800"; the third flag also
    /// accepts the mock. The last flag tells the remote whether CW text is being sent.
    /// </summary>
    private Task SendStateAsync(RadioState state)
    {
        // Only a real FT-710, not the mock transport, counts as live.
        bool live = state.Connected && !state.Mock && state.RadioId == "0800";
        return SendAsync(ControlEnvelope.Create("radio.state",
            RadioStateMapper.ToMessage(state, live, live,
                state.Connected && (state.RadioId == "0800" || state.Mock),
                state.Connected && _radio.SupportsComputerCwKeying,
                Volatile.Read(ref _remoteCwText) is not null)));
    }

    /// <summary>
    /// Sending is skipped while the control leg is down, and a failed send is treated as a relay
    /// disconnect.
    /// </summary>
    private async Task SendAsync(ControlEnvelope envelope)
    {
        if (!_control.IsConnected) return;
        try { await _control.SendAsync(envelope, _lifetime?.Token ?? CancellationToken.None); }
        catch (Exception exception) { OnDisconnected(exception.Message); }
    }

    /// <summary>
    /// Performs the same session teardown as peer.disconnected but does not close the relay clients
    /// or clear Enabled. When saved computers are remembered, a background re-registration is
    /// started.
    /// </summary>
    private void OnDisconnected(string reason)
    {
        var endedEpoch = EndRemoteSession();
        _paired = false;
        _transmit.ReleaseAll(reason);
        _remoteTxSink.Stop();
        RestoreModSource();
        _ = StopRemoteCwAsync(endedEpoch);
        if (Enabled)
        {
            Status = "Relay disconnected";
            LastError = reason;
            Changed?.Invoke();
        }
        if (Enabled && RememberComputers) _ = ReRegisterAsync();
    }

    /// <summary>Get a fresh share code after the relay connection drops.</summary>
    private async Task ReRegisterAsync()
    {
        if (Interlocked.Exchange(ref _reRegistering, 1) != 0) return;
        try
        {
            int delay = 5;
            while (Enabled && RememberComputers && !_control.IsConnected)
            {
                await Task.Delay(TimeSpan.FromSeconds(delay));
                if (!Enabled || !_radio.State.Connected || _control.IsConnected) break;
                try { await GenerateCodeAsync(); }
                catch { Enabled = true; }  // relay unreachable; retry shortly
                delay = Math.Min(delay * 2, 60);
            }
        }
        finally { Interlocked.Exchange(ref _reRegistering, 0); }
    }

    /// <summary>
    /// Checks the proof a saved computer presents in place of a share code.
    /// </summary>
    private async Task AnswerRejoinAsync(RejoinRequestMessage request)
    {
        // Checked in order: remembering on, radio connected, then the proof. The first failure
        // becomes the refusal text sent back.
        var refusal = !Enabled || !RememberComputers
            ? "The station is not accepting saved computers."
            : !_radio.State.Connected
                ? "The station's radio is not connected."
                : Remembered!.Verify(request.ClientId, request.Nonce, request.Proof) is null
                    ? "The station no longer accepts this computer. Connect with a new share code."
                    : null;
        if (refusal is null)
        {
            // Its radio session must stop before the new one starts, or the two
            // would interleave CAT exchanges on the same connection.
            var endedEpoch = EndRemoteSession();
            _transmit.ReleaseAll("Another computer connected");
            await StopRemoteCwAsync(endedEpoch);
            _rejoinAccepted = true;
        }
        // The decision goes back with the request's RequestId whether or not the computer was
        // accepted.
        await SendAsync(ControlEnvelope.Create("station.rejoin.decision",
            new RejoinDecisionMessage(request.RequestId, refusal is null, refusal)));
    }

    private void ArmCodeExpiry(string stationToken, DateTimeOffset expiresAt)
    {
        _codeExpiryTimer?.Dispose();
        // A code that has already expired gets a zero delay, so the timer fires at once.
        var due = expiresAt - DateTimeOffset.UtcNow;
        if (due < TimeSpan.Zero) due = TimeSpan.Zero;
        // A one-shot timer, because the period is infinite.
        _codeExpiryTimer = new(_ => _ = ExpireCodeAsync(stationToken), null, due, Timeout.InfiniteTimeSpan);
    }

    /// <summary>
    /// Retire an unused code. Completing a session also supersedes its timer.
    /// </summary>
    private async Task ExpireCodeAsync(string stationToken)
    {
        // A paired session or a newer registration leaves the timer with nothing to do.
        if (_paired || !string.Equals(SessionToken, stationToken, StringComparison.Ordinal)) return;
        if (RememberComputers)
        {
            // Withdraw it from the surface; saved computers can still rejoin.
            ShareCode = "";
            CodeExpiresAt = null;
            Status = "Waiting for a saved computer";
            Changed?.Invoke();
            return;
        }
        // Without saved computers, an unused code ends remote access completely.
        await DisableConnectionAsync("Share code expired");
    }

    /// <summary>
    /// Handlers are detached first so no new events arrive. Completing the writer lets the worker
    /// loop finish, and the full teardown is awaited before the owned parts are disposed. The gate
    /// is disposed last, after the teardown has awaited the CW cleanup that uses it.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _radio.StateChanged -= OnRadioState;
        _radio.ScopeFrame -= OnScopeFrame;
        _rxAudio.AudioCaptured -= OnRxAudio;
        _rxEncoder.PacketReady -= OnRxOpus;
        _audioMedia.PacketReceived -= OnAudioPacket;
        _audioMedia.Disconnected -= OnMediaDisconnected;
        _control.MessageReceived -= OnControlMessage;
        _control.Disconnected -= OnDisconnected;
        _work.Writer.TryComplete();
        await DisableConnectionAsync("Remote access off");
        _remoteKey.Dispose();
        _rxEncoder.Dispose();
        _remoteTxSink.Dispose();
        _transmit.Dispose();
        _commandGate.Dispose();
    }
}
