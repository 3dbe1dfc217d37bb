using FT710Remote.Logbook;

namespace FT710Remote.Tests.Logbook;

public sealed class PrefixLocatorTests
{
    [Fact]
    public void APrefixGivesTheCountryZonesAndTheWayFromHome()
    {
        var japan = PrefixLocator.Locate("ja1abc")!;
        Assert.Equal(("Japan", 25, 45), (japan.Country, japan.CqZone, japan.ItuZone));
        // Portable in another country: the country prefix wins.
        Assert.Equal("France", PrefixLocator.Locate("F/K0ABC")!.Country);
        // A US call signed "/6" takes the 6-area zones, not its own prefix's.
        Assert.Equal((3, 6), PrefixLocator.Zones("W1ABC/6"));

        var home = MaidenheadLocator.ToCoordinates("IO91wm")!.Value;
        Assert.Equal("IO91wm", MaidenheadLocator.FromCoordinates(home.Lat, home.Lon, 6));
        var path = DistanceBearing.Between(home.Lat, home.Lon, japan.Lat, japan.Lon);
        Assert.Equal(("9,437 km / 5,864 mi", "32° NNE"), (path.DistanceText, path.BearingText));
    }
}
