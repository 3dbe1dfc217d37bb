/*
 * Carries PC microphone audio to the radio's USB transmit endpoint. WASAPI capture callbacks push
 * raw mic bytes into a playback buffer and a separate level tap. A WASAPI render pipeline pulls
 * from that buffer through volume, optional resampling, the voice chain, mono-to-stereo, the PTT
 * gate and a visual tap. Start, stop and rebuild all run under the _life lock, and each callback
 * first checks that its device object is still the current one. Both callbacks stamp monotonic
 * ticks that the TxAudioRecovery watchdog polls through StallReason. Faults from either side go to
 * Fault, which rebuilds the whole bridge through RebuildForRecovery.
 */
using System.Diagnostics;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace FT710Remote.Audio;

/// <summary>
/// FT-710 USB TX audio: PC microphone → radio USB_AUDIO_CODEC. The FT-710's receive audio is a
/// separate endpoint and never enters this path. The callback path is intentionally
/// allocation-free.
/// </summary>
public sealed class TxAudioBridge : IDisposable
{
    /// <summary>
    /// Describe compares an exception's HResult against this value and labels a match as an
    /// endpoint reset instead of showing the raw message.
    /// </summary>
    private const int DeviceInvalidated = unchecked((int)0x88890004);
    /// <summary>
    /// Three seconds in Stopwatch ticks, since Frequency is ticks per second; at 10,000,000 ticks/s
    /// this is 30,000,000. StallReason compares timestamp differences directly against it.
    /// </summary>
    private static readonly long StallTicks = Stopwatch.Frequency * 3;

    /// <summary>
    /// Pass-through wrapper around the last render provider. It runs the callback before every
    /// pull, so the render stamp advances whenever WASAPI asks for data, even if the source returns
    /// silence.
    /// </summary>
    private sealed class RenderProgress : ISampleProvider
    {
        private readonly ISampleProvider source;
        private readonly Action pulled;
        public RenderProgress(ISampleProvider source, Action pulled)
        {
            this.source = source;
            this.pulled = pulled;
        }
        public WaveFormat WaveFormat => source.WaveFormat;
        public int Read(float[] buffer, int offset, int count)
        {
            pulled();
            return source.Read(buffer, offset, count);
        }
    }

    public string Status { get; private set; } = "off";
    public AudioVisualSource Visual { get; } = new();

    private WasapiCapture? _cap;
    private MMDevice? _inDev;
    private string? _microphoneDisplayName;
    private MMDevice? _outDev;
    private WasapiOut? _out;
    private BufferedWaveProvider? _buffer;
    private VolumeSampleProvider? _vol;
    /// <summary>
    /// _run is set just before recording starts and cleared first in StopLocked. Callbacks and
    /// StallReason read these flags without the lock, so they are volatile.
    /// </summary>
    private volatile bool _run, _transmitting, _vox;
    private TxOutputSampleProvider? _outputGate;
    private TxVoiceChain? _voiceChain;
    private readonly TxAudioRecovery _recovery;
    private readonly object _life = new();
    /// <summary>
    /// Whether the caller currently wants the bridge running; only changed under _life.
    /// RebuildForRecovery refuses to start while it is false, so a retry still in flight after Stop
    /// opens nothing.
    /// </summary>
    private bool _wanted;
    // Monotonic stamps of the last capture callback and the last DAC pull (both on the WASAPI
    // internal threads) — the watchdog reads them to catch a TX pipeline that stopped pulling;
    // Stopwatch so "stale" is never a DST/NTP wall-clock step.
    private long _lastCaptureTicks;
    private long _lastRenderTicks;
    /// <summary>
    /// True when the render endpoint should be open: always when output is not deferred, otherwise
    /// only during PTT or VOX.
    /// </summary>
    private volatile bool _outputWanted;
    private long _captureCallbacks, _captureBytes;

    /// <summary>
    /// Recovery gets the rebuild and stall-probe callbacks plus log forwarding, which reads Log at
    /// call time so a later assignment still takes effect.
    /// </summary>
    public TxAudioBridge() => _recovery = new TxAudioRecovery(RebuildForRecovery,
        StallReason, m => Log?.Invoke(m));

    public Action<string>? Log { get; set; }
    public int Recoveries => _recovery.Recoveries;
    public string? LastRecoveryFault => _recovery.LastFault;

