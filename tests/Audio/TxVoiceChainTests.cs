/*
 * Feeds sine tones through the transmit voice chain. In SSB it checks the pass band, the cut of
 * low and high tones and the limiter's ceiling. Outside SSB it checks that samples pass unchanged
 * while the input peak is still measured.
 */
using FT710Remote.Audio;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace FT710Remote.Tests.Audio;

public class TxVoiceChainTests
{
    /// <summary>
    /// Renders one second at 48 kHz and takes the peak of the second half only, so that filter and
    /// limiter settling in the first half is not counted.
    /// </summary>
    private static float PeakOfLastHalf(double toneHz, bool ssb, double gain = 0.25)
    {
        var settings = new TxVoiceChainSettings { SsbActive = ssb, VoiceEnabled = true, FixedGainForTests = true };
        var tone = new SignalGenerator(48_000, 1) { Frequency = toneHz, Gain = gain, Type = SignalGeneratorType.Sin };
        var chain = new TxVoiceChain(tone, settings);
        var buffer = new float[48_000];
        Assert.Equal(buffer.Length, chain.Read(buffer, 0, buffer.Length));
        return buffer.Skip(buffer.Length / 2).Max(Math.Abs);
    }

    [Fact]
    public void SsbChainPassesSpeechBandCutsLowRumbleAndHighHissAndHoldsTheCeiling()
    {
        float voice = PeakOfLastHalf(1000, ssb: true);
        Assert.True(voice > 0.05f, $"1 kHz came out at {voice}");
        // 20 Hz must come out under a fifth of the 1 kHz peak, and 8 kHz under a tenth. A 1 kHz
        // tone at gain 4, sixteen times the normal 0.25, must stay at or below 0.85.
        Assert.True(PeakOfLastHalf(20, ssb: true) < voice / 5, "20 Hz is not cut by the low cut");
        Assert.True(PeakOfLastHalf(8000, ssb: true) < voice / 10, "8 kHz is not cut by the ceiling low-pass");
        Assert.True(PeakOfLastHalf(1000, ssb: true, gain: 4) <= 0.85f, "the limiter let a loud tone through");
    }

    [Fact]
    public void OutsideSsbTheSamplesPassUntouchedAndOnlyFeedTheMeters()
    {
        var settings = new TxVoiceChainSettings { SsbActive = false };
        var tone = new SignalGenerator(48_000, 1) { Frequency = 20, Gain = 0.5, Type = SignalGeneratorType.Sin };
        // A second generator with the same settings yields the expected samples, so equality shows
        // the chain changed nothing. The telemetry still reads the 0.5 input peak.
        var expected = new float[4800];
        new SignalGenerator(48_000, 1) { Frequency = 20, Gain = 0.5, Type = SignalGeneratorType.Sin }.Read(expected, 0, expected.Length);
        var buffer = new float[4800];
        new TxVoiceChain(tone, settings).Read(buffer, 0, buffer.Length);
        Assert.Equal(expected, buffer);
        Assert.InRange(settings.Telemetry.InputPeak, 0.49f, 0.5f);
    }

    [Fact]
    public void NonFloatSourceIsRefused()
    {
        var pcm = new Pcm16Source();
        // A 16-bit PCM source is refused when the chain is built, not when it is read.
        Assert.Throws<ArgumentException>(() => new TxVoiceChain(pcm, new TxVoiceChainSettings()));
    }

    private sealed class Pcm16Source : ISampleProvider
    {
        public WaveFormat WaveFormat { get; } = new(48_000, 16, 1);
        public int Read(float[] buffer, int offset, int count) => 0;
    }
}
