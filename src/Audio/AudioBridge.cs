using System.Diagnostics;
using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace FT710Remote.Audio;

/// <summary>	Captures the FT-710's virtual audio card and plays it on this computer.
/// Capture and playback are separate endpoints so both can be selected explicitly.
/// Capture starts event-driven and falls back to timed capture when the radio's
/// endpoint does not deliver. Because the radio's clock differs from this PC's sound
/// card, a playback backlog beyond <see cref="MaxPlaybackLag"/> is trimmed.	</summary>
public sealed class AudioBridge : IDisposable
{
    private readonly AudioLatencyTrace _captureTrace = new("station RX capture lump");

    /// <summary>	Exposes the captured radio audio for the visual display,
    /// independent of the level meter event.	</summary>
    public AudioVisualSource Visual { get; } = new();

    /// <summary>	Preferred radio capture endpoint ID.	</summary>
    public string? RadioInputDeviceId { get; set; }

    /// <summary>	Hardware container identity of the radio, used to find its capture
    /// endpoint when the endpoint ID no longer matches.	</summary>
    public string? RadioHardwareContainerId { get; set; }

    /// <summary>	Capture endpoint actually opened by the running bridge.	</summary>
    public string? ResolvedRadioInputDeviceId { get; private set; }

    /// <summary>	Speaker/headphone endpoint ID used for playback.	</summary>
    public string? SpeakerDeviceId { get; set; }

    public string Status { get; private set; } = "off";
    public float Level { get; private set; }       // peak after gain, for the meter

    private readonly object _life = new();
    private readonly Queue<string> _events = new();
    private DateTime _lastRestart = DateTime.MinValue;
    private static readonly TimeSpan Silence = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan RestartGap = TimeSpan.FromSeconds(4);
    // Backoff between recovery attempts; the last value repeats.
    private static readonly int[] RecoveryDelaysMs = [250, 500, 1000, 2000, 3000, 3000, 3000, 3000];

    public void Note(string what)
    {
        lock (_events)
        {
            // Keeps only the newest 40 entries.
            _events.Enqueue($"{DateTime.Now:HH:mm:ss} {what}");
            while (_events.Count > 40) _events.Dequeue();
        }
    }

    /// <summary>
    /// Returns a snapshot copy taken under the lock, so callers can enumerate while Note runs.
    /// </summary>
    public IReadOnlyList<string> Events { get { lock (_events) return _events.ToList(); } }

    public event Action<CapturedAudioChunk>? AudioCaptured;

    private volatile bool _playbackWanted = true;

    /// <summary>Backlog past which the queued radio audio is trimmed back to
    /// <see cref="PlaybackLagTarget"/>, keeping local monitoring close to live.
    /// </summary>
    internal static readonly TimeSpan MaxPlaybackLag = TimeSpan.FromMilliseconds(300);

    internal static readonly TimeSpan PlaybackLagTarget = TimeSpan.FromMilliseconds(120);

    /// <summary>
    /// Drops the oldest queued audio so about PlaybackLagTarget stays queued. Returns true only
    /// when it trimmed; a backlog at or under MaxPlaybackLag is left alone.
    /// </summary>
    internal static bool TrimPlaybackBacklog(BufferedWaveProvider buffer)
    {
        if (buffer.BufferedDuration <= MaxPlaybackLag)
            return false;
        var format = buffer.WaveFormat;
        // At 48 kHz 16-bit stereo (192000 B/s) the 120 ms target is 23040 bytes; a 400 ms backlog
        // of 76800 bytes then drops 53760.
        var targetBytes = (int)(format.AverageBytesPerSecond * PlaybackLagTarget.TotalSeconds);
        var dropBytes = buffer.BufferedBytes - targetBytes;
        // Rounds down to whole sample frames, so what remains starts on a frame boundary and
        // channels stay aligned.
        dropBytes -= dropBytes % format.BlockAlign;
        // Reads at most 16 KB at a time, which bounds the scratch allocation however large the
        // backlog is.
        var scratch = new byte[Math.Min(dropBytes, 16 * 1024)];
        while (dropBytes > 0)
        {
            var read = buffer.Read(scratch, 0, Math.Min(dropBytes, scratch.Length));
            // Stop when nothing more can be read.
            if (read <= 0)
                break;
            dropBytes -= read;
        }
        return true;
    }

