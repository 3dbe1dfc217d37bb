/*
 * Last stage before the radio: every sample passes a per-channel 20 Hz high-pass and a soft
 * limiter above 0.85, then a raised-cosine fade. The fade rises over about 60 ms while transmit is
 * permitted and is zero otherwise, so the endpoint keeps receiving silent samples between
 * transmissions.
 */
using System.Diagnostics;
using System.Linq;
using NAudio.Dsp;
using NAudio.Wave;

namespace FT710Remote.Audio;

/// <summary>Keeps the WASAPI render endpoint alive and enforces PTT for microphone audio.</summary>
public sealed class TxOutputSampleProvider : ISampleProvider
{
    private readonly ISampleProvider _source;
    private readonly Func<double> _seconds;
    private readonly object _sync = new();
    private bool _transmitting, _vox;
    private double _opensAt;
    private float _fade;
    private readonly BiQuadFilter[] _dcBlock;
    private int _channel;

    public WaveFormat WaveFormat => _source.WaveFormat;

    public TxOutputSampleProvider(ISampleProvider source, Func<double>? seconds = null)
    {
        _source = source;
        _seconds = seconds ?? (() => Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency);
        _dcBlock = Enumerable.Range(0, WaveFormat.Channels)
            .Select(_ => BiQuadFilter.HighPassFilter(WaveFormat.SampleRate, 20, 0.707f))
            .ToArray();
    }

    public void SetState(bool transmitting, bool vox)
    {
        lock (_sync)
        {
            // A manual PTT press stamps the opening time and restarts the fade from zero;
            // releasing both PTT and VOX zeroes it immediately.
            if (transmitting && !_transmitting && !vox) { _opensAt = _seconds(); _fade = 0; }
            if (!transmitting && !vox) _fade = 0;
            _transmitting = transmitting;
            _vox = vox;
        }
    }

    public int Read(float[] buffer, int offset, int count)
    {
        var read = _source.Read(buffer, offset, count);
        lock (_sync)
        {
            var permit = _vox || (_transmitting && _seconds() >= _opensAt);
            // At 48000 Hz the step is 1/2880 per frame, so the fade reaches 1 after 2880 frames,
            // 60 ms.
            var step = 1f / Math.Max(1f, WaveFormat.SampleRate * 0.06f);
            for (var i = offset; i < offset + read; i++, _channel = (_channel + 1) % WaveFormat.Channels)
            {
                // The fade advances once per frame, at channel 0, so interleaved channels share
                // it; _channel carries across reads.
                if (_channel == 0) _fade = permit ? Math.Min(1, _fade + step) : 0;
                var v = float.IsFinite(buffer[i]) ? buffer[i] : 0;
                v = _dcBlock[_channel].Transform(v);
                if (!float.IsFinite(v)) v = 0;
                // Example: a=1 gives .85 + .13·(1 − e^(−1.154)) ≈ 0.939; outputs approach but
                // never exceed 0.98.
                var a = Math.Abs(v); if (a > .85f) v = MathF.Sign(v) * (.85f + .13f * (1 - MathF.Exp(-(a - .85f) / .13f)));
                // Gives 0 at fade 0, 0.5 at 0.5 and 1 at 1.
                var m = 0.5f - 0.5f * MathF.Cos(MathF.PI * _fade);
                buffer[i] = v * m;
            }
        }
        return read;
    }
}
