// Stands in for HamQTH's XML callbook (www.hamqth.com/xml.php): logs accounts in from
// Data/hamqth.json, hands out session ids, and answers callsign searches from the same file in
// HamQTH's <HamQTH><search>…</search></HamQTH> XML, or an <error> for a bad login, an unknown
// session or an unknown callsign.
using System.Security.Cryptography;
using System.Text.Json;
using System.Xml.Linq;

namespace FT710Remote.Stubs;

public sealed class HamQthServer : HttpStandIn
{
    private static readonly XNamespace Ns = "https://www.hamqth.com";

    private sealed record Account(string Username, string Password);
    private sealed record Data(List<Account> Accounts, List<Dictionary<string, JsonElement>> Callsigns);

    private readonly Data _data;
    private readonly HashSet<string> _sessions = new();

    public HamQthServer(int port = 0) : base(port) =>
        _data = JsonSerializer.Deserialize<Data>(File.ReadAllText(DataPath("hamqth.json")), new JsonSerializerOptions(JsonSerializerDefaults.Web))!;

    protected override (int Status, string ContentType, string Body) Answer(string method, Uri url, string body)
    {
        var q = Fields(url.Query);
        XElement reply;
        lock (_sessions)
        {
            if (q.TryGetValue("u", out var user))
            {
                if (!_data.Accounts.Any(a => a.Username.Equals(user, StringComparison.OrdinalIgnoreCase) && a.Password == q.GetValueOrDefault("p")))
                    reply = new XElement(Ns + "session", new XElement(Ns + "error", "Wrong user name or password"));
                else
                {
                    string id = Convert.ToHexString(RandomNumberGenerator.GetBytes(20)).ToLowerInvariant();
                    // Here a session id is kept for as long as the server runs and never expires,
                    // whereas HamQTH's session ids stop working after an hour.
                    _sessions.Add(id);
                    reply = new XElement(Ns + "session", new XElement(Ns + "session_id", id));
                }
            }
            else if (!_sessions.Contains(q.GetValueOrDefault("id", "")))
                reply = new XElement(Ns + "session", new XElement(Ns + "error", "Session does not exist or expired"));
            else
            {
                string call = q.GetValueOrDefault("callsign", "").ToUpperInvariant();
                var record = _data.Callsigns.FirstOrDefault(c => c["callsign"].GetString() == call);
                reply = record is null
                    ? new XElement(Ns + "session", new XElement(Ns + "error", "Callsign not found"))
                    : new XElement(Ns + "search", record.Select(f => new XElement(Ns + f.Key, f.Value.ToString())));
            }
        }
        return (200, "text/xml", new XDocument(new XElement(Ns + "HamQTH", new XAttribute("version", "2.8"), reply)).ToString());
    }
}