    public bool DeferOutputUntilTx { get; set; }

    /// <summary>
    /// Returns true when the output matches the request: always true when output is not wanted,
    /// otherwise true only if playback is actually Playing. The gate is updated before any locking,
    /// so muting takes effect even when the lock is busy.
    /// </summary>
    public bool SetTransmitState(bool transmitting, bool vox)
    {
        _transmitting = transmitting;
        _vox = vox;
        // Example: with DeferOutputUntilTx false this is always true; with it true, it follows PTT
        // or VOX.
        _outputWanted = !DeferOutputUntilTx | transmitting | vox;
        _outputGate?.SetState(transmitting, vox);
        if (!_run) return !_outputWanted;
        // TryEnter keeps a PTT change from blocking behind a start or rebuild. When the lock is
        // busy, a wanted output reports false because it is not confirmed.
        if (!Monitor.TryEnter(_life)) return !_outputWanted;
        try
        {
            // Checked again under the lock because Stop may have run between the first check and
            // acquiring it.
            if (!_run) return !_outputWanted;
            // When output is no longer wanted and is deferred, the endpoint is closed entirely
            // rather than paused, releasing the radio codec between transmissions.
            if (_outputWanted)
            {
                if (_out is null) StartRadioOutput();
                else if (_out.PlaybackState != PlaybackState.Playing) _out.Play();
            }
            else if (DeferOutputUntilTx) CloseRadioOutput();
            RefreshStatus();
            return _outputWanted ? _out?.PlaybackState == PlaybackState.Playing : true;
        }
        catch (Exception ex)
        {
            // After a render error the output is marked unwanted and the gate is shut, so no mic
            // audio can leak through a half-built pipeline.
            Status = "USB TX render error: " + ex.Message;
            _outputWanted = false;
            _outputGate?.SetState(false, false);
            return false;
        }
        finally { Monitor.Exit(_life); }
    }

    public bool IsRunning { get; private set; }
    public bool RadioOutputActive => _out?.PlaybackState == PlaybackState.Playing;
    public bool RadioOutputRequested => _outputWanted;

    public long CaptureCallbacks => Interlocked.Read(ref _captureCallbacks);
    public long CaptureBytes => Interlocked.Read(ref _captureBytes);

    /// <summary>Selected PC microphone endpoint ID.</summary>
    public string? MicrophoneDeviceId { get; set; }

    /// <summary>Resolved Windows capture endpoint ID.</summary>
    public string? ResolvedMicrophoneDeviceId { get; private set; }

    /// <summary>FT-710 receive-audio endpoint ID; used only to reject mistakes.</summary>
    public string? RadioInputDeviceId { get; set; }

    /// <summary>Selected FT-710 transmit endpoint ID.</summary>
    public string? RadioOutputDeviceId { get; set; }

    /// <summary>Active catalog container signature for stable speaker/microphone identity.</summary>
    public string? RadioHardwareContainerId { get; set; }

    /// <summary>Resolved Windows speaker endpoint ID for the FT-710 USB codec.</summary>
    public string? ResolvedRadioOutputDeviceId { get; private set; }

    public float Level => Volatile.Read(ref _level);
    private float _level;

    private float _gain = 1f;
    public float Gain
    {
        get => _gain;
        set
        {
            // Clamped to 0..50, so 80 becomes 50. The value is applied live if the volume stage
            // exists and is otherwise picked up by the next StartRadioOutput.
            _gain = Math.Clamp(value, 0f, 50f);
            if (_vol != null) _vol.Volume = _gain;
        }
    }

    /// <summary>Start if possible. False = no usable device (reported in Status), not fatal.</summary>
    public bool Start()
    {
        // Recovery is armed only after a successful start. On failure _wanted is cleared, so
        // nothing retries a start that never worked.
        lock (_life)
        {
            _wanted = true;
            var ok = StartLocked();
            if (ok) _recovery.Arm();
            else
            {
                _wanted = false;
                _recovery.Disarm();
            }
            return ok;
        }
    }

    /// <summary>
    /// Runs on the recovery task. Success re-arms, which starts a new generation. Failure leaves
    /// recovery armed, so its loop keeps retrying.
    /// </summary>
    private bool RebuildForRecovery()
    {
        lock (_life)
        {
            if (!_wanted) return false;
            var ok = StartLocked();
            if (ok) _recovery.Arm();
            return ok;
        }
    }

