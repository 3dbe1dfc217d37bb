using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using FT710Remote.Radio;
using FT710Remote.Wspr;
using Color = System.Windows.Media.Color;

namespace FT710Remote.Logbook;

/// <summary>
/// The pure half of the Log globe: filtering a station's contacts, grouping them per
/// counterpart, locating them, and turning a group into a <see cref="WsprGlobe.Marker"/>.
/// No UI, no rendering.
/// </summary>
public static class LogbookGlobeModel
{
    // Band colours follow a fixed palette so a marker reads as the same band everywhere.
    // First match wins; anything unlisted falls back to a neutral grey.
    public static readonly IReadOnlyList<(string Band, Color Colour)> BandColours =
    [
        ("160m", Rgb(224, 92, 200)),   // magenta-pink
        ("80m",  Rgb(160, 108, 255)),  // purple
        ("60m",  Rgb(126, 108, 255)),  // indigo
        ("40m",  Rgb(70, 212, 70)),    // green
        ("30m",  Rgb(43, 191, 160)),   // teal
        ("20m",  Rgb(61, 126, 255)),   // blue
        ("17m",  Rgb(232, 208, 64)),   // yellow
        ("15m",  Rgb(240, 154, 62)),   // orange
        ("12m",  Rgb(255, 111, 145)),  // pink-coral
        ("10m",  Rgb(240, 69, 58)),    // red
        ("6m",   Rgb(232, 237, 240)),  // white
    ];

    /// <summary>The oldest moment the range includes — null means "no limit".</summary>
    public static DateTime? Since(LogGlobeRange range, DateTime nowUtc) => range switch
    {
        // Rolling, not "today" — a contact from 20 minutes ago shouldn't drop off because the
        // UTC day rolled over at 00:00.
        LogGlobeRange.LastHour => nowUtc.AddHours(-1),
        // "Today" is the UTC day.
        LogGlobeRange.Today => nowUtc.Date,
        // "This week" counts from Monday (UTC).
        LogGlobeRange.ThisWeek => nowUtc.Date.AddDays(-(((int)nowUtc.DayOfWeek + 6) % 7)),
        _ => null,
    };

    /// <summary>
    /// Where a contact is: its own coordinates if it carries them, else its locator centre,
    /// else its prefix. The flag is true when the position is approximate — marked as such
    /// on the contact, or the country's centre from the prefix.
    /// </summary>
    public static (double Lat, double Lon, bool Approximate)? Locate(LogEntry e)
    {
        if (e.Lat is { } lat && e.Lon is { } lon)
            return (lat, lon, e.LocationApprox == true);
        // A locator position counts as exact, while a prefix position is always flagged
        // approximate.
        if (MaidenheadLocator.ToCoordinates(e.Grid) is var (gla, glo))
            return (gla, glo, false);
        if (PrefixLocator.Locate(e.Call) is { } p)
            return (p.Lat, p.Lon, true);
        return null;
    }

    /// <summary>The visible contacts in the selected band and period, one station per counterpart.</summary>
    public static IReadOnlyList<LogGlobeStation> Stations(
        IEnumerable<LogEntry> entries, LogGlobeRange range, string band,
        DateTime nowUtc, (double Lat, double Lon)? home)
    {
        var since = Since(range, nowUtc);
        var stations = new List<LogGlobeStation>();

        var visible = entries
            .Where(e => !since.HasValue || e.Utc >= since.Value)
            .Where(e => band == "All" || BandName(e.FrequencyHz) == band)
            .GroupBy(e => e.Call.Trim().ToUpperInvariant());

        foreach (var group in visible)
        {
            // The marker's label, call and band colour come from the newest contact, even when the
            // position comes from an older one.
            var latest = group.OrderByDescending(e => e.Utc).First();
            // Prefer entries with their own coordinates or a valid locator, newest first, so a
            // prefix-only guess is used only when no entry in the group can do better.
            var located = group
                .OrderByDescending(e => e.Lat.HasValue || MaidenheadLocator.IsValid(e.Grid))
                .ThenByDescending(e => e.Utc)
                .Select(e => (Entry: e, Position: Locate(e)))
                .FirstOrDefault(x => x.Position.HasValue);
            // A counterpart with no locatable entry at all is dropped, so it appears neither on
            // the globe nor in the summary counts.
            if (located.Position is not var (lat, lon, approximate))
                continue;

            // Country falls back from the newest contact, to any contact in the group, to the
            // prefix, then to empty; Summary leaves empty countries out of its count.
            var country = latest.Country
                ?? group.Select(e => e.Country).FirstOrDefault(c => c is not null)
                ?? PrefixLocator.Locate(latest.Call)?.Country
                ?? "";

            // Distance: use the one the contact carries; otherwise work it from the home locator.
            var distance = latest.DistanceKm ?? located.Entry.DistanceKm ?? (home is var (hla, hlo)
                ? (double?)DistanceBearing.Between(hla, hlo, lat, lon).Kilometres : null);

            stations.Add(new LogGlobeStation(latest, group.Count(), lat, lon, approximate, country, distance));
        }
        return stations;
    }

