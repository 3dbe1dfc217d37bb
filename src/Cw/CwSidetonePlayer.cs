using FT710Remote.Audio;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace FT710Remote.Cw;

/// <summary>
/// The local CW sidetone: a sine at the CW pitch on the chosen PC speaker, keyed with 5 ms
/// raised-cosine edges so it does not click. The output opens on Start and closes on Stop.
/// </summary>
public sealed class CwSidetonePlayer : ICwSidetone
{
    private readonly Func<string?> _speakerId;
    private readonly object _gate = new();
    private WasapiOut? _out;
    private Tone? _tone;

    public CwSidetonePlayer(Func<string?> speakerId) => _speakerId = speakerId;

    /// <summary>Why the last Start opened no output, or null.</summary>
    public string? LastError { get; private set; }

    public void Start(int pitchHz, float volume)
    {
        lock (_gate)
        {
            if (_tone is not null) { _tone.Set(pitchHz, volume); return; }
            if (AudioHardware.Disabled) return;
            try
            {
                using var devices = new MMDeviceEnumerator();
                var speaker = AudioDeviceCatalog.Select(devices, DataFlow.Render, _speakerId(), name => !AudioDeviceCatalog.IsRadioUsb(name));
                var mix = speaker.AudioClient.MixFormat;
                var tone = new Tone(WaveFormat.CreateIeeeFloatWaveFormat(mix.SampleRate, mix.Channels));
                tone.Set(pitchHz, volume);
                // 30 ms of buffering keeps the tone close to the key.
                _out = new WasapiOut(speaker, AudioClientShareMode.Shared, true, 30);
                _out.Init(tone);
                _out.Play();
                _tone = tone;
                LastError = null;
            }
            catch (Exception ex)
            {
                // No sidetone is no reason to stop keying.
                _out?.Dispose();
                _out = null;
                LastError = ex.Message;
            }
        }
    }

    public void SetTone(bool on)
    {
        lock (_gate) _tone?.Key(on);
    }

    public void Stop()
    {
        lock (_gate)
        {
            _out?.Dispose();
            _out = null;
            _tone = null;
        }
    }

    public void Dispose() => Stop();

    /// <summary>A keyed sine on every channel.</summary>
    private sealed class Tone(WaveFormat format) : ISampleProvider
    {
        private volatile bool _on;
        private double _phase, _step, _gain, _ramp;
        private float _volume;

        public WaveFormat WaveFormat { get; } = format;

        public void Set(int pitchHz, float volume)
        {
            _step = 2 * Math.PI * pitchHz / WaveFormat.SampleRate;
            _volume = Math.Clamp(volume, 0f, 1f);
            _ramp = 1.0 / (0.005 * WaveFormat.SampleRate);
        }

        public void Key(bool on) => _on = on;

        public int Read(float[] buffer, int offset, int count)
        {
            var channels = WaveFormat.Channels;
            for (var i = 0; i + channels <= count; i += channels)
            {
                _gain = Math.Clamp(_gain + (_on ? _ramp : -_ramp), 0, 1);
                var shaped = 0.5 - 0.5 * Math.Cos(Math.PI * _gain);
                var sample = (float)(Math.Sin(_phase) * shaped * _volume);
                _phase = (_phase + _step) % (2 * Math.PI);
                for (var c = 0; c < channels; c++) buffer[offset + i + c] = sample;
            }
            return count;
        }
    }
}
