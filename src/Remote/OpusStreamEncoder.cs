/*
 * Turns captured audio chunks into Opus packets. TryWrite takes channel 0, resamples it to 48 kHz
 * when needed, adds it to a pending list and encodes each whole 20 ms frame. It raises PacketReady
 * once per packet after leaving the lock. One lock guards the encoder, buffers, resampler and
 * quality, so Quality can change between chunks and later frames use the new bit rate.
 */
using System.Runtime.InteropServices;
using Concentus;
using Concentus.Enums;
using FT710Remote.Audio;
using FT710Remote.Infrastructure;

namespace FT710Remote.Remote;

/// <summary>
/// Captured audio to Opus: channel 0 of each chunk, at 48 kHz (resampled when the device runs at
/// another rate), cut into 20 ms frames, each encoded at the bit rate of <see cref="Quality"/> and
/// raised as one packet.
/// </summary>
internal sealed class OpusStreamEncoder : IDisposable
{
    internal const int SampleRate = 48_000;
    /// <summary>
    /// 48000 / 50 = 960 samples, which is one 20 ms frame.
    /// </summary>
    internal const int FrameSamples = SampleRate / 50;

    private readonly object _gate = new();
    private readonly IOpusEncoder _encoder;
    private readonly List<float> _mono = new();
    /// <summary>
    /// Holds samples left over from earlier chunks that do not yet fill a frame.
    /// </summary>
    private readonly List<float> _pending = new();
    /// <summary>
    /// Reused for every encode; each packet is copied out with ToArray so handlers get their own
    /// array.
    /// </summary>
    private readonly byte[] _packet = new byte[4000];
    private MonoResampler? _resampler;
    private int _resamplerRate;
    private RemoteAudioQuality _quality;

    public OpusStreamEncoder(RemoteAudioQuality quality)
    {
        _encoder = OpusCodecFactory.CreateEncoder(SampleRate, 1, OpusApplication.OPUS_APPLICATION_AUDIO);
        Quality = quality;
    }

    /// <summary>Names the stream in the timing trace.</summary>
    public string TraceName { get; init; } = "";

    public event Action<byte[]>? PacketReady;

    public RemoteAudioQuality Quality
    {
        get { lock (_gate) return _quality; }
        set
        {
            lock (_gate)
            {
                _quality = value;
                _encoder.Bitrate = RemoteAudioQualityInfo.Bitrate(value);
            }
            RemoteTimingTrace.Log("opus", $"{TraceName} quality {value}, {RemoteAudioQualityInfo.Bitrate(value)} bit/s");
        }
    }

    /// <summary>Takes one chunk; false when its format can't be read.</summary>
    public bool TryWrite(CapturedAudioChunk chunk)
    {
        var packets = new List<byte[]>();
        lock (_gate)
        {
            _mono.Clear();
            if (!MonoResampler.TryChannelZero(chunk.Bytes, chunk.Format, _mono)) return false;
            if (chunk.Format.SampleRate == SampleRate) _pending.AddRange(_mono);
            else
            {
                // The resampler is kept across chunks and rebuilt only when the input rate
                // changes.
                if (_resampler is null || _resamplerRate != chunk.Format.SampleRate)
                    (_resampler, _resamplerRate) = (new MonoResampler(chunk.Format.SampleRate, SampleRate), chunk.Format.SampleRate);
                _resampler.Process(CollectionsMarshal.AsSpan(_mono), _pending);
            }
            var frames = 0;
            // For example, 2000 pending samples give two frames (1920 samples), and the other 80
            // wait for the next chunk.
            while (_pending.Count - frames * FrameSamples >= FrameSamples)
            {
                var frame = CollectionsMarshal.AsSpan(_pending).Slice(frames++ * FrameSamples, FrameSamples);
                var length = _encoder.Encode(frame, FrameSamples, _packet, _packet.Length);
                packets.Add(_packet.AsSpan(0, length).ToArray());
            }
            // Consumed samples are removed once after the loop, so the frame offsets inside the
            // loop stay valid.
            _pending.RemoveRange(0, frames * FrameSamples);
        }
        // Handlers run outside the lock.
        foreach (var packet in packets) PacketReady?.Invoke(packet);
        return true;
    }

    public void Dispose()
    {
        lock (_gate) (_encoder as IDisposable)?.Dispose();
    }
}
