/*
 * Builds a small log in which one station appears twice with different case. It checks that
 * Stations filters by period and band, groups contacts per station, and places each one by its
 * grid, its stored position or its country. It also checks the one-line summary.
 */
using FT710Remote.Logbook;
using FT710Remote.Radio;

namespace FT710Remote.Tests.Logbook;

public sealed class LogbookGlobeModelTests
{
    [Fact]
    public void TheLogIsFilteredByBandAndPeriodAndPlacedOnePointPerStation()
    {
        var now = new DateTime(2025, 3, 12, 15, 0, 0, DateTimeKind.Utc); // a Wednesday
        var log = new[]
        {
            new LogEntry(now.AddMinutes(-30), "JA1ABC", 14_025_000, "CW", "599", "579", null, Grid: "PM95"),
            new LogEntry(now.AddDays(-1), "ja1abc", 14_030_000, "CW", "599", "599", null),
            new LogEntry(now.AddHours(-3), "G4XYZ", 7_074_000, "DATA-U", "-10", "-12", null, Country: "England", Lat: 51.5, Lon: -0.1, DistanceKm: 900),
            new LogEntry(now.AddDays(-10), "DL1ABC", 14_200_000, "USB", "59", "59", null),
        };
        var home = (52.2, 0.1);

        // Today drops yesterday's JA contact, and the 20m filter drops G4XYZ on 40m.
        var today20m = LogbookGlobeModel.Stations(log, LogGlobeRange.Today, "20m", now, home);
        var ja = Assert.Single(today20m);
        Assert.Equal((1, false), (ja.Qsos, ja.Approximate));
        // The PM95 grid places the station at the square's centre, 35.5 north and 139.0 east.
        Assert.Equal((35.5, 139.0), (Math.Round(ja.Lat, 1), Math.Round(ja.Lon, 1)));
        Assert.InRange(ja.DistanceKm!.Value, 9000, 9600);

        var thisWeek = LogbookGlobeModel.Stations(log, LogGlobeRange.ThisWeek, "All", now, home);
        // The week takes yesterday and three hours ago but not ten days back. The two JA contacts
        // merge without regard to case, with the most recent first.
        Assert.Equal(new[] { ("JA1ABC", 2), ("G4XYZ", 1) }, thisWeek.Select(s => (s.Latest.Call, s.Qsos)));

        // With no grid or position of its own, a call is placed at its country, marked approximate.
        var all = LogbookGlobeModel.Stations(log, LogGlobeRange.All, "All", now, home);
        var dl = all.Single(s => s.Latest.Call == "DL1ABC");
        Assert.Equal((true, "Fed. Rep. of Germany"), (dl.Approximate, dl.Country));
        // Four contacts make three stations in three countries, and JA1ABC is the farthest.
        Assert.StartsWith("4 QSOs · 3 stations · 3 countries · best DX JA1ABC", LogbookGlobeModel.Summary(all));
    }
}