    /// <summary>
    /// Tears down any previous bridge first, so it doubles as a restart. Order: radio output device
    /// unless deferred, mic, rejection of the radio's receive endpoint, capture and buffers, output
    /// initialised but paused, _run, recording, then playback. Any exception stops everything and
    /// returns false.
    /// </summary>
    private bool StartLocked()
    {
        StopLocked();
        _outputWanted = !DeferOutputUntilTx || _transmitting || _vox;
        if (AudioHardware.Disabled) return false; // Settings killed audio — don't open the radio codec
        try
        {
            using var en = new MMDeviceEnumerator();
            if (!DeferOutputUntilTx)
            {
                try
                {
                    // Any selection failure is reported as the output not being detected.
                    _outDev = AudioDeviceCatalog.SelectRadio(en, DataFlow.Render, RadioOutputDeviceId, RadioHardwareContainerId);
                }
                catch
                {
                    Status = "FT-710 USB audio output not detected";
                    return false;
                }
            }

            MMDevice capture;
            try { capture = PcMicrophone.Select(en, MicrophoneDeviceId); }
            catch
            {
                // Releases the already-opened output device before the exception reaches the outer
                // catch.
                _outDev?.Dispose();
                _outDev = null;
                throw;
            }
            // Capturing the radio's own receive endpoint would feed received audio back into
            // transmit.
            if (!string.IsNullOrWhiteSpace(RadioInputDeviceId)
                && capture.ID == RadioInputDeviceId)
            {
                capture.Dispose();
                _outDev?.Dispose();
                _outDev = null;
                Status = "Select a PC microphone, not the FT-710 USB receive-audio input";
                return false;
            }
            // Forces the mic endpoint's volume to full; endpoints that refuse are left as they
            // are.
            try { capture.AudioEndpointVolume.MasterVolumeLevelScalar = 1f; } catch { }
            _inDev = capture;
            _microphoneDisplayName = capture.FriendlyName;
            ResolvedMicrophoneDeviceId = capture.ID;
            var cap = new WasapiCapture(capture);
            // ReadFully makes an empty buffer yield silence instead of a short read that would end
            // playback. When the buffer is full, new data is dropped rather than throwing.
            var buffer = new BufferedWaveProvider(cap.WaveFormat)
            {
                ReadFully = true, DiscardOnBufferOverflow = true,
                BufferDuration = TimeSpan.FromSeconds(2),
            };
            _cap = cap;
            _buffer = buffer;
            // The level comes off a separate capture-side tap: peak of the same mic stream,
            // measured in the capture callback rather than on the playback path.
            var levelBuffer = new BufferedWaveProvider(_cap.WaveFormat)
            {
                ReadFully = false, DiscardOnBufferOverflow = true,
                BufferDuration = TimeSpan.FromSeconds(1),
            };
            // ReadFully is false on this buffer, so reads return 0 once it is drained and the peak
            // loop ends.
            var levelSamples = levelBuffer.ToSampleProvider();
            // Allocated once here so the capture callback does not allocate.
            var levelScratch = new float[4096];
            // Seeded so the watchdog measures from start rather than from a stale earlier stamp.
            Volatile.Write(ref _lastCaptureTicks, Stopwatch.GetTimestamp());
            cap.DataAvailable += (_, a) =>
            {
                if (cap != _cap) return; // Stop→Start race: stale device's trailing callback
                Volatile.Write(ref _lastCaptureTicks, Stopwatch.GetTimestamp());
                Interlocked.Increment(ref _captureCallbacks);
                Interlocked.Add(ref _captureBytes, a.BytesRecorded);
                // Never resample or convert here: WASAPI's capture callback must stay O(bytes).
                buffer.AddSamples(a.Buffer, 0, a.BytesRecorded);
                levelBuffer.AddSamples(a.Buffer, 0, a.BytesRecorded);
                var peak = 0f;
                int read;
                // Drains everything queued this callback and keeps the largest magnitude. Samples
                // -0.4 and 0.7 give 0.7, which is then clamped to at most 1.
                while ((read = levelSamples.Read(levelScratch, 0, levelScratch.Length)) > 0)
                    for (int i = 0; i < read; i++)
                        peak = Math.Max(peak, Math.Abs(levelScratch[i]));
                Volatile.Write(ref _level, Math.Clamp(peak, 0f, 1f));
            };
            cap.RecordingStopped += (_, e) =>
            {
                // Only a stop of the current device while running counts as a fault; a stop during
                // teardown is ignored.
                if (_run && cap == _cap)
                    _recovery.Fault("microphone capture stopped" + Describe(e.Exception));
            };
            // The output is initialised but held paused until capture has started, so its first
            // pulls find a live buffer.
            if (!DeferOutputUntilTx) StartRadioOutput(startPlayback: false);
            // Set before StartRecording, so a stop raised right after recording begins is treated
            // as a fault.
            _run = true;
            _cap.StartRecording();
            // Starts the prepared output, or opens it now when output is deferred but PTT or VOX
            // is already active.
            if (!DeferOutputUntilTx || _outputWanted)
            {
                if (_out is null) StartRadioOutput();
                else _out.Play();
            }
            IsRunning = true;
            RefreshStatus();
            return true;
        }
        catch (Exception ex) { Status = "error: " + ex.Message; StopLocked(); return false; }
    }

