using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using System.Windows;

namespace FT710Remote.Propagation;

/// <summary>
/// One contour of the NOAA Maximum-Usable-Frequency map: the longitude/latitude line
/// (or lines) along which the MUF equals <see cref="Mhz"/>.
/// </summary>
public sealed record MufContour(double Mhz, IReadOnlyList<Point[]> Lines);

/// <summary>
/// One station measurement: an ionospheric sounder reporting the MUF it measured at a
/// given time, with the feed's confidence score when it has one.
/// </summary>
public sealed record IonosondeReading(
    string Name, double Latitude, double Longitude,
    double MufMhz, DateTime TimeUtc, double? Confidence);

/// <summary>
/// NOAA's Maximum-Usable-Frequency map: the constant-MUF contours plus the station
/// readings they are built on.
/// </summary>
public sealed record MufMapData(
    IReadOnlyList<MufContour> Contours,
    IReadOnlyList<IonosondeReading> Stations)
{
    /// <summary>
    /// The amateur band whose level in <see cref="BandLevels"/> lies within 0.35 MHz of
    /// <paramref name="mhz"/>; otherwise the frequency itself, formatted in MHz.
    /// </summary>
    public static string BandFor(double mhz)
    {
        // The first band within 0.35 MHz wins; no two levels are that close, so at most one can
        // match. For example 13.8 gives "20m" and 12 gives "12 MHz".
        foreach (var (level, band) in BandLevels)
            if (Math.Abs(level - mhz) < 0.35) return band;
        // Invariant culture keeps the decimal point regardless of the user's locale; one decimal
        // at most, so 12.34 shows as "12.3 MHz".
        return mhz.ToString("0.#", CultureInfo.InvariantCulture) + " MHz";
    }

    /// <summary>
    /// Parses <c>muf-map.json</c>: a GeoJSON feature collection whose features carry a
    /// <c>level-value</c> property and a LineString or MultiLineString geometry. Lines are
    /// grouped by level into one <see cref="MufContour"/> each, in ascending order; levels
    /// without any usable line are dropped.
    /// </summary>
    public static IReadOnlyList<MufContour> ParseContours(string geojson)
    {
        using var doc = JsonDocument.Parse(geojson);
        if (!doc.RootElement.TryGetProperty("features", out var features) ||
            features.ValueKind != JsonValueKind.Array)
            throw new FormatException("Not a GeoJSON feature collection.");

        var linestrings = new SortedDictionary<double, List<Point[]>>();
        foreach (var feature in features.EnumerateArray())
        {
            if (!feature.TryGetProperty("properties", out var props) ||
                !props.TryGetProperty("level-value", out var lv) ||
                !lv.TryGetDouble(out var level) ||
                !feature.TryGetProperty("geometry", out var geom))
                continue;
            // The level's list is created before the geometry is read, so a level whose lines are
            // all unusable ends up with an empty list, which the final filter removes.
            if (!linestrings.TryGetValue(level, out var lines))
                lines = linestrings[level] = new List<Point[]>();

            // A geometry without "coordinates" or "type" throws KeyNotFoundException and fails the
            // whole parse, unlike a feature missing its level or geometry, which is skipped.
            var coords = geom.GetProperty("coordinates");
            switch (geom.GetProperty("type").GetString())
            {
                case "LineString":
                    AddLine(coords, lines);
                    break;
                case "MultiLineString":
                    foreach (var line in coords.EnumerateArray()) AddLine(line, lines);
                    break;
            }
        }
        // SortedDictionary yields levels in ascending MHz, which gives the contours their order;
        // equal level values share one contour.
        return linestrings.Where(l => l.Value.Count > 0)
            .Select(l => new MufContour(l.Key, l.Value)).ToList();
    }

    private static void AddLine(JsonElement coordinates, List<Point[]> lines)
    {
        var points = new List<Point>(coordinates.GetArrayLength());
        foreach (var c in coordinates.EnumerateArray())
        {
            // A position with fewer than two entries throws here; any third element such as
            // altitude is ignored.
            double lon = c[0].GetDouble(), lat = c[1].GetDouble();
            if (double.IsFinite(lon) && double.IsFinite(lat)) points.Add(new Point(lon, lat));
        }
        // A line needs at least two finite points to be drawn; shorter ones are discarded.
        if (points.Count > 1) lines.Add(points.ToArray());
    }

    /// <summary>
    /// Parses the stations feed: a JSON array of station records, one per measurement.
    /// Records without a numeric <c>mufd</c>, with an unparsable <c>time</c> or with
    /// missing or malformed station fields are skipped rather than failing the feed.
    /// </summary>
    public static IReadOnlyList<IonosondeReading> ParseStations(string json)
    {
        using var doc = JsonDocument.Parse(json);
        if (doc.RootElement.ValueKind != JsonValueKind.Array)
            throw new FormatException("Stations feed is not a list.");
        var stations = new List<IonosondeReading>();
        foreach (var s in doc.RootElement.EnumerateArray())
        {
            try
            {
                if (!s.TryGetProperty("mufd", out var mufd) ||
                    mufd.ValueKind != JsonValueKind.Number) continue;
                // A missing station, latitude, longitude, time or name throws
                // KeyNotFoundException, and a wrong value kind or an unparsable number throws one
                // of the other caught types, so only that record is skipped.
                var station = s.GetProperty("station");
                double lat = Number(station.GetProperty("latitude"));
                double lon = Number(station.GetProperty("longitude"));
                // For example 350 becomes -10; values up to 180 are left unchanged.
                if (lon > 180) lon -= 360;   // longitudes given as 0..360 are wrapped to -180..180
                // A time without an offset is taken as UTC, and one with an offset is converted to
                // UTC, so TimeUtc is always in UTC.
                if (!DateTime.TryParse(s.GetProperty("time").GetString(),
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                        out var t)) continue;
                double? confidence = s.TryGetProperty("cs", out var cs) &&
                                     cs.ValueKind == JsonValueKind.Number
                    ? cs.GetDouble() : null;
                stations.Add(new IonosondeReading(
                    station.GetProperty("name").GetString() ?? "",
                    lat, lon, mufd.GetDouble(), t, confidence));
            }
            catch (Exception ex) when (ex is KeyNotFoundException or InvalidOperationException
                or FormatException) { }
        }
        return stations;
    }

    /// <summary>
    /// Reads a number that the feed may send either as a JSON number or as a string.
    /// </summary>
    private static double Number(JsonElement e) => e.ValueKind == JsonValueKind.Number
        ? e.GetDouble()
        : double.Parse(e.GetString() ?? "", NumberStyles.Float, CultureInfo.InvariantCulture);

    /// <summary>
    /// Station measurements older than this are no longer shown.
    /// </summary>
    public static readonly TimeSpan StationMaxAge = TimeSpan.FromMinutes(60);

    /// <summary>
    /// Readings with a confidence score below this are hidden; a negative score (not yet
    /// computed) or a missing one is accepted.
    /// </summary>
    public const double MinConfidence = 25;

    /// <summary>
    /// The stations the map should show right now: readings no older than
    /// <see cref="StationMaxAge"/>, at most ten minutes in the future, with a MUF between
    /// 0 and 80 MHz and an acceptable confidence (see <see cref="MinConfidence"/>).
    /// </summary>
    public IEnumerable<IonosondeReading> CurrentStations(DateTime nowUtc) =>
        Stations.Where(s =>
        {
            // A reading exactly StationMaxAge old is still kept; up to ten minutes ahead is
            // tolerated, so a small clock skew between feed and machine does not hide fresh
            // readings.
            if (nowUtc - s.TimeUtc > StationMaxAge || s.TimeUtc > nowUtc.AddMinutes(10))
                return false;
            var mhz = s.MufMhz;
            // Written as a negated range so that a NaN MUF also fails and is dropped.
            if (!(mhz > 0 && mhz < 80)) return false;
            // A missing confidence or any negative score passes; only a non-negative score under
            // MinConfidence hides the reading, so 24.9 is hidden and 25 is shown.
            return s.Confidence is not double cs || cs < 0 || cs >= MinConfidence;
        });

    /// <summary>
    /// The MUF level, in MHz, associated with each amateur band (see <see cref="BandFor"/>).
    /// </summary>
    public static readonly IReadOnlyList<(double Mhz, string Name)> BandLevels =
    [
        (5.3, "60m"), (7, "40m"), (10.1, "30m"), (14, "20m"),
        (18, "17m"), (21, "15m"), (24.8, "12m"), (28, "10m")
    ];
}

/// <summary>
/// Everything the propagation tab shows: the MUF map and the solar conditions, when each
/// was last fetched, and whether the last fetch of each failed.
/// </summary>
public sealed record PropagationSnapshot(
    MufMapData? Map,
    int MapVersion,
    DateTime? MapTimeUtc,
    DateTime? MapCheckedUtc,
    bool MapFailed,
    SolarConditions? Solar,
    DateTime? SolarCheckedUtc,
    bool SolarFailed)
{
    /// <summary>
    /// Whether the map feed is currently considered offline.
    /// </summary>
    public bool MapOffline { get; init; }
    /// <summary>
    /// Starting state before any fetch: no map or solar data, version 0, and neither feed marked
    /// failed.
    /// </summary>
    public static readonly PropagationSnapshot Empty =
        new(null, 0, default, default, false, null, default, false);
}
