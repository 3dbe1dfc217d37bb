/*
 * Covers two voice keyer helpers. One keeps or discards a finished recording against its message
 * slot. The other puts the radio back after a CQ message on a connected mock radio: PTT up and the
 * original modulation source.
 */
using FT710Remote.Cat;
using FT710Remote.Radio;
using FT710Remote.ViewModels;
using NAudio.Wave;

namespace FT710Remote.Tests.Audio;

public sealed class VoiceKeyerTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("cq-").FullName;
    private RadioService? _radio;

    public void Dispose()
    {
        _radio?.Disconnect();
        Directory.Delete(_folder, true);
    }

    /// <summary>
    /// Writes silent 48 kHz float mono of the given length. Only the duration matters, and Seconds
    /// reads it back.
    /// </summary>
    private string Wav(string name, double seconds)
    {
        var path = Path.Combine(_folder, name);
        using var writer = new WaveFileWriter(path, WaveFormat.CreateIeeeFloatWaveFormat(48_000, 1));
        writer.WriteSamples(new float[(int)(48_000 * seconds)], 0, (int)(48_000 * seconds));
        return path;
    }

    private static double Seconds(string path)
    {
        using var reader = new WaveFileReader(path);
        return reader.TotalTime.TotalSeconds;
    }

    [Fact]
    public void AFinishedRecordingReplacesItsSlotAndADiscardedOneLeavesIt()
    {
        var slot = Wav("cq1.wav", 0.5);

        var kept = Wav(Guid.NewGuid().ToString("N") + ".tmp.wav", 2);
        // With keep true, the temporary file replaces the slot: the temporary file is gone and the
        // slot is now 2 s long.
        Assert.True(VoiceKeyerViewModel.KeepRecording(kept, slot, keep: true));
        Assert.False(File.Exists(kept));
        Assert.Equal(2, Seconds(slot), 3);

        var failed = Wav(Guid.NewGuid().ToString("N") + ".tmp.wav", 1);
        // With keep false, the result is false, the temporary file is deleted, and the slot keeps
        // its 2 s recording.
        Assert.False(VoiceKeyerViewModel.KeepRecording(failed, slot, keep: false));
        Assert.False(File.Exists(failed));
        Assert.Equal(2, Seconds(slot), 3);
    }

    [Fact]
    public void AfterACqMessageThePttIsUpAndTheModSourceIsBack()
    {
        var mock = new MockTransport();
        _radio = new RadioService(mockTransportFactory: () => mock);
        Assert.True(_radio.Connect(mock: true).Connected);
        var mode = _radio.State.Mode;
        // What Play(transmit) does before the message goes out.
        var original = _radio.ReadModSource();
        Assert.True(_radio.SetModSource(1) && _radio.ReadModSource() == 1);
        _radio.SetPtt(true);

        // Owning the PTT, the release must unkey the radio and restore the modulation source saved
        // before keying.
        VoiceKeyerViewModel.ReleaseRadio(_radio, ownsPtt: true, original, mode, resumeMic: null);

        Assert.Equal("TX0;", mock.Command("TX;"));
        Assert.Equal(original, _radio.ReadModSource());
        // A release that does not own the PTT and passes "CW" as the mode throws
        // InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => VoiceKeyerViewModel.ReleaseRadio(_radio, false, 0, "CW", null));
    }
}
