using System.Runtime.InteropServices;
using Concentus;
using FT710Remote.Audio;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace FT710Remote.Remote;

/// <summary>
/// Opus packets to sound: each packet is decoded (48 kHz mono) into an <see cref="AdaptivePlaybackQueue"/>,
/// which rides out the clock difference between the far end and the device here. An owned sink
/// plays the queue itself on the radio's USB audio input (the FT-710 codec, as TX audio); a sink
/// that is not owned only fills the queue, and its owner plays it where it wants.
/// </summary>
internal sealed class OpusPlaybackSink : IDisposable
{
    private static readonly WaveFormat Format = WaveFormat.CreateIeeeFloatWaveFormat(OpusStreamEncoder.SampleRate, 1);

    private readonly bool _owned;
    private readonly object _gate = new();
    private readonly IOpusDecoder _decoder = OpusCodecFactory.CreateDecoder(OpusStreamEncoder.SampleRate, 1);
    private readonly float[] _pcm = new float[OpusStreamEncoder.SampleRate / 1000 * 120];
    private readonly BufferedWaveProvider _buffer = new(Format)
    {
        ReadFully = true, DiscardOnBufferOverflow = true, BufferDuration = TimeSpan.FromSeconds(1),
    };
    private uint _lastSequence;
    private bool _started, _heard;
    private WasapiOut? _out;
    private MMDevice? _device;

    /// <param name="owned">Whether the sink plays its queue on the radio's USB audio input itself.</param>
    public OpusPlaybackSink(bool owned)
    {
        _owned = owned;
        Queue = new AdaptivePlaybackQueue(_buffer, QueueTrace);
    }

    /// <summary>The queue depth and dry-outs as the output reads it.</summary>
    public AudioLatencyTrace QueueTrace { get; } = new("remote audio queue");

    /// <summary>The decoded audio, for the output to read.</summary>
    internal AdaptivePlaybackQueue Queue { get; }

    /// <summary>Each decoded frame, 48 kHz mono, as it is queued.</summary>
    internal event Action<float[], int>? Decoded;

    public DateTime LastPacketUtc { get; private set; }

    public bool IsRunning
    {
        get { lock (_gate) return _owned ? _out?.PlaybackState == PlaybackState.Playing : _started; }
    }

    /// <summary>Decodes one packet into the queue; a packet older than the last one is dropped.</summary>
    public void Push(uint sequence, ReadOnlySpan<byte> opus)
    {
        int samples;
        lock (_gate)
        {
            if (_heard && sequence <= _lastSequence) return;
            (_lastSequence, _heard) = (sequence, true);
            LastPacketUtc = DateTime.UtcNow;
            samples = _decoder.Decode(opus, _pcm, _pcm.Length, false);
            // The queue sheds a little of a packet now and then when it holds more than its reserve.
            var drop = Math.Min(samples, (int)(Queue.TakeDropMs() * OpusStreamEncoder.SampleRate / 1000));
            _buffer.AddSamples(MemoryMarshal.AsBytes(_pcm.AsSpan(drop, samples - drop)).ToArray(), 0, (samples - drop) * sizeof(float));
        }
        Decoded?.Invoke(_pcm, samples);
    }

    /// <summary>Starts the output unless it runs; true when it runs afterwards.</summary>
    public bool StartIfStopped()
    {
        lock (_gate)
        {
            if (_owned ? _out is not null : _started) return true;
            _buffer.ClearBuffer();
            if (!_owned) return _started = true;
            if (AudioHardware.Disabled) return false;
            try
            {
                var preferences = AudioDevicePreferences.Load();
                using var devices = new MMDeviceEnumerator();
                _device = AudioDeviceCatalog.SelectRadio(devices, DataFlow.Render, preferences.RadioOutputId,
                    preferences.RadioHardwareContainerId);
                var mix = _device.AudioClient.MixFormat;
                ISampleProvider source = Queue.ToSampleProvider();
                if (mix.SampleRate != Format.SampleRate) source = new WdlResamplingSampleProvider(source, mix.SampleRate);
                if (mix.Channels >= 2) source = new MonoToStereoSampleProvider(source);
                _out = new WasapiOut(_device, AudioClientShareMode.Shared, true, 40);
                _out.Init(source);
                _out.Play();
                return true;
            }
            catch (Exception)
            {
                CloseOutput();
                return false;
            }
        }
    }

    public void Stop()
    {
        lock (_gate)
        {
            CloseOutput();
            _started = _heard = false;
            _buffer.ClearBuffer();
            _decoder.ResetState();
        }
    }

    private void CloseOutput()
    {
        try { _out?.Stop(); } catch { /* the device may already be gone */ }
        _out?.Dispose();
        _out = null;
        _device?.Dispose();
        _device = null;
    }

    public void Dispose() => Stop();
}
