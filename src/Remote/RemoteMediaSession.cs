/*
 * Carries the client's audio and scope over two RelayMediaClient legs that connect together with
 * one session token, under relay or direct paths. Incoming Opus packets go to the decoder, whose
 * output feeds the WASAPI speaker through a volume stage and is also raised as AudioCaptured;
 * scope packets are decoded into frames for the RemoteRadioSession. For a transmit,
 * PrimeTransmitAsync opens the microphone and waits for its first audio, and each captured chunk
 * is reduced to one channel, scaled, encoded and sent on the audio leg. A voice keyer message
 * started with Start replaces the microphone for as long as _message is set. _gate guards the
 * speaker and microphone objects.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using FT710Remote.Audio;
using FT710Remote.Protocol;
using FT710Remote.ViewModels;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace FT710Remote.Remote;

/// <summary>
/// The client's media: the station's receive audio (Opus) decoded and played on this PC's
/// speaker, raised as captured audio and shown; the station's scope frames handed to the
/// <see cref="RemoteRadioSession"/>; and, while transmitting, this PC's microphone (or a voice
/// keyer message) encoded and sent to the station's radio.
/// </summary>
internal sealed class RemoteMediaSession : VoiceKeyerViewModel.IRemoteMessageSender, IAsyncDisposable
{
    /// <summary>
    /// Mono float at the encoder's rate; the format of decoded receive audio and of message frames.
    /// </summary>
    private static readonly WaveFormat Mono48k = WaveFormat.CreateIeeeFloatWaveFormat(OpusStreamEncoder.SampleRate, 1);

    private readonly RemoteRadioSession _session;
    private readonly RelayMediaClient _audio;
    private readonly RelayMediaClient _scope;
    /// <summary>
    /// "audio" or "scope" is appended to form each leg's path.
    /// </summary>
    private readonly string _paths;
    private readonly TimeSpan _microphoneWait;
    private readonly OpusPlaybackSink _rx = new(owned: false);
    private readonly OpusStreamEncoder _tx = new(RemoteAudioQuality.Maximum) { TraceName = "tx" };
    private readonly object _gate = new();
    /// <summary>
    /// Scratch list reused for every microphone chunk, locked on itself while it is filled and
    /// read.
    /// </summary>
    private readonly List<float> _mono = new();
    private VolumeSampleProvider? _volume;
    private WasapiOut? _speaker;
    private WasapiCapture? _microphone;
    /// <summary>
    /// Completes on the first non-empty capture buffer; handed out again while the microphone stays
    /// open.
    /// </summary>
    private TaskCompletionSource? _microphoneHeard;
    /// <summary>
    /// Set while a message plays: cancelling it stops the sender, and while set the microphone
    /// audio is ignored.
    /// </summary>
    private CancellationTokenSource? _message;
    /// <summary>
    /// Written by the transmit calls and read on the capture thread.
    /// </summary>
    private volatile bool _transmitting;
    /// <summary>
    /// Incremented before each send, so the first packet carries 1.
    /// </summary>
    private uint _txSequence;
    private float _gain = 1f;
    private bool _rxMuted;

    /// <param name="options">A direct host's address and trust; null for the relay.</param>
    /// <param name="microphoneWait">How long a transmit waits for the microphone's first audio; a second when null.</param>
    public RemoteMediaSession(RemoteRadioSession session, RemoteConnectionOptions? options, TimeSpan? microphoneWait)
    {
        _session = session;
        _paths = options is null ? "/relay/client/" : "/direct/client/";
        _microphoneWait = microphoneWait ?? TimeSpan.FromSeconds(1);
        _audio = new RelayMediaClient(options);
        _scope = new RelayMediaClient(options);
        _audio.PacketReceived += OnAudioPacket;
        _scope.PacketReceived += OnScopePacket;
        _rx.Decoded += OnRxDecoded;
        _tx.PacketReady += OnTxPacket;
    }

    /// <summary>The station's receive audio as it is decoded (48 kHz mono float).</summary>
    public event Action<CapturedAudioChunk>? AudioCaptured;

    public string? MicrophoneDeviceId { get; set; }
    public string? SpeakerDeviceId { get; set; }
    public AudioVisualSource RxVisual { get; } = new();
    public AudioVisualSource TxVisual { get; } = new();
    public string MicrophoneStatus { get; private set; } = "microphone off";
    public string AudioStatus { get; private set; } = "not connected";
    public bool AudioSocketConnected => _audio.IsConnected;
    public bool ScopeSocketConnected => _scope.IsConnected;
    public long TxPacketsSent => Interlocked.Read(ref _txPacketsSent);
    private long _txPacketsSent;
    public DateTime LastTxPacketUtc { get; private set; }

    public RemoteAudioQuality TransmitQuality { get => _tx.Quality; set => _tx.Quality = value; }

    /// <summary>The speaker volume (1 is as received).</summary>
    public float Gain
    {
        get => _gain;
        set { _gain = value; ApplyVolume(); }
    }

    /// <summary>The microphone drive (1 is as captured).</summary>
    public float MicrophoneGain { get; set; } = 1f;

    /// <summary>Silences the speaker (while transmitting) and drops what is queued.</summary>
    public bool RxMuted
    {
        get => _rxMuted;
        set
        {
            if (_rxMuted == value) return;
            _rxMuted = value;
            ApplyVolume();
            if (value) RxVisual.Clear();
        }
    }

    public async Task ConnectAsync(string sessionToken, CancellationToken cancellationToken)
    {
        // Both legs connect at once; if either throws, the speaker is not started.
        await Task.WhenAll(
            _audio.ConnectAsync(_paths + "audio", sessionToken, cancellationToken),
            _scope.ConnectAsync(_paths + "scope", sessionToken, cancellationToken));
        _rx.StartIfStopped();
        StartSpeaker();
    }

    public void SetSpeakerDevice(string? deviceId)
    {
        // The same device with a speaker already open needs nothing; a null speaker from an
        // earlier failure is retried.
        if (SpeakerDeviceId == deviceId && _speaker is not null) return;
        SpeakerDeviceId = deviceId;
        // While the audio leg is down the device is only remembered; ConnectAsync opens it later.
        if (_audio.IsConnected) StartSpeaker();
    }

    private void StartSpeaker()
    {
        lock (_gate)
        {
            // Any earlier speaker is closed first, so a device change replaces it.
            CloseSpeaker();
            if (AudioHardware.Disabled)
            {
                AudioStatus = AudioHardware.DisabledStatus;
                return;
            }
            try
            {
                using var devices = new MMDeviceEnumerator();
                // Devices whose names IsRadioUsb accepts are passed over.
                using var speaker = AudioDeviceCatalog.Select(devices, DataFlow.Render, SpeakerDeviceId,
                    name => !AudioDeviceCatalog.IsRadioUsb(name), Role.Multimedia);
                // The chain is queue, volume, a resampler when the mix rate differs, and a stereo
                // splitter for two or more channels; a 44.1 kHz stereo mix gets both.
                var mix = speaker.AudioClient.MixFormat;
                _volume = new VolumeSampleProvider(_rx.Queue.ToSampleProvider());
                ISampleProvider source = _volume;
                if (mix.SampleRate != Mono48k.SampleRate) source = new WdlResamplingSampleProvider(source, mix.SampleRate);
                if (mix.Channels >= 2) source = new MonoToStereoSampleProvider(source);
                // Shared mode with event-driven callbacks and 60 ms latency.
                _speaker = new WasapiOut(speaker, AudioClientShareMode.Shared, true, 60);
                _speaker.Init(source);
                _speaker.Play();
                AudioStatus = "station audio · " + speaker.FriendlyName;
            }
            catch (Exception ex)
            {
                CloseSpeaker();
                AudioStatus = "speaker unavailable: " + ex.Message;
            }
        }
        // Outside the lock; applies the current gain and mute to the new volume stage, and does
        // nothing when opening failed and left it null.
        ApplyVolume();
    }

    private void ApplyVolume()
    {
        // Muting sets volume 0 and keeps the gain, so unmuting restores it.
        if (_volume is { } volume) volume.Volume = _rxMuted ? 0f : _gain;
    }

    private void CloseSpeaker()
    {
        // Stop may throw on a vanished device; disposal still follows.
        try { _speaker?.Stop(); } catch { /* the device may already be gone */ }
        _speaker?.Dispose();
        _speaker = null;
        _volume = null;
    }

    private void OnAudioPacket(ReadOnlyMemory<byte> bytes)
    {
        // Undecodable packets and other kinds are dropped; Opus goes to the decoder with its
        // sequence number.
        if (BinaryPacketCodec.TryDecode(bytes, out var packet) && packet.Kind == BinaryPacketKind.Opus)
            _rx.Push(packet.Sequence, packet.Payload.Span);
    }

    private void OnRxDecoded(float[] samples, int count)
    {
        // The visual skips muted audio, but AudioCaptured is raised regardless, so listeners keep
        // receiving audio while transmitting.
        if (!_rxMuted) RxVisual.Push(samples, count, 1, Mono48k.SampleRate);
        AudioCaptured?.Invoke(new CapturedAudioChunk(MemoryMarshal.AsBytes(samples.AsSpan(0, count)).ToArray(), Mono48k));
    }

    private void OnScopePacket(ReadOnlyMemory<byte> bytes)
    {
        // Two decodings must both succeed: the binary packet, then the scope frame in its payload.
        if (BinaryPacketCodec.TryDecode(bytes, out var packet) && packet.Kind == BinaryPacketKind.ScopeFrame &&
            ScopeFrameCodec.TryDecode(packet.Payload.Span, out var frame))
            _session.AcceptScope(frame);
    }

    /// <summary>
    /// Opens the microphone for a transmit and waits for its first audio; from then on what it
    /// hears goes to the station. A voice keyer message that is playing needs no microphone.
    /// </summary>
    public async Task<bool> PrimeTransmitAsync()
    {
        // A playing message sends its own audio, so no microphone is needed.
        if (_message is not null) return true;
        var heard = OpenMicrophone();
        if (heard is null) return false;
        // Set before waiting, so audio after the first buffer goes to the station at once.
        _transmitting = true;
        // If no audio arrives within _microphoneWait (one second by default), transmit is turned
        // off and false returned; the microphone stays open until StopTransmit.
        if (await Task.WhenAny(heard, Task.Delay(_microphoneWait)) == heard) return true;
        _transmitting = false;
        MicrophoneStatus = "the microphone sent no audio";
        return false;
    }

    public void StopTransmit()
    {
        // Cleared first so capture callbacks still arriving send nothing.
        _transmitting = false;
        lock (_gate)
        {
            try { _microphone?.StopRecording(); } catch { /* the device may already be gone */ }
            _microphone?.Dispose();
            _microphone = null;
        }
        TxVisual.Clear();
        // While a message is sending its status is kept.
        if (_message is null) MicrophoneStatus = "microphone off";
    }

    /// <summary>The microphone's first audio, once it is open; null when it can't be opened.</summary>
    private Task? OpenMicrophone()
    {
        lock (_gate)
        {
            // Already open: the same first-audio task, perhaps already complete.
            if (_microphone is not null) return _microphoneHeard!.Task;
            if (AudioHardware.Disabled)
            {
                MicrophoneStatus = AudioHardware.DisabledStatus;
                return null;
            }
            try
            {
                using var devices = new MMDeviceEnumerator();
                var device = PcMicrophone.Select(devices, MicrophoneDeviceId);
                var capture = new WasapiCapture(device, true, 20);
                var heard = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                capture.DataAvailable += (_, e) =>
                {
                    // Empty buffers neither count as heard nor reach the encoder.
                    if (e.BytesRecorded == 0) return;
                    heard.TrySetResult();
                    // Copied out of the capture's buffer before it is passed on.
                    var copy = new byte[e.BytesRecorded];
                    Buffer.BlockCopy(e.Buffer, 0, copy, 0, e.BytesRecorded);
                    OnMicrophone(new CapturedAudioChunk(copy, capture.WaveFormat));
                };
                capture.StartRecording();
                (_microphone, _microphoneHeard) = (capture, heard);
                MicrophoneStatus = "microphone · " + device.FriendlyName;
                return heard.Task;
            }
            catch (Exception ex)
            {
                MicrophoneStatus = "microphone unavailable: " + ex.Message;
                return null;
            }
        }
    }

    private void OnMicrophone(CapturedAudioChunk chunk)
    {
        // Nothing is sent outside a transmit or while a message plays, so a message is never mixed
        // with the microphone.
        if (!_transmitting || _message is not null) return;
        float[] samples;
        lock (_mono)
        {
            _mono.Clear();
            // A format TryChannelZero can't read drops the chunk.
            if (!MonoResampler.TryChannelZero(chunk.Bytes, chunk.Format, _mono)) return;
            // Gain first, then a clamp to ±1: gain 2 turns 0.7 into 1.4, sent as 1.
            samples = _mono.Select(s => Math.Clamp(s * MicrophoneGain, -1f, 1f)).ToArray();
        }
        TxVisual.Push(samples, samples.Length, 1, chunk.Format.SampleRate);
        // The chunk keeps the capture's own sample rate, now as mono float.
        _tx.TryWrite(new CapturedAudioChunk(MemoryMarshal.AsBytes(samples.AsSpan()).ToArray(),
            WaveFormat.CreateIeeeFloatWaveFormat(chunk.Format.SampleRate, 1)));
    }

    private void OnTxPacket(byte[] opus)
    {
        // The sequence advances even when TrySend refuses the packet; only packets it accepts are
        // counted and timed.
        if (!_audio.TrySend(BinaryPacketCodec.Encode(new BinaryPacket(BinaryChannel.Tx, BinaryPacketKind.Opus,
                ++_txSequence, DateTime.UtcNow.Ticks, opus)))) return;
        Interlocked.Increment(ref _txPacketsSent);
        LastTxPacketUtc = DateTime.UtcNow;
    }

    /// <summary>
    /// Sends a recorded message (WAV) to the station as transmit audio in real time, after
    /// <paramref name="leadIn"/> of silence (which lets the station see audio arrive before it
    /// keys); <paramref name="finished"/> gets null at the end or the error.
    /// </summary>
    public void Start(string path, TimeSpan leadIn, Action<string?> finished)
    {
        // Any message already playing is cancelled first.
        Stop();
        var cancel = new CancellationTokenSource();
        _message = cancel;
        MicrophoneStatus = "sending " + Path.GetFileName(path);
        _ = Task.Run(async () =>
        {
            string? error = null;
            try
            {
                var samples = ReadMessage(path);
                // Lead-in in samples: half a second at 48 kHz is 24000.
                var silence = (int)(leadIn.TotalSeconds * OpusStreamEncoder.SampleRate);
                // Rounded up to whole frames, so a partly filled last frame is padded.
                var frames = (silence + samples.Length + OpusStreamEncoder.FrameSamples - 1) / OpusStreamEncoder.FrameSamples;
                // The new array starts zeroed, giving the leading silence and the tail padding.
                var all = new float[frames * OpusStreamEncoder.FrameSamples];
                samples.CopyTo(all, silence);
                var clock = Stopwatch.StartNew();
                for (var frame = 0; frame < frames; frame++)
                {
                    // Frame n is due n×20 ms after the start by the stopwatch, so delays don't
                    // pile up and a late frame goes at once.
                    var due = TimeSpan.FromMilliseconds(frame * 20) - clock.Elapsed;
                    if (due > TimeSpan.Zero) await Task.Delay(due, cancel.Token);
                    // Catches a cancel when no delay was awaited.
                    cancel.Token.ThrowIfCancellationRequested();
                    var slice = all.AsSpan(frame * OpusStreamEncoder.FrameSamples, OpusStreamEncoder.FrameSamples);
                    TxVisual.Push(slice.ToArray(), slice.Length, 1, OpusStreamEncoder.SampleRate);
                    _tx.TryWrite(new CapturedAudioChunk(MemoryMarshal.AsBytes(slice).ToArray(), Mono48k));
                }
            }
            catch (OperationCanceledException) { return; }
            catch (Exception ex) when (ex is IOException or FormatException or InvalidOperationException or ArgumentException)
            {
                error = ex.Message;
            }
            finally
            {
                // Only the run that still owns _message clears it and the status; a Stop or newer
                // Start has already replaced it, so a cancelled run leaves the status alone.
                if (Interlocked.CompareExchange(ref _message, null, cancel) == cancel) MicrophoneStatus = "microphone off";
            }
            // Runs on completion or on a caught error, never after a cancel.
            finished(error);
        });
    }

    /// <summary>
    /// Takes and cancels the message in one step, so only one caller cancels it.
    /// </summary>
    public void Stop() => Interlocked.Exchange(ref _message, null)?.Cancel();

    /// <summary>Channel 0 of a WAV file at 48 kHz.</summary>
    private static float[] ReadMessage(string path)
    {
        using var reader = new WaveFileReader(path);
        // The data length in bytes; the whole file is read in one call.
        var bytes = new byte[reader.Length];
        var read = reader.Read(bytes, 0, bytes.Length);
        var mono = new List<float>();
        if (!MonoResampler.TryChannelZero(bytes[..read], reader.WaveFormat, mono))
            throw new FormatException("The message's audio format can't be read.");
        // At the encoder's rate the samples need no resampling.
        if (reader.WaveFormat.SampleRate == OpusStreamEncoder.SampleRate) return mono.ToArray();
        var resampled = new List<float>();
        new MonoResampler(reader.WaveFormat.SampleRate, OpusStreamEncoder.SampleRate).Process(CollectionsMarshal.AsSpan(mono), resampled);
        return resampled.ToArray();
    }

    public async ValueTask DisposeAsync()
    {
        Stop();
        StopTransmit();
        lock (_gate) CloseSpeaker();
        // Handlers are detached before the legs close, so no packet reaches the disposed decoder.
        _audio.PacketReceived -= OnAudioPacket;
        _scope.PacketReceived -= OnScopePacket;
        await _audio.DisposeAsync();
        await _scope.DisposeAsync();
        _rx.Dispose();
        _tx.Dispose();
        AudioStatus = "not connected";
    }
}
