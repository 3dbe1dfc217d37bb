// Stands in for KC2G's propagation service: /renders/current/mufd-normal-now.geojson (the MUF
// contours as a GeoJSON FeatureCollection) and /api/stations.json (the ionosonde readings). Both
// come from Data/kc2g.json: each reading is stamped now less its minutesAgo, and each contour
// level is drawn as a ring round every station whose MUF is above it, degreesPerMhz of arc for
// each MHz of difference. The map's Last-Modified is the data file's time; a request whose
// If-Modified-Since is not older gets 304 Not Modified.
using System.Globalization;
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace FT710Remote.Stubs;

public sealed class Kc2gServer : HttpStandIn
{
    private sealed record Station(string Name, double Latitude, double Longitude, double Mufd, double? Cs, int MinutesAgo);
    private sealed record Data(List<double> Levels, double DegreesPerMhz, List<Station> Stations);

    public Kc2gServer(int port = 0) : base(port) { }

    protected override Reply Respond(HttpListenerRequest request, byte[] body)
    {
        var path = DataPath("kc2g.json");
        var data = JsonSerializer.Deserialize<Data>(File.ReadAllText(path), new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
        var modified = new DateTimeOffset(File.GetLastWriteTimeUtc(path)).AddTicks(-(File.GetLastWriteTimeUtc(path).Ticks % TimeSpan.TicksPerSecond));
        switch (request.Url!.AbsolutePath)
        {
            case "/renders/current/mufd-normal-now.geojson":
                if (DateTimeOffset.TryParse(request.Headers["If-Modified-Since"], CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeUniversal, out var since) && since >= modified)
                    return new Reply(304, "", "") { LastModified = modified };
                return new Reply(200, "application/geo+json", Contours(data).ToJsonString()) { LastModified = modified };
            case "/api/stations.json":
                var now = DateTime.UtcNow;
                var readings = new JsonArray(data.Stations.Select(s => (JsonNode)new JsonObject
                {
                    ["mufd"] = s.Mufd,
                    ["cs"] = s.Cs,
                    ["time"] = now.AddMinutes(-s.MinutesAgo).ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture),
                    ["station"] = new JsonObject { ["name"] = s.Name, ["latitude"] = s.Latitude, ["longitude"] = s.Longitude },
                }).ToArray());
                return new Reply(200, "application/json", readings.ToJsonString());
            default:
                return new Reply(404, "text/plain", "Not found");
        }
    }

    private static JsonObject Contours(Data data)
    {
        var features = new JsonArray();
        foreach (var level in data.Levels)
        {
            var rings = data.Stations.Where(s => s.Mufd > level)
                .Select(s => Ring(s.Latitude, s.Longitude > 180 ? s.Longitude - 360 : s.Longitude, (s.Mufd - level) * data.DegreesPerMhz))
                .ToArray();
            if (rings.Length == 0) continue;
            features.Add(new JsonObject
            {
                ["type"] = "Feature",
                ["properties"] = new JsonObject { ["level-value"] = level },
                ["geometry"] = new JsonObject { ["type"] = "MultiLineString", ["coordinates"] = new JsonArray(rings) },
            });
        }
        return new JsonObject { ["type"] = "FeatureCollection", ["features"] = features };
    }

    /// <summary>A closed ring of points the given arc away from the centre, as [lon, lat] pairs.</summary>
    private static JsonNode Ring(double lat, double lon, double radiusDeg)
    {
        double φ = lat * Math.PI / 180, λ = lon * Math.PI / 180, δ = radiusDeg * Math.PI / 180;
        var points = new JsonArray();
        for (int k = 0; k <= 36; k++)
        {
            double θ = k * 10 * Math.PI / 180;
            double φ2 = Math.Asin(Math.Sin(φ) * Math.Cos(δ) + Math.Cos(φ) * Math.Sin(δ) * Math.Cos(θ));
            double λ2 = λ + Math.Atan2(Math.Sin(θ) * Math.Sin(δ) * Math.Cos(φ), Math.Cos(δ) - Math.Sin(φ) * Math.Sin(φ2));
            double lonDeg = (λ2 * 180 / Math.PI + 540) % 360 - 180;
            points.Add(new JsonArray(Math.Round(lonDeg, 3), Math.Round(φ2 * 180 / Math.PI, 3)));
        }
        return points;
    }
}