    /// <summary>True while speaker playback is running.</summary>
    public bool PlaybackActive => _out?.PlaybackState == PlaybackState.Playing;

    /// <summary>Whether playback was asked for at the last start, regardless of
    /// whether <see cref="PlaybackActive"/> is currently true.</summary>
    public bool PlaybackRequested => _playbackWanted;

    /// <summary>Operator mute: the station goes silent until switched back on.
    /// Silences by zeroing the volume provider and dropping what has buffered — so
    /// switching audio back on is instant, with no restart.</summary>
    public bool Muted
    {
        get => _muted;
        set
        {
            // Unchanged values return early, so setting the same state does not clear buffered
            // audio.
            if (_muted == value) return;
            _muted = value;
            if (_vol != null) _vol.Volume = value ? 0f : _gain;
            // Dropping the backlog keeps stale audio from playing once sound is switched back on.
            _buffer?.ClearBuffer();
        }
    }
    private volatile bool _muted;

    /// <summary>Starts capture from the radio and, when <paramref name="playback"/> is
    /// set, playback to the speaker. The bridge recovers on its own until stopped.</summary>
    public bool Start(bool playback = true)
    {
        _wanted = true;
        _playbackWanted = playback;
        lock (_life) return StartLocked();
    }

    private bool StartLocked()
    {
        // Each start first dismantles any previous chain, so starting twice never leaves two
        // captures open.
        StopLocked();
        if (AudioHardware.Disabled)
        {
            // Reports running without opening any device, so the rest of the app behaves as if
            // started.
            Status = "Audio devices are switched off (test run)";
            IsRunning = true;
            return true;
        }
        try
        {
            using var enumerator = new MMDeviceEnumerator();

            MMDevice input;
            try { input = AudioDeviceCatalog.SelectRadio(enumerator, DataFlow.Capture, RadioInputDeviceId, RadioHardwareContainerId); }
            catch
            { Status = "FT-710 USB audio input not detected"; return false; }

            MMDevice? speakers = null;
            if (_playbackWanted)
            {
                try
                {
                    speakers = AudioDeviceCatalog.Select(enumerator, DataFlow.Render, SpeakerDeviceId,
                        name => !AudioDeviceCatalog.IsRadioUsb(name), Role.Multimedia);
                }
                catch
                {
                    // The input device was already opened, so it is disposed here before bailing
                    // out.
                    input.Dispose();
                    Status = "Speaker/headphone output not detected";
                    return false;
                }
            }

            // Raise the radio's capture level when Windows has it near silence, and unmute it.
            try
            {
                var vol = input.AudioEndpointVolume;
                if (RadioCaptureLevelIsUnusable(vol.MasterVolumeLevelScalar)) vol.MasterVolumeLevelScalar = 1.0f;
                vol.Mute = false;
            }
            catch { }
            _inDev = input; ResolvedRadioInputDeviceId = input.ID;
            Note("radio RX resolved to " + input.FriendlyName + " | " + input.ID);
            var eventCapture = !_timedCaptureOnly;
            _cap = eventCapture
                ? new WasapiCapture(input, useEventSync: true, audioBufferMillisecondsLength: 30)
                : new WasapiCapture(input);
            _buffer = new BufferedWaveProvider(_cap.WaveFormat)
            {
                ReadFully = true, DiscardOnBufferOverflow = true,
                BufferDuration = TimeSpan.FromSeconds(2),
            };
            // Separate buffer feeding the visual display.
            var visualBuffer = new BufferedWaveProvider(_cap.WaveFormat)
            {
                ReadFully = false, DiscardOnBufferOverflow = true,
            };
            var visualSamples = visualBuffer.ToSampleProvider();
            var visualScratch = new float[8192];
            var captureFormat = _cap.WaveFormat;
            _cap.DataAvailable += (_, a) =>
            {
                Interlocked.Exchange(ref _lastDataTicks, DateTime.UtcNow.Ticks);
                Interlocked.Increment(ref _captureCallbacks);
                Interlocked.Add(ref _captureBytes, a.BytesRecorded);
                _captureTrace.Sample(
                    a.BytesRecorded * 1000.0 / captureFormat.AverageBytesPerSecond,
                    false);
                // While muted, nothing reaches playback, consumers or the display, but the
                // timestamp above is still updated, so the watchdog does not read mute as silence.
                if (_muted)
                {
                    Visual.Clear();
                    visualBuffer.ClearBuffer();
                    return;
                }
                // Copies the field to a local because StopLocked can null _buffer on another
                // thread during this callback.
                var b = _buffer;
                if (b != null)
                {
                    // Trims only while a speaker output exists. With capture only, nothing reads
                    // the buffer, and DiscardOnBufferOverflow caps it at the 2 s BufferDuration.
                    if (_out != null && TrimPlaybackBacklog(b))
                        Interlocked.Increment(ref _playbackLagTrims);
                    b.AddSamples(a.Buffer, 0, a.BytesRecorded);
                }
                if (AudioCaptured is { } captured)
                {
                    // WASAPI reuses the callback buffer after this method returns.
                    var copy = new byte[a.BytesRecorded];
                    Buffer.BlockCopy(a.Buffer, 0, copy, 0, a.BytesRecorded);
                    captured(new CapturedAudioChunk(copy, captureFormat));
                }

                // After the mute gate, so the display agrees with the speaker.
                visualBuffer.AddSamples(a.Buffer, 0, a.BytesRecorded);
                int read;
                var peak = 0.0;
                var peakValue = 0f;
                long analysed = 0;
                // Drains everything queued, so the display and meter figures cover only this
                // chunk. ReadFully = false makes Read return 0 once the buffer is empty.
                while ((read = visualSamples.Read(visualScratch, 0, visualScratch.Length)) > 0)
                {
                    Visual.Push(visualScratch, read, captureFormat.Channels, captureFormat.SampleRate);
                    for (var sample = 0; sample < read; sample++)
                    {
                        var value = visualScratch[sample];
                        peak += value * value;
                        peakValue = Math.Max(peakValue, Math.Abs(value));
                    }
                    analysed += read;
                }
                if (analysed > 0)
                {
                    Interlocked.Add(ref _captureSamples, analysed);
                    // Despite its name, peak holds the sum of squares here; this yields the RMS.
                    Volatile.Write(ref _captureRms, (float)Math.Sqrt(peak / analysed));
                    Volatile.Write(ref _capturePeak, peakValue);
                }
            };

            _vol = new VolumeSampleProvider(_buffer.ToSampleProvider()) { Volume = _muted ? 0f : _gain };
            // Reports about 15 times per second: SampleRate / 15 is 3200 samples at 48 kHz.
            var metered = new MeteringSampleProvider(_vol, _vol.WaveFormat.SampleRate / 15);
            // Level is updated only while something pulls audio through the chain, meaning while
            // the speaker plays.
            metered.StreamVolume += (_, e) => Level = e.MaxSampleValues.Length > 0 ? e.MaxSampleValues.Max() : 0f;

            ISampleProvider outSource = metered;
            if (speakers != null)
            {
                var mix = speakers.AudioClient.MixFormat;
                // Shared-mode WASAPI needs the mix format's rate and channel count, so the chain
                // converts to match.
                if (outSource.WaveFormat.SampleRate != mix.SampleRate)
                    outSource = new WdlResamplingSampleProvider(outSource, mix.SampleRate);
                if (outSource.WaveFormat.Channels == 1 && mix.Channels >= 2)
                    outSource = new MonoToStereoSampleProvider(outSource);
                _out = new WasapiOut(speakers, AudioClientShareMode.Shared, true, 100);
                _out.PlaybackStopped += OnPlaybackStopped;
                _out.Init(outSource);
            }

            _cap.RecordingStopped += OnRecordingStopped;
            _run = true;
            // Reset before starting so the watchdog allows a full Silence window from start, not
            // from the last stream.
            Interlocked.Exchange(ref _lastDataTicks, DateTime.UtcNow.Ticks);
            var callbacksBefore = Interlocked.Read(ref _captureCallbacks);
            _cap.StartRecording();
            // Waits up to 400 ms for four callbacks. If they do not come, the flag is set and the
            // whole chain is rebuilt with timed capture; the flag stays set, so this retry runs
            // only once.
            if (eventCapture && !SpinWait.SpinUntil(
                    () => Interlocked.Read(ref _captureCallbacks) - callbacksBefore >= 4, 400))
            {
                Note("radio capture did not deliver in event-driven mode; using timed mode");
                _timedCaptureOnly = true;
                // StopLocked at the top of the recursive call tears down this half-built chain
                // before rebuilding it.
                return StartLocked();
            }
            // Playback starts only after capture has proved it delivers, so the speaker does not
            // start on an empty chain.
            _out?.Play();
            _watchdog = new Timer(_ => CheckHealth(), null,
                TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));

            IsRunning = true;
            Note($"StartRecording succeeded ({input.FriendlyName}, playback={_out != null})");
            // Without a speaker the bridge runs capture only.
            Status = _out == null
                ? $"on · {input.FriendlyName} (capture only)"
                : $"on · {input.FriendlyName} → {speakers!.FriendlyName}"
                  + (Recoveries > 0 ? $" · recovered {Recoveries}×" : "");
            return true;
        }
        catch (Exception ex)
        {
            Status = "error: " + ex.Message;
            Note("StartRecording failed: " + ex.Message);
            StopLocked();
            return false;
        }
    }

    private void OnPlaybackStopped(object? sender, StoppedEventArgs e)
    {
        // StopLocked clears _run and unhooks this handler first, so a deliberate stop never
        // triggers a restart.
        if (!_run || _out == null) return;
        if (e.Exception != null)
        {
            Note("playback to speaker failed: " + Describe(e.Exception));
            RestartSoon();
        }
        else
        {
            // Stopped without an error: try to resume once before rebuilding the whole chain.
            try { _out.Play(); }
            catch { RestartSoon(); }
        }
    }

    private void OnRecordingStopped(object? sender, StoppedEventArgs e)
    {
        if (!_run) return;
        Note("radio audio capture stopped" + (e.Exception == null ? "" : ": " + Describe(e.Exception)));
        RestartSoon();
    }

    /// <summary>Watchdog: restarts the bridge when the radio has delivered no audio
    /// for longer than <see cref="Silence"/>.</summary>
    private void CheckHealth()
    {
        if (!_run) return;
        // The timer fires every second, so a silent radio is caught between 3 and 4 s after its
        // last chunk.
        var silent = DateTime.UtcNow - new DateTime(Interlocked.Read(ref _lastDataTicks), DateTimeKind.Utc);
        if (silent <= Silence) return;
        Note($"no audio from the radio for {silent.TotalSeconds:0} s");
        RestartSoon();
    }

    private static string Describe(Exception e)
        => e.HResult == -2004287484 /* AUDCLNT_E_DEVICE_INVALIDATED */
            ? "DEVICE_INVALIDATED (the radio's USB audio endpoint went away)"
            : e.Message;

    /// <summary>Tears the chain down and starts it again on a background task, retried on a
    /// short backoff because the endpoint is sometimes not there to start on yet.</summary>
    private void RestartSoon()
    {
        // At most one recovery runs at a time, and a new one starts no sooner than RestartGap
        // after the last; later triggers from the watchdog or the stop events are ignored.
        if (_recovering || DateTime.UtcNow - _lastRestart < RestartGap) return;
        _lastRestart = DateTime.UtcNow;
        _recovering = true;
        // Counted when the restart begins, whether or not it later succeeds; the status text shows
        // this count.
        Recoveries++;
        lock (_life)
        {
            StopLocked();
            // Unlike Stop, this leaves _wanted set, so the background loop keeps retrying.
            IsRunning = false;
        }
        Task.Run(async () =>
        {
            var clock = Stopwatch.StartNew();
            try
            {
                var attempt = 0;
                while (true)
                {
                    // Delay before every attempt, so the released endpoint can settle.
                    await Task.Delay(RecoveryDelaysMs[Math.Min(attempt,
                        RecoveryDelaysMs.Length - 1)]);
                    // Checks _wanted again inside the lock below, because Stop can land between
                    // this check and taking the lock.
                    if (!_wanted) return; // operator has since stopped it
                    lock (_life)
                    {
                        if (!_wanted) return;
                        if (StartLocked())
                        {
                            Note($"FT-710 USB audio endpoint returned after {clock.Elapsed.TotalSeconds:0.0} seconds");
                            return;
                        }
                    }
                    // Logs once, when the backoff reaches its last delay; after that the loop
                    // keeps retrying every 3 s with no further note.
                    if (attempt == RecoveryDelaysMs.Length - 1)
                        Note($"FT-710 USB audio not back after {clock.Elapsed.TotalSeconds:0} seconds - still watching for it ({Status})");
                    attempt++;
                }
            }
            finally
            {
                _recovering = false;
            }
        });
    }

    /// <summary>UTC ticks of the last capture callback, checked by the watchdog.</summary>
    private long _lastDataTicks;
    private Timer? _watchdog;
    private long _captureCallbacks;
    private long _captureBytes;
    private long _captureSamples;
    private float _captureRms;
    private float _capturePeak;
    private long _playbackLagTrims;

    /// <summary>Radio callbacks since the bridge was created. This is independent of
    /// speaker playback.</summary>
    public long CaptureCallbacks => Interlocked.Read(ref _captureCallbacks);
    /// <summary>Capture bytes since the bridge was created.</summary>
    public long CaptureBytes => Interlocked.Read(ref _captureBytes);
    /// <summary>Capture samples analysed by the visual pipeline since bridge creation.</summary>
    public long CaptureSamples => Interlocked.Read(ref _captureSamples);
    /// <summary>RMS amplitude of the latest capture chunk, before fader and speaker.</summary>
    public float CaptureRms => Volatile.Read(ref _captureRms);
    /// <summary>Peak absolute amplitude of the latest capture chunk, before fader and speaker.</summary>
    public float CapturePeak => Volatile.Read(ref _capturePeak);
    public long PlaybackLagTrims => Interlocked.Read(ref _playbackLagTrims);
    public int Recoveries { get; private set; }
    private volatile bool _recovering;
    private volatile bool _wanted;
    /// <summary>Set once event-driven capture fails to deliver; later starts then
    /// use timed capture.</summary>
    private volatile bool _timedCaptureOnly;

    private MMDevice? _inDev;
    private WasapiCapture? _cap;
    private WasapiOut? _out;
    private BufferedWaveProvider? _buffer;
    private VolumeSampleProvider? _vol;
    private volatile bool _run;
    private float _gain = 1f;
    public float Gain
    {
        get => _gain;
        // Muted wins over gain: a new gain is stored but not applied until mute is switched off.
        set { _gain = Math.Clamp(value, 0f, 50f); if (_vol != null) _vol.Volume = _muted ? 0f : _gain; }
    }

    /// <summary>
    /// The FT-710 can report a nearly silent WASAPI master level.
    /// Restore unity when the endpoint's level is below 5%.
    /// Higher values remain at their existing level.
    /// </summary>
    internal const float UnusableRadioCaptureLevel = 0.05f;

    internal static bool RadioCaptureLevelIsUnusable(float levelScalar)
        => !(levelScalar >= UnusableRadioCaptureLevel);
    public bool IsRunning { get; private set; }

    public void Dispose() => Stop();

    public void Stop()
    {
        _wanted = false; // operator intent: do NOT self-heal this
        lock (_life) StopLocked();
    }

    private void StopLocked()
    {
        _run = false;
        Visual.Clear();
        _watchdog?.Dispose(); _watchdog = null;
        // Handlers are removed before stopping so the stop events raised below cannot start a
        // recovery.
        if (_cap != null) _cap.RecordingStopped -= OnRecordingStopped;
        if (_out != null) _out.PlaybackStopped -= OnPlaybackStopped;
        try { _out?.Stop(); } catch { }
        try { _cap?.StopRecording(); } catch { }
        _out?.Dispose(); _out = null;
        _vol = null; _buffer = null;
        _cap?.Dispose(); _cap = null;
        _inDev?.Dispose(); _inDev = null;
        ResolvedRadioInputDeviceId = null;
        Level = 0f;
        IsRunning = false;
        // Keeps error and not-detected messages visible; only an "on" status is reset.
        if (Status.StartsWith("on")) Status = "off";
    }
}
