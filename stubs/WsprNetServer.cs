// Stands in for WSPRnet's report interface (http://wsprnet.org/post/, plain GET): "function=wspr"
// reports one spot and "function=wsprstat" a slot with nothing heard. Each well-formed report
// (every field the interface names, numbers that read as numbers, mode 2) is held and counted
// per reporting call, and the reply says so; a report missing a field or malformed gets 400.
using System.Globalization;
using System.Net;

namespace FT710Remote.Stubs;

public sealed class WsprNetServer : HttpStandIn
{
    private static readonly string[] SpotFields =
        ["rcall", "rgrid", "rqrg", "date", "time", "sig", "dt", "drift", "tqrg", "tcall", "tgrid", "dbm", "version", "mode"];
    private static readonly string[] StatusFields = ["rcall", "rgrid", "rqrg", "tpct", "tqrg", "dbm", "version", "mode"];
    private static readonly string[] Numbers = ["rqrg", "sig", "dt", "drift", "tqrg", "dbm", "tpct"];

    private readonly List<IReadOnlyDictionary<string, string>> _reports = new();

    public WsprNetServer(int port = 0) : base(port) { }

    protected override Reply Respond(HttpListenerRequest request, byte[] body)
    {
        if (request.Url!.AbsolutePath != "/post/") return new Reply(404, "text/plain", "Not found");
        var q = request.QueryString;
        var function = q["function"];
        var needed = function switch { "wspr" => SpotFields, "wsprstat" => StatusFields, _ => null };
        if (needed is null) return new Reply(400, "text/plain", "Unknown function");
        var missing = needed.Where(f => string.IsNullOrWhiteSpace(q[f])).ToList();
        if (missing.Count > 0) return new Reply(400, "text/plain", "Missing " + string.Join(", ", missing));
        if (needed.Intersect(Numbers).Any(f => !double.TryParse(q[f], NumberStyles.Float, CultureInfo.InvariantCulture, out _)) ||
            q["mode"] != "2" ||
            function == "wspr" && !DateTime.TryParseExact(q["date"] + q["time"], "yyMMddHHmm", CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal, out _))
            return new Reply(400, "text/plain", "Malformed report");
        int held;
        lock (_reports)
        {
            _reports.Add(needed.ToDictionary(f => f, f => q[f]!));
            held = _reports.Count(r => r["rcall"] == q["rcall"]);
        }
        return new Reply(200, "text/plain", function == "wspr"
            ? $"1 out of 1 spot(s) added; {held} report(s) held from {q["rcall"]}"
            : $"Status noted; {held} report(s) held from {q["rcall"]}");
    }
}