    private string? StallReason()
    {
        // A capture stall is checked first. A render stall counts only when the output exists, is
        // wanted and reports Playing. Example: Playing with the last pull 3.5 s ago returns the
        // output message.
        if (!_run) return null;
        var now = Stopwatch.GetTimestamp();
        if (now - Volatile.Read(ref _lastCaptureTicks) > StallTicks)
            return "no microphone samples for 3 s";
        var o = _out;
        if (o is null || !_outputWanted) return null;
        try
        {
            if (o.PlaybackState == PlaybackState.Playing &&
                now - Volatile.Read(ref _lastRenderTicks) > StallTicks)
                return "FT-710 USB TX output stopped taking audio for 3 s";
        }
        catch { }
        return null;
    }

    private static string Describe(Exception? e) => e is null ? ""
        : e.HResult == DeviceInvalidated ? ": DEVICE_INVALIDATED (endpoint reset by Windows)"
        : ": " + e.Message;

    private void OnPlaybackStopped(object? sender, StoppedEventArgs e)
    {
        var o = _out;
        // Ignores events from an output that has been replaced or is no longer wanted. A stop with
        // an error becomes a fault; a clean stop while wanted is restarted in place.
        if (!_run || !_outputWanted || o is null || !ReferenceEquals(sender, o)) return;
        if (e.Exception is not null)
        {
            _recovery.Fault("FT-710 USB TX output failed" + Describe(e.Exception));
            return;
        }
        try { o.Play(); }
        catch (Exception restart)
        {
            _recovery.Fault("FT-710 USB TX output could not restart" + Describe(restart));
        }
    }

    private void StartRadioOutput(bool startPlayback = true)
    {
        // No-op when an output already exists, so it is safe to call from both StartLocked and
        // SetTransmitState.
        if (_out != null || AudioHardware.Disabled) return;
        using var en = new MMDeviceEnumerator();
        _outDev ??= AudioDeviceCatalog.SelectRadio(en, DataFlow.Render, RadioOutputDeviceId, RadioHardwareContainerId);
        ResolvedRadioOutputDeviceId = _outDev.ID;
        if (_buffer == null) throw new InvalidOperationException("PC microphone capture is not ready.");
        // Requires _buffer from StartLocked; the chain reads it through the volume stage so Gain
        // changes apply live.
        _vol = new VolumeSampleProvider(_buffer.ToSampleProvider()) { Volume = _gain };
        ISampleProvider s = _vol;
        var fmt = _outDev.AudioClient.MixFormat;
        // For example, a 44100 Hz mic feeding a 48000 Hz endpoint gets a resampler, so the voice
        // chain and gate run at the endpoint rate.
        if (s.WaveFormat.SampleRate != fmt.SampleRate) s = new WdlResamplingSampleProvider(s, fmt.SampleRate);
        s = _voiceChain = new TxVoiceChain(s);
        if (s.WaveFormat.Channels == 1 && fmt.Channels >= 2) s = new MonoToStereoSampleProvider(s);
        _outputGate = new TxOutputSampleProvider(s);
        // SetTransmitState may have run before this gate existed, so the gate is given the current
        // state here.
        _outputGate.SetState(_transmitting, _vox);
        s = new AudioTap(_outputGate, Visual);
        // Shared mode, event-driven, 100 ms latency.
        Volatile.Write(ref _lastRenderTicks, Stopwatch.GetTimestamp());
        _out = new WasapiOut(_outDev, AudioClientShareMode.Shared, true, 100);
        _out.PlaybackStopped += OnPlaybackStopped;
        // Runs on every render pull through RenderProgress, feeding StallReason.
        var pulled = new Action(() => Volatile.Write(ref _lastRenderTicks, Stopwatch.GetTimestamp()));
        _out.Init(new RenderProgress(s, pulled));
        if (startPlayback) _out.Play();
    }

