/*
 * Pushes the same captured radio audio to the CW contribution recorder and to the visual source.
 * It then checks the recorded part's format, length and peak, and what the visual source returns
 * before and after Clear.
 */
using System.Runtime.InteropServices;
using FT710Remote.Audio;
using FT710Remote.Cluster;
using FT710Remote.Contrib;
using NAudio.Wave;

namespace FT710Remote.Tests.Audio;

public sealed class RxAudioFanOutTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("rx-fanout-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public void CapturedChunksReachTheContributionRecorderAndTheVisualSource()
    {
        var radio = new CwContributionRadioSnapshot(true, false, 7_030_000, "CW", 500, 5, 0, 0, 0, 600, "local");
        var recorder = new CwContributionRecorder(_folder, "test", () => false);
        recorder.Start(radio, "c1-test", "classic", "");
        var visual = new AudioVisualSource();
        // The radio codec's stereo float capture: a 600 Hz tone on the left, silence on the right.
        var format = WaveFormat.CreateIeeeFloatWaveFormat(48_000, 2);
        // 9600 floats are 4800 stereo frames, which is 100 ms at 48 kHz. 210 chunks therefore make
        // 21 s. Only even indices (left) are written, so the right channel stays zero.
        var frames = new float[9_600];
        for (var chunk = 0; chunk < 210; chunk++)
        {
            for (var i = 0; i < frames.Length; i += 2)
                frames[i] = 0.5f * MathF.Sin(2 * MathF.PI * 600 * (chunk * 4_800 + i / 2) / 48_000f);
            var captured = new CapturedAudioChunk(MemoryMarshal.AsBytes(frames.AsSpan()).ToArray(), format);
            recorder.AcceptAudio(captured);
            visual.Push(frames, frames.Length, format.Channels, format.SampleRate);
        }

        var part = Assert.Single(recorder.Stop(radio, Array.Empty<DxSpot>(), "", "stopped"));
        using (var wave = new WaveFileReader(part.WavePath))
        {
            // The recorder writes 8 kHz 16-bit mono whatever the input format, and keeps the 48
            // kHz input rate in the metadata. 21 s of input must give between 20.9 and 21.0 s of
            // file.
            Assert.Equal(new WaveFormat(8_000, 16, 1), wave.WaveFormat);
            Assert.InRange(wave.TotalTime.TotalSeconds, 20.9, 21.0);
        }
        Assert.Equal(48_000, part.Metadata.InputSampleRate);
        // The peak stays near the tone's 0.5 amplitude after conversion.
        Assert.InRange(part.Metadata.PeakLevel, 0.48, 0.52);

        var latest = new float[4_800];
        // ReadLatest returns 48000 while audio is held and 0 after Clear.
        Assert.Equal(48_000, visual.ReadLatest(latest, latest.Length));
        Assert.InRange(latest.Max(), 0.49f, 0.5f);
        visual.Clear();
        Assert.Equal(0, visual.ReadLatest(latest, latest.Length));
    }
}
