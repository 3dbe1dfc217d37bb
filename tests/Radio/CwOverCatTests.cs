/*
 * Covers the CW features of RadioService on the simulated radio: playing the radio's CW memories,
 * keyer settings, and keying CW through the DTR and RTS lines of a separate serial port. Each
 * playback returns a handle, and stopping with a handle ends only the playback that handle
 * started. The keying test supplies a RecordingLine through the DtrKeyingTransport factory, so
 * each line change can be checked in order.
 */
using FT710Remote.Cat;
using FT710Remote.Radio;

namespace FT710Remote.Tests.Radio;

public class CwOverCatTests
{
    [Fact]
    public void RadioMemoryPlaysInCwOnlyAndTheWatchdogStopsOnlyItsOwnPlayback()
    {
        var radio = new RadioService();
        radio.Connect(mock: true);
        var simulated = radio.MockForTesting!;

        // The simulated radio starts in USB, so playback is refused until the mode is CW.
        Assert.False(radio.PlayCwMemory(0, 2));
        radio.SetMode("CW");
        Assert.True(radio.PlayCwMemory(0, 2, out var first));
        Assert.Equal("PLAY:0:2", simulated.LastCwPlayback);
        Assert.True(radio.State.CwMemoryPlaybackActive);

        radio.StopCwMemoryPlayback();
        Assert.True(radio.PlayCwMemory(1, 3, out var second));
        // The first playback's watchdog fires late: the newer playback goes on.
        Assert.False(radio.StopCwMemoryPlayback(first));
        Assert.Equal("PLAY:1:3", simulated.LastCwPlayback);
        // The stop carries the same first number as the playback it ends.
        Assert.True(radio.StopCwMemoryPlayback(second));
        Assert.Equal("STOP:1", simulated.LastCwPlayback);
        Assert.False(radio.State.CwMemoryPlaybackActive);
        radio.Disconnect();
    }

    [Fact]
    public void KeyerSettingsAreWrittenAndReadBackWithinTheirRanges()
    {
        var radio = new RadioService();
        radio.Connect(mock: true);

        radio.SetCwSpeed(28);
        // 75 wpm and, further down, 510 ms are rejected, so both writes are dropped and the
        // earlier values stay.
        radio.SetCwSpeed(75);
        radio.SetCwPitch(650);
        radio.SetCwDelay(500);
        radio.SetCwDelay(510);
        radio.SetCwKeyerType(3);
        radio.SetCwBreakInEnabled(false);

        Assert.Equal((28, 650, 500, 3, false),
            (radio.State.CwSpeedWpm, radio.State.CwPitchHz, radio.State.CwDelayMs, radio.State.CwKeyerType, radio.State.CwBreakInEnabled));
        Assert.Contains("SD08;", radio.MockForTesting!.CommandLog);
        radio.Disconnect();
    }

    [Fact]
    public void ComputerKeyingDrivesDtrAndRtsOfTheStandardPort()
    {
        var line = new RecordingLine();
        var radio = new RadioService((_, _) => new MockTransport(), port => new DtrKeyingTransport(port, _ => line),
            portDiscovery: () => []);
        radio.Connect("COM7", cwKeyingPort: "COM8");
        Assert.Equal("CW KEYING: COM8 READY", radio.ComputerCwKeyingStatus);

        radio.SetComputerCwPtt(true);
        radio.SetComputerCwKey(true);
        radio.SetComputerCwKey(false);
        radio.ReleaseComputerCwKey();
        // Opened with both lines low; then PTT, key down, key up, and the release of both.
        Assert.Equal(["RTS+", "DTR+", "DTR-", "DTR-", "RTS-"], line.Events.Skip(3));
        // The first three events come from opening the port, and none of them raises DTR, so
        // opening the port doesn't key the transmitter.
        Assert.DoesNotContain("DTR+", line.Events.Take(3));

        // The CAT port can't be the keying port too.
        radio.ConfigureComputerCwKeyingPort("COM7");
        Assert.Equal("CW KEYING PORT CONFLICTS WITH CAT", radio.ComputerCwKeyingStatus);
        // While the conflict stands, keying throws rather than acting on the line.
        Assert.Throws<InvalidOperationException>(() => radio.SetComputerCwKey(true));
        radio.Disconnect();
    }

    private sealed class RecordingLine : ICommLine
    {
        public List<string> Events { get; } = [];
        public void SetDtr(bool on) => Events.Add(on ? "DTR+" : "DTR-");
        public void SetRts(bool on) => Events.Add(on ? "RTS+" : "RTS-");
        public void Dispose() { }
    }
}