    // Counter-box summary: "12 QSO · 8 stations · 3 countries · best DX …". Built from the
    // same station list the markers come from, so the numbers can never disagree with the
    // globe — and countries are counted only when they're actually known.
    public static string Summary(IReadOnlyList<LogGlobeStation> stations)
    {
        if (stations.Count == 0)
            return "No contacts in this period.";

        var qsos = stations.Sum(s => s.Qsos);
        // Countries are compared case-insensitively, so "Germany" and "GERMANY" count once.
        var countries = stations.Select(s => s.Country).Where(c => c.Length > 0)
            .Distinct(System.StringComparer.OrdinalIgnoreCase).Count();
        // Stations without a distance are excluded, so best DX is absent when none has one.
        var bestDx = stations.Where(s => s.DistanceKm is not null).MaxBy(s => s.DistanceKm);

        var summary = $"{qsos:N0} QSO{(qsos == 1 ? "" : "s")} · {stations.Count:N0} station{(stations.Count == 1 ? "" : "s")}";
        if (countries > 0) summary += $" · {countries} countr{(countries == 1 ? "y" : "ies")}";
        if (bestDx is not null) summary += $" · best DX {bestDx.Latest.Call} {bestDx.DistanceKm:N0} km";
        return summary;
    }

    /// <summary>Band name for a frequency — reuses the store's band plan.</summary>
    public static string BandName(long hz) => LogStore.BandOf(hz).ToLowerInvariant();

    public static Color BandColour(long hz)
    {
        var name = BandName(hz);
        // The band name is lower-cased to match the palette keys, e.g. "20M" finds "20m".
        foreach (var (band, colour) in BandColours)
            if (band == name) return colour;
        return Rgb(135, 148, 155);
    }

    private static Color Rgb(byte r, byte g, byte b) => Color.FromRgb(r, g, b);

    /// <summary>The station as a globe marker: band colour, QSO count, and the band/mode/
    /// time/power label the popup shows.</summary>
    public static WsprGlobe.Marker ToMarker(LogGlobeStation s, DateTime? addedAt)
    {
        var l = s.Latest;
        var title = string.Join(" · ", new[] { l.Name, s.Country }.Where(x => !string.IsNullOrWhiteSpace(x)));

        // The "≈" prefix marks distances worked from an approximate position. 1000 km shows as
        // "1,000 km · 621 mi".
        var distance = s.DistanceKm is double km
            ? $"{(s.Approximate ? "≈ " : "")}{km:N0} km · {km * 0.621371:N0} mi" : "";

        // The RST part is shown when either report is present, e.g. "RST 59/" if only Sent is
        // filled.
        var sent = l.Sent.Length > 0 || l.Received.Length > 0 ? $"RST {l.Sent}/{l.Received}" : "";
        var info = string.Join("\n", new[]
        {
            title,
            $"{BandName(l.FrequencyHz)} {l.Mode} · {l.Utc.ToString("dd MMM yyyy HH:mm", CultureInfo.InvariantCulture)} UTC",
            string.Join(" · ", new[] { sent, distance }.Where(x => x.Length > 0)),
            s.Qsos > 1 ? $"{s.Qsos} QSOs in this period" : "",
        }.Where(x => x.Length > 0));

        return new WsprGlobe.Marker(
            Call: l.Call,
            Grid: l.Grid ?? "",
            Lat: s.Lat, Lon: s.Lon,
            PowerDbm: 0,
            Info: info,
            Spot: false,
            Distance: (int)(s.DistanceKm ?? 0),
            Color: BandColour(l.FrequencyHz),
            Inferred: s.Approximate,
            Added: addedAt);
    }
}
