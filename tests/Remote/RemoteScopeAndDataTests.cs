/*
 * Checks the data that reaches a remote client over a direct pair. A `RemoteMediaSession` connects
 * the scope socket with the pairing session's token, and scope frames arrive through the client's
 * `ScopeFrame` event. Radio memories and menu writes and reads then go through the client and are
 * compared with the station's own CAT and radio state.
 */
using System.Collections.Concurrent;
using FT710Remote.Radio;
using FT710Remote.Remote;
using FT710Remote.Scope;

namespace FT710Remote.Tests.Remote;

public sealed class RemoteScopeAndDataTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("remote-scope-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public async Task ScopeFramesMemoriesAndMenusReachTheClient()
    {
        await using var pair = await DirectPair.StartAsync(_folder);
        var frames = new ConcurrentQueue<ScopeFrameData>();
        // The queue is subscribed before the media session connects, so the first frames are kept.
        pair.Client.ScopeFrame += frames.Enqueue;
        await using var media = new RemoteMediaSession(pair.Client, pair.Options, null);
        await media.ConnectAsync(pair.Session.SessionToken, CancellationToken.None);
        Assert.True(media.ScopeSocketConnected);

        Assert.True(SpinWait.SpinUntil(() => frames.Count >= 3, RemoteStation.Wait));
        var frame = frames.First();
        // The left edge, 6,980,000, is the 7,030,000 center less half of the 100,000 span.
        Assert.Equal((7_030_000L, 100_000L, (long?)6_980_000), (frame.CenterHz, frame.SpanHz, frame.WindowLeftHz));
        // The carrier at 7.031 MHz, 51% of the way across the bins.
        var strongest = Array.IndexOf(frame.Bins, frame.Bins.Max());
        // The carrier sits at (7,031,000 − 6,980,000) / 100,000 = 51% of the window. The strongest
        // bin must lie within two bins of that point.
        Assert.InRange(strongest, frame.Bins.Length * 51 / 100 - 2, frame.Bins.Length * 51 / 100 + 2);
        Assert.InRange(frame.Bins.Max(), 0.75f, 0.8f);

        pair.Station.Cat.MemoryChannels[1] = ("014250000+0000002" + "0000", "NET");
        // The read returns exactly one channel: number 1, 14.25 MHz, USB, named NET.
        Assert.Equal([new RadioMemoryChannel(1, 14_250_000, "USB", "NET")],
            await pair.Client.ReadRadioMemoriesAsync(CancellationToken.None));

        Assert.Equal("3", await pair.Client.WriteMenuAsync("020201", "3", CancellationToken.None));
        // Two keys are asked for, but only 020201 is checked. Its value is then confirmed on the
        // station's radio too.
        var menu = await pair.Client.ReadMenuAsync(["020201", "999999"], CancellationToken.None);
        Assert.Equal("3", Assert.Single(menu, item => item.Key == "020201").Value);
        Assert.Equal("3", pair.Station.Radio.ReadMenuValue("020201"));
    }
}
