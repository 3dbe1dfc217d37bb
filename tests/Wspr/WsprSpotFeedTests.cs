using FT710Remote.Stubs;
using FT710Remote.Tests.Logbook;
using FT710Remote.Wspr;

namespace FT710Remote.Tests.Wspr;

public sealed class WsprSpotFeedTests
{
    [Fact]
    public async Task WhoHeardMeComesFromTheDatabaseForMyCallAndWindow()
    {
        using var database = new WsprLiveServer();
        using var feed = new WsprSpotFeed(new StandInRoute(new() { ["db1.wspr.live"] = database.BaseAddress }));

        // The callsign is passed padded and in lower case, and the spots below still match it. The
        // 6 limits the spots to the last six hours.
        var (spots, fetched) = await feed.FetchAsync(" g4xyz ", 6, default);

        // Newest first; another station's spot and the one older than six hours are left out.
        Assert.Equal(new[] { "K1JT", "DL1ABC", "VK3DEF" }, spots.Select(s => s.Receiver));
        Assert.Equal(new[] { "20m", "20m", "40m" }, spots.Select(s => s.BandName));
        Assert.Equal((-21, 5580, 37, "FN20"), (spots[0].Snr, spots[0].DistanceKm, spots[0].PowerDbm, spots[0].ReceiverLocator));
        // The spot time is checked as a range around now rather than as a fixed value.
        Assert.InRange(spots[0].TimeUtc, DateTime.UtcNow.AddMinutes(-7), DateTime.UtcNow.AddMinutes(-5));
        Assert.NotNull(fetched);
    }
}