    private void CloseRadioOutput()
    {
        // Unsubscribing before Stop keeps this deliberate stop from triggering a restart or fault.
        // Capture keeps running; only the render side and its queued mic audio are released.
        if (_out is not null) _out.PlaybackStopped -= OnPlaybackStopped;
        try { _out?.Stop(); } catch { }
        _out?.Dispose();
        _out = null;
        _outDev?.Dispose();
        _outDev = null;
        ResolvedRadioOutputDeviceId = null;
        _vol = null;
        _outputGate = null;
        _buffer?.ClearBuffer();
        Visual.Clear();
    }

    private void RefreshStatus()
    {
        // Runs only while running, so status messages set during a failed start are not
        // overwritten.
        if (!IsRunning) return;
        Status = RadioOutputActive
            ? "on · " + _microphoneDisplayName + " → FT-710 USB TX"
            : "armed · " + _microphoneDisplayName + "; FT-710 USB TX render waits for PTT";
    }

    /// <summary>Drop queued render audio from a previous PTT cycle.</summary>
    public void ClearQueuedAudio()
    {
        // Also resets the voice chain's internal state, so the next transmission starts clean.
        _buffer?.ClearBuffer();
        _voiceChain?.Reset();
    }

    public void Stop()
    {
        // Disarming before taking the lock fails StillCurrent for any waiting retry. The second
        // Disarm undoes an Arm from a rebuild that held the lock in between.
        _recovery.Disarm();
        lock (_life)
        {
            _wanted = false;
            _outputWanted = false;
            StopLocked();
            _recovery.Disarm();
        }
    }

    private void StopLocked()
    {
        // Cleared first so callbacks that fire during teardown see the bridge as stopped.
        _run = false;
        if (_out is not null) _out.PlaybackStopped -= OnPlaybackStopped;
        try { _out?.Stop(); } catch { }
        try { _cap?.StopRecording(); } catch { }
        _out?.Dispose(); _out = null;
        _vol = null; _buffer = null; _outputGate = null;
        _cap?.Dispose(); _cap = null;
        _inDev?.Dispose(); _inDev = null;
        _microphoneDisplayName = null;
        ResolvedMicrophoneDeviceId = null;
        _outDev?.Dispose(); _outDev = null;
        ResolvedRadioOutputDeviceId = null;
        Volatile.Write(ref _level, 0);
        IsRunning = false;
        Visual.Clear();
        // Only the normal running states revert to "off"; error messages stay visible.
        if (Status.StartsWith("on") || Status.StartsWith("armed")) Status = "off";
    }

    public void Dispose()
    {
        Stop();
        _recovery.Dispose();
    }
}

/// <summary>
/// Watchdog + rebuild engine for the TX microphone bridge. Once an instance goes through
/// a fault while armed, it rebuilds a fresh capture/playback bridge after 0.25, 1, 2 and 4 s,
/// then every 8 s. delay/stallProbe/log/utcNow/startWatchdog are test seams: tests call
/// CheckNow() directly, delays resolve instantly, and the callbacks record.
/// </summary>
internal sealed class TxAudioRecovery : IDisposable
{
    /// <summary>
    /// Indexed by attempt number, with the last entry repeating: attempt 0 waits 250 ms, attempt 4
    /// and every later one wait 8000 ms.
    /// </summary>
    internal static readonly int[] RetryDelaysMs = [250, 1000, 2000, 4000, 8000];
    /// <summary>
    /// A fault within this gap after the previous recovery began is dropped, even if that recovery
    /// has finished.
    /// </summary>
    internal static readonly TimeSpan RecoveryGap = TimeSpan.FromSeconds(4);
    internal static readonly TimeSpan WatchdogPeriod = TimeSpan.FromSeconds(1);

