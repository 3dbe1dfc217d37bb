/*
 * Builds by hand the TX render chain: microphone buffer, gain, voice chain, stereo, PTT/VOX gate
 * and tap. It feeds a 1 kHz tone through and checks when voice reaches the radio, the fade-in
 * after keying, and that the tap shows what is sent.
 */
using System.Runtime.InteropServices;
using FT710Remote.Audio;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace FT710Remote.Tests.Audio;

public class TxMicrophonePathTests
{
    [Fact]
    public void MicrophoneAudioReachesTheRadioOnlyWhileKeyedAndFadesIn()
    {
        // TxAudioBridge's render chain: mic buffer → gain → voice chain → stereo → PTT/VOX gate → tap.
        var mic = new BufferedWaveProvider(WaveFormat.CreateIeeeFloatWaveFormat(48_000, 1)) { ReadFully = true };
        var tone = new SignalGenerator(48_000, 1) { Frequency = 1_000, Gain = 0.25 };
        var settings = new TxVoiceChainSettings { SsbActive = true, VoiceEnabled = true, FixedGainForTests = true };
        ISampleProvider chain = new VolumeSampleProvider(mic.ToSampleProvider()) { Volume = 1f };
        chain = new MonoToStereoSampleProvider(new TxVoiceChain(chain, settings));
        var gate = new TxOutputSampleProvider(chain, () => 0);
        var visual = new AudioVisualSource();
        var radio = new AudioTap(gate, visual);
        // 9600 floats are 4800 stereo frames, which is 100 ms at 48 kHz.
        var block = new float[9_600]; // 100 ms of stereo

        // Each call adds 4800 mono samples (100 ms) of tone to the microphone buffer, then reads
        // exactly one stereo block through the tap.
        float[] Render()
        {
            var speech = new float[4_800];
            tone.Read(speech, 0, speech.Length);
            mic.AddSamples(MemoryMarshal.AsBytes(speech.AsSpan()).ToArray(), 0, speech.Length * 4);
            Assert.Equal(block.Length, radio.Read(block, 0, block.Length));
            return block;
        }

        // Before any SetState, the gate passes only exact zeros.
        Assert.All(Render(), sample => Assert.Equal(0f, sample));

        gate.SetState(transmitting: true, vox: false);
        var keyed = Render();
        Assert.True(Math.Abs(keyed[0]) < 0.001f, "PTT did not start from silence");
        // 2880 floats are 1440 frames, which is 30 ms. The first 30 ms after keying must peak
        // lower than the last 30 ms.
        Assert.True(keyed[..2_880].Max(Math.Abs) < keyed[^2_880..].Max(Math.Abs), "the 60 ms fade-in is missing");
        Assert.True(keyed[^2_880..].Max(Math.Abs) > 0.1f);
        Assert.Equal(keyed[^2], keyed[^1]); // both channels carry the voice
        var shown = new float[4_800];
        Assert.Equal(48_000, visual.ReadLatest(shown, shown.Length));
        // The tap copies what goes to the radio into the visual source, so its newest sample
        // equals the block's last one.
        Assert.Equal(keyed[^2], shown[^1]);

        gate.SetState(transmitting: false, vox: false);
        // Unkeying gives exact zeros in the very next block.
        Assert.All(Render(), sample => Assert.Equal(0f, sample));

        gate.SetState(transmitting: false, vox: true);
        // VOX alone, with PTT up, opens the gate.
        Assert.True(Render()[^2_880..].Max(Math.Abs) > 0.1f, "VOX does not pass the voice");
    }
}
