using FT710Remote.Propagation;
using FT710Remote.Stubs;
using FT710Remote.Tests.Logbook;

namespace FT710Remote.Tests.Propagation;

/// <summary>
/// The contour half of the feed builds System.Windows.Point values (WPF, which does not run
/// here); the solar half runs end to end.
/// </summary>
public sealed class PropagationFeedTests : IDisposable
{
    private readonly string _cache = Directory.CreateTempSubdirectory("propagation").FullName;

    public void Dispose() => Directory.Delete(_cache, recursive: true);

    [Fact]
    public async Task SolarDataIsFetchedCachedAndGradedIntoBandConditions()
    {
        var now = DateTime.UtcNow;
        using (var hamqsl = new HamQslServer())
        using (var feed = new PropagationFeed(new StandInRoute(new() { ["www.hamqsl.com"] = hamqsl.BaseAddress }), _cache, () => now))
        {
            await feed.RefreshSolarAsync(default);
            Assert.False(feed.Snapshot.SolarFailed);
            Assert.Equal(("152", "3", "UNSETTLD"), (feed.Snapshot.Solar!.SolarFlux, feed.Snapshot.Solar.KIndex, feed.Snapshot.Solar.GeomagField));
        }

        // A restart within the hour shows the cached conditions without asking the source again
        // (no source is reachable now).
        using var restarted = new PropagationFeed(new StandInRoute(new()), _cache, () => now.AddMinutes(20));
        await restarted.RefreshDueAsync(default);
        Assert.False(restarted.Snapshot.SolarFailed);
        var view = new PropagationViewModel();
        view.Update(restarted.Snapshot, now.AddMinutes(20));
        Assert.Equal("152", view.Sfi.Text);
        Assert.Equal(new[] { "80-40m", "30-20m", "17-15m", "12-10m" }, view.Bands.Select(b => b.Band));
        Assert.Equal((ConditionLevel.Good, ConditionLevel.Good), (view.Bands[0].Day.Level, view.Bands[0].Night.Level));
        Assert.Equal((ConditionLevel.Fair, ConditionLevel.Poor), (view.Bands[3].Day.Level, view.Bands[3].Night.Level));
    }
}
