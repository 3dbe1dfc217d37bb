using FT710Remote.Cw;
using NAudio.Wave;

namespace FT710Remote.Audio;

/// <summary>
/// Streaming mono resampler for recordings: the CW decoder's Kaiser-windowed sinc resampler
/// (<see cref="CwDecimator"/>), whose output rate is its 4 kHz model rate times the slow-down
/// factor, set here so that the product is the wanted rate.
/// </summary>
public sealed class MonoResampler
{
    private readonly CwDecimator _decimator;

    public MonoResampler(int inputRate, int outputRate) =>
        _decimator = new CwDecimator(inputRate, outputRate / (double)NeuralCwFeatures.Rate);

    /// <summary>Appends the resampled samples; chunks may be of any size.</summary>
    public void Process(ReadOnlySpan<float> input, List<float> output) => _decimator.Process(input, output);

    /// <summary>
    /// Appends channel 0 of a captured chunk as float samples. False when the format is not one
    /// NAudio converts (PCM 8/16/24/32-bit or IEEE float, plain or extensible).
    /// </summary>
    public static bool TryChannelZero(byte[] bytes, WaveFormat format, List<float> mono)
    {
        ISampleProvider samples;
        try { samples = new RawSourceWaveStream(bytes, 0, bytes.Length, format).ToSampleProvider(); }
        catch (ArgumentException) { return false; }
        var channels = format.Channels;
        var buffer = new float[channels * 1024];
        int read;
        while ((read = samples.Read(buffer, 0, buffer.Length)) > 0)
            for (var i = 0; i + channels <= read; i += channels)
                mono.Add(buffer[i]);
        return true;
    }
}
