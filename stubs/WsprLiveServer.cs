// Stands in for wspr.live's database (https://db1.wspr.live/?query=SQL): it reads the one query
// shape the program sends, SELECT columns FROM wspr.rx WHERE tx_sign = 'CALL' AND time >
// subtractHours(now(), N) ORDER BY time DESC LIMIT L FORMAT JSONEachRow, and applies the call,
// the time window and the limit to the spots in Data/wspr-live.json (their times are now less
// minutesAgo). Any other query gets 400, as the database refuses what it can't parse.
using System.Globalization;
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace FT710Remote.Stubs;

public sealed class WsprLiveServer : HttpStandIn
{
    private static readonly Regex Query = new(
        @"^SELECT\s+(?<columns>[\w\s,]+?)\s+FROM\s+wspr\.rx\s+WHERE\s+tx_sign\s*=\s*'(?<call>[A-Z0-9/]+)'\s+AND\s+time\s*>\s*subtractHours\(now\(\),\s*(?<hours>\d+)\)\s+ORDER\s+BY\s+time\s+DESC\s+LIMIT\s+(?<limit>\d+)\s+FORMAT\s+JSONEachRow$",
        RegexOptions.IgnoreCase);

    private readonly List<JsonObject> _spots;

    public WsprLiveServer(int port = 0) : base(port) =>
        _spots = JsonNode.Parse(File.ReadAllText(DataPath("wspr-live.json")))!.AsArray().Select(n => n!.AsObject()).ToList();

    protected override Reply Respond(HttpListenerRequest request, byte[] body)
    {
        var m = Query.Match((request.QueryString["query"] ?? "").Trim());
        if (!m.Success) return new Reply(400, "text/plain", "Code: 62. DB::Exception: Syntax error");
        var columns = m.Groups["columns"].Value.Split(',', StringSplitOptions.TrimEntries);
        var now = DateTime.UtcNow;
        var since = now.AddHours(-int.Parse(m.Groups["hours"].Value));
        var rows = _spots
            .Select(s => (Spot: s, Time: now.AddMinutes(-(double)s["minutesAgo"]!)))
            .Where(s => (string)s.Spot["tx_sign"]! == m.Groups["call"].Value && s.Time > since)
            .OrderByDescending(s => s.Time)
            .Take(int.Parse(m.Groups["limit"].Value))
            .Select(s => new JsonObject(columns.Select(c => KeyValuePair.Create(c, c == "time"
                ? JsonValue.Create(s.Time.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture))
                : s.Spot[c]?.DeepClone()))).ToJsonString());
        return new Reply(200, "application/json", string.Concat(rows.Select(r => r + "\n")));
    }
}
