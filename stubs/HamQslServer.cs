// Stands in for hamqsl's solar XML (https://www.hamqsl.com/solarxml.php): the indices come from
// Data/hamqsl.json, and from them the rest is worked out per request: "updated" is the start of
// this hour, the geomagnetic field follows the K index, and each band group's day and night
// condition follows the solar flux (higher bands need more) less a step for a disturbed field.
using System.Globalization;
using System.Net;
using System.Text.Json;
using System.Xml.Linq;

namespace FT710Remote.Stubs;

public sealed class HamQslServer : HttpStandIn
{
    private sealed record Indices(int Solarflux, int Sunspots, int Aindex, int Kindex, string Xray, string Signalnoise);

    // The solar flux each group needs for Good by day; night needs 40 more, the low bands less.
    private static readonly (string Name, int GoodFlux)[] Groups =
        [("80m-40m", 70), ("30m-20m", 100), ("17m-15m", 130), ("12m-10m", 160)];

    public HamQslServer(int port = 0) : base(port) { }

    protected override Reply Respond(HttpListenerRequest request, byte[] body)
    {
        if (request.Url!.AbsolutePath != "/solarxml.php") return new Reply(404, "text/plain", "Not found");
        var i = JsonSerializer.Deserialize<Indices>(File.ReadAllText(DataPath("hamqsl.json")),
            new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
        var now = DateTime.UtcNow;
        var field = i.Kindex switch { <= 1 => "VR QUIET", 2 => "QUIET", 3 => "UNSETTLD", 4 => "ACTIVE", 5 => "MINOR STORM", _ => "MAJOR STORM" };
        var bands = Groups.SelectMany(g => new[] { ("day", g.GoodFlux), ("night", g.GoodFlux + (g.Name == "80m-40m" ? -40 : 40)) }
            .Select(t => new XElement("band", new XAttribute("name", g.Name), new XAttribute("time", t.Item1),
                Condition(i.Solarflux, t.Item2, i.Kindex))));
        var xml = new XElement("solar", new XElement("solardata",
            new XElement("updated", " " + new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0)
                .ToString("dd MMM yyyy HHmm", CultureInfo.InvariantCulture) + " GMT"),
            new XElement("solarflux", i.Solarflux), new XElement("sunspots", i.Sunspots),
            new XElement("aindex", i.Aindex), new XElement("kindex", i.Kindex), new XElement("xray", i.Xray),
            new XElement("geomagfield", field), new XElement("signalnoise", i.Signalnoise),
            new XElement("calculatedconditions", bands)));
        return new Reply(200, "text/xml", "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n" + xml);
    }

    private static string Condition(int flux, int goodFlux, int k)
    {
        int grade = flux >= goodFlux ? 2 : flux >= goodFlux - 30 ? 1 : 0;
        if (k >= 4) grade--;
        return grade >= 2 ? "Good" : grade == 1 ? "Fair" : "Poor";
    }
}
