using FT710Remote.Cat;
using FT710Remote.Cw;
using FT710Remote.Radio;
using FT710Remote.ViewModels;

namespace FT710Remote.Tests.Cw;

/// <summary>Timed against the clock, so run alone, after the other tests.</summary>
[CollectionDefinition("CW timing", DisableParallelization = true)]
public class CwTimingCollection;

[Collection("CW timing")]
public class CwKeyingTests
{
    [Fact]
    public async Task KeyboardTextIsKeyedOnTheRadioInMorseTimingUntilStopped()
    {
        var radio = new RadioService();
        radio.Connect(mock: true);
        radio.SetMode("CW");
        var keyed = radio.CwKeyingMockForTesting!.CwKeyEvents;
        var keyboard = new CwKeyboardViewModel(radio, () => null, null, null, new CwKeyingPortPreferences())
            { SidetoneEnabled = false, Wpm = 20 };
        keyed.Clear();

        Assert.True(await keyboard.SendTextAsync("TEST"));
        // In 60 ms units: T, E, S, T down; one unit inside S, three between letters. A busy machine
        // wakes late now and then, so each length is told short or long, and the whole text takes
        // its 21 units or somewhat more.
        var (downs, gaps) = Units(keyed.ToArray(), 60);
        Assert.Equal([3, 1, 1, 1, 1, 3], downs);
        Assert.Equal([3, 3, 1, 1, 3], gaps);
        Assert.InRange((keyed.Last().At - keyed.First().At).TotalMilliseconds / 60, 20.5, 26);

        keyed.Clear();
        var sending = keyboard.SendTextAsync("CQ CQ CQ DE K1ABC");
        // Stopped once the second element of the first C is down: key up last, nothing after.
        while (keyed.Count(e => e.Down) < 2) Thread.Sleep(1);
        keyboard.Stop();
        Assert.False(await sending);
        Assert.Equal("STOPPED", keyboard.Status);
        var stoppedAt = keyed.Count;
        Thread.Sleep(200);
        Assert.Equal(stoppedAt, keyed.Count);
        Assert.False(keyed.Last().Down);
        Assert.InRange(keyed.Count(e => e.Down), 2, 3);
        radio.Disconnect();
    }

    [Fact]
    public async Task KeyboardCwsFirstElementIsWholeWhenTheRadioIsSlowToKey()
    {
        var radio = new RadioService();
        radio.Connect(mock: true);
        radio.SetMode("CW");
        var keyed = radio.CwKeyingMockForTesting!.CwKeyEvents;
        var keyboard = new CwKeyboardViewModel(radio, () => null, null, null, new CwKeyingPortPreferences())
            { SidetoneEnabled = false, Wpm = 20 };
        // A VFO change holds the radio's CAT for 60 ms after its SV; as the text starts.
        var commands = radio.MockForTesting!.CommandLog;
        commands.Clear();
        keyed.Clear();
        var busy = Task.Run(() => radio.SetActiveVfo('b'));
        Assert.True(SpinWait.SpinUntil(() => commands.Contains("SV;"), 5000));

        Assert.True(await keyboard.SendTextAsync("E"));
        await busy;
        // The dit is timed from its own key-down, not from the start of the send.
        var events = keyed.ToArray();
        Assert.Equal([true, false], events[..2].Select(e => e.Down));
        var dit = (events[1].At - events[0].At).TotalMilliseconds;
        Assert.True(dit >= 60 * 0.9, $"the first dit lasted {dit:0} ms");
        radio.Disconnect();
    }

    [Fact]
    public async Task KeyboardRefusesWhileTheRadioIsNotInCw()
    {
        var radio = new RadioService();
        radio.Connect(mock: true);
        radio.SetMode("USB");
        var keyboard = new CwKeyboardViewModel(radio, () => null, null, null, null);
        keyboard.ObserveRadioState();
        Assert.False(keyboard.CanSend);
        Assert.Equal("RADIO NOT IN CW", keyboard.Status);
        Assert.False(await keyboard.SendTextAsync("TEST"));
        radio.Disconnect();
    }

    [Theory]
    // The mode goes by name: theory data of the program's own enums is not discovered now that
    // the program is an executable.
    [InlineData(nameof(PaddleMode.IambicB), new double[] { 0, 60, 120, 300, 360, 420 })]
    [InlineData(nameof(PaddleMode.IambicA), new double[] { 0, 60, 120, 300 })]
    public void SqueezedPaddlesAlternateAndOnlyIambicBAddsTheLatchedElement(string modeName, double[] changes)
    {
        var mode = Enum.Parse<PaddleMode>(modeName);
        // Both paddles squeezed at 0 and released during the dah, at 20 WPM (60 ms dits).
        var events = Keyer(mode, (0, true, true), (150, false, false));
        Assert.Equal(changes, events.Select(e => e.At));
        Assert.Equal(changes.Select((_, i) => i % 2 == 0), events.Select(e => e.Down));
    }

    [Fact]
    public async Task TheKeyGoesUpEvenWhenTheSidetoneFailsToStop()
    {
        var keyed = new List<bool>();
        var transmitter = new MorseTransmitter(keyed.Add, new LostSpeaker(), (_, _) => Task.CompletedTask);

        await Assert.ThrowsAsync<InvalidOperationException>(() => transmitter.SendAsync("E", 20, true, 600, 0.5f, CancellationToken.None));
        Assert.Equal([true, false], keyed);
    }

    /// <summary>A sidetone whose speaker went away while it sounded.</summary>
    private sealed class LostSpeaker : ICwSidetone
    {
        public void Start(int pitchHz, float volume) { }
        public void SetTone(bool on) { }
        public void Stop() => throw new InvalidOperationException("The speaker was removed.");
        public void Dispose() { }
    }

    [Fact]
    public void StraightKeyFollowsThePaddleContact()
    {
        var events = Keyer(PaddleMode.Straight, (10, true, false), (95, false, false), (130, false, true), (170, false, false));
        Assert.Equal([(true, 10.0), (false, 95), (true, 130), (false, 170)], events);
    }

    /// <summary>Drives the keyer through 1 s on a 1 ms clock, as its runner's thread does.</summary>
    private static List<(bool Down, double At)> Keyer(PaddleMode mode, params (double At, bool Dit, bool Dah)[] inputs)
    {
        var events = new List<(bool Down, double At)>();
        var keyer = new PaddleKeyer((down, at) => events.Add((down, at))) { Mode = mode, Wpm = 20 };
        for (double now = 0; now < 1000; now++)
        {
            foreach (var input in inputs.Where(i => i.At == now)) keyer.SetPaddles(input.Dit, input.Dah, now);
            keyer.Advance(now);
        }
        return events;
    }

    /// <summary>Key-down and key-up lengths between key changes: 1 for under two units, else 3.</summary>
    private static (List<int> Downs, List<int> Gaps) Units((DateTimeOffset At, bool Down)[] events, double unitMs)
    {
        var downs = new List<int>();
        var gaps = new List<int>();
        DateTimeOffset? downAt = null, upAt = null;
        foreach (var (at, down) in events)
        {
            if (down && downAt is null)
            {
                if (upAt is { } up) gaps.Add((at - up).TotalMilliseconds / unitMs < 2 ? 1 : 3);
                downAt = at;
            }
            else if (!down && downAt is { } start)
            {
                downs.Add((at - start).TotalMilliseconds / unitMs < 2 ? 1 : 3);
                downAt = null;
                upAt = at;
            }
        }
        return (downs, gaps);
    }
}
