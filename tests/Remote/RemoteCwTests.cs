/*
 * Runs a directly paired station and client and checks that CW reaches the station's keyer. It
 * covers timed key events, text and radio memory playback. The test class joins the "CW timing"
 * collection, so xUnit does not run it in parallel with other tests in that collection. The steps
 * share one pair and one key-event list, which is cleared before each check.
 */
namespace FT710Remote.Tests.Remote;

/// <summary>Timed against the clock, so run with the other CW timing tests, alone.</summary>
[Collection("CW timing")]
public sealed class RemoteCwTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("remote-cw-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public async Task KeyEventsTextAndRadioMemoriesAreSentOnTheStationsRadio()
    {
        await using var pair = await DirectPair.StartAsync(_folder);
        var (station, client) = (pair.Station, pair.Client);
        station.Radio.SetMode("CW");
        // The client must first see CW mode and both CW capabilities; sending earlier could be
        // refused.
        Assert.True(SpinWait.SpinUntil(() => client.State is { Mode: "CW", SupportsCwText: true, SupportsCwMemoryPlayback: true }, RemoteStation.Wait));
        var keyed = station.Key.CwKeyEvents;
        keyed.Clear();

        // Sent in one go; keyed on the station's clock 100 ms later: down 120 ms, up 60, down 360.
        client.SendCwKey(1, 0, 0, true, false, 100);
        client.SendCwKey(1, 1, 120, false, false, 100);
        client.SendCwKey(1, 2, 180, true, false, 100);
        client.SendCwKey(1, 3, 540, false, false, 100);
        Assert.True(SpinWait.SpinUntil(() => keyed.Count >= 4, RemoteStation.Wait));
        var events = keyed.ToArray();
        Assert.Equal([true, false, true, false], events.Select(e => e.Down));
        var lengths = events.Zip(events.Skip(1), (a, b) => (b.At - a.At).TotalMilliseconds).ToArray();
        Assert.InRange(lengths[0], 100, 145);
        Assert.InRange(lengths[1], 40, 85);
        Assert.InRange(lengths[2], 335, 385);

        // The burst's hang time passes before the station takes text.
        Thread.Sleep(1200);
        keyed.Clear();
        Assert.True(await client.SendCwTextAsync("TEST", 30, TimeSpan.FromSeconds(2), CancellationToken.None));
        // In Morse, "TEST" is T (one dash), E (one dot), S (three dots) and T (one dash): six
        // key-downs. The last event must be key-up so the key is not left down.
        Assert.Equal(6, keyed.Count(e => e.Down));
        Assert.False(keyed.Last().Down);

        Assert.True(client.PlayCwMemory(0, 2));
        Assert.True(SpinWait.SpinUntil(() => station.Cat.LastCwPlayback == "PLAY:0:2" && client.State.CwMemoryPlaybackActive, RemoteStation.Wait));
        client.StopCwMemoryPlayback();
        // Stopping is checked both as the station's CAT command and as the client's playback flag
        // clearing.
        Assert.True(SpinWait.SpinUntil(() => station.Cat.LastCwPlayback == "STOP:0" && !client.CwMemoryPlaybackActive, RemoteStation.Wait));
    }
}