    private readonly Func<bool> _rebuild;
    private readonly Func<string?> _stallProbe;
    private readonly Action<string>? _log;
    private readonly Func<int, Task> _delay;
    private readonly Func<DateTime> _utcNow;
    private readonly Timer? _watchdog;
    private readonly object _sync = new();
    /// <summary>
    /// Bumped by Arm, Disarm and Dispose. A recovery task captures it and gives up once it changes.
    /// </summary>
    private int _generation;
    private bool _armed, _recovering, _disposed;
    private DateTime _lastRecovery = DateTime.MinValue;

    public TxAudioRecovery(Func<bool> rebuild, Func<string?> stallProbe,
        Action<string>? log = null, Func<int, Task>? delay = null,
        Func<DateTime>? utcNow = null, bool startWatchdog = true)
    {
        _rebuild = rebuild;
        _stallProbe = stallProbe;
        _log = log;
        _delay = delay ?? (ms => Task.Delay(ms));
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
        if (startWatchdog)
            _watchdog = new Timer(_ => CheckNow(), null, WatchdogPeriod, WatchdogPeriod);
    }

    public int Recoveries { get; private set; }

    public string? LastFault { get; private set; }

    public bool IsArmed { get { lock (_sync) return _armed; } }

    public bool IsRecovering { get { lock (_sync) return _recovering; } }

    /// <summary>Called only after a SUCCESSFUL start: from here on, any fault is recoverable.</summary>
    public void Arm()
    {
        lock (_sync)
        {
            if (_disposed) return;
            _generation++;
            _armed = true;
        }
    }

    /// <summary>User-initiated teardown — nothing in flight may rebuild afterwards.</summary>
    public void Disarm()
    {
        lock (_sync)
        {
            _generation++;
            _armed = false;
        }
    }

    /// <summary>Watchdog tick: no delivery progress while armed = silent audio loss.</summary>
    public void CheckNow()
    {
        // Skipped while a rebuild is in progress. A throwing probe counts as no fault.
        if (!IsArmed || IsRecovering) return;
        string? why;
        try { why = _stallProbe(); } catch { return; }
        if (why is not null) Fault(why);
    }

    public void Fault(string reason)
    {
        int generation;
        lock (_sync)
        {
            if (!_armed || _recovering || _disposed) return;
            var now = _utcNow();
            // Example: a recovery begun at t=10 s drops a fault at t=12 s, and one at t=14.5 s
            // starts a new recovery.
            if (now - _lastRecovery < RecoveryGap) return;
            _lastRecovery = now;
            _recovering = true;
            generation = _generation;
            Recoveries++;
            LastFault = reason;
        }
        _log?.Invoke("TX mic audio interrupted (" + reason + ") - rebuilding");
        // Runs in the background; the caller, often a WASAPI or timer thread, returns immediately.
        _ = RecoverAsync(generation);
    }

    /// <summary>
    /// Waits before every attempt, including the first, and checks the generation both before and
    /// after each rebuild. It loops until a rebuild succeeds or the generation changes, such as
    /// through Disarm, Dispose or a successful Arm.
    /// </summary>
    private async Task RecoverAsync(int generation)
    {
        try
        {
            var attempt = 0;
            for (; ; attempt++)
            {
                await _delay(RetryDelaysMs[Math.Min(attempt, RetryDelaysMs.Length - 1)])
                    .ConfigureAwait(false);
                if (!StillCurrent(generation)) return;
                bool ok;
                try { ok = _rebuild(); } catch { ok = false; }
                if (ok)
                {
                    _log?.Invoke($"TX mic audio restored after {attempt + 1} attempt(s)");
                    return;
                }
                if (!StillCurrent(generation)) return;
                // Logged once, when the delay reaches its final step.
                if (attempt == RetryDelaysMs.Length - 1)
                    _log?.Invoke("TX mic audio still unavailable - retrying every "
                        + (RetryDelaysMs[^1] / 1000) + " s");
            }
        }
        finally
        {
            // Cleared however the loop ends, so watchdog ticks and new faults can act again.
            lock (_sync) _recovering = false;
        }
    }

    private bool StillCurrent(int generation)
    {
        lock (_sync) return _armed && !_disposed && _generation == generation;
    }

    public void Dispose()
    {
        lock (_sync)
        {
            _disposed = true;
            _armed = false;
            _generation++;
        }
        _watchdog?.Dispose();
    }
}
