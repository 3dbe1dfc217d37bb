// Stands in for QRZ.com's XML callsign service (xmldata.qrz.com/xml/current/): logs accounts in
// from Data/qrz-xml.json, hands out session keys, and answers callsign lookups from the same
// file in QRZ's QRZDatabase/Session/Callsign XML. Accounts without a subscription get the short
// record and a Message saying a subscription is needed.
using System.Security.Cryptography;
using System.Text.Json;
using System.Xml.Linq;

namespace FT710Remote.Stubs;

public sealed class QrzXmlServer : HttpStandIn
{
    private static readonly XNamespace Ns = "http://xmldata.qrz.com";
    private static readonly string[] ShortRecord = ["call", "fname", "name", "country"];

    private sealed record Account(string Username, string Password, bool Subscriber);
    private sealed record Data(List<Account> Accounts, List<Dictionary<string, JsonElement>> Callsigns);
    private sealed record Session(Account Account, DateTime Expires);

    private readonly Data _data;
    private readonly Dictionary<string, Session> _sessions = new();

    public QrzXmlServer(int port = 0) : base(port) =>
        _data = JsonSerializer.Deserialize<Data>(File.ReadAllText(DataPath("qrz-xml.json")), new JsonSerializerOptions(JsonSerializerDefaults.Web))!;

    /// <summary>Logins answered so far.</summary>
    public int Logins { get; private set; }

    /// <summary>Ends every session now, as QRZ does after a day.</summary>
    public void ExpireSessions()
    {
        lock (_sessions)
            foreach (var key in _sessions.Keys.ToList())
                _sessions[key] = _sessions[key] with { Expires = DateTime.UtcNow };
    }

    protected override (int Status, string ContentType, string Body) Answer(string method, Uri url, string body)
    {
        var q = Fields(url.Query);
        // This Session carries only Key, Error and Message, whereas QRZ's Session also reports
        // fields such as Count, SubExp and GMTime.
        var session = new XElement(Ns + "Session");
        XElement? callsign = null;
        lock (_sessions)
        {
            if (q.TryGetValue("username", out var user))
            {
                var account = _data.Accounts.FirstOrDefault(a => a.Username.Equals(user, StringComparison.OrdinalIgnoreCase)
                    && a.Password == q.GetValueOrDefault("password"));
                if (account is null)
                    session.Add(new XElement(Ns + "Error", "Username/password incorrect"));
                else
                {
                    Logins++;
                    string key = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
                    _sessions[key] = new Session(account, DateTime.UtcNow.AddHours(24));
                    session.Add(new XElement(Ns + "Key", key));
                }
            }
            else if (!_sessions.TryGetValue(q.GetValueOrDefault("s", ""), out var open))
                session.Add(new XElement(Ns + "Error", "Invalid session key"));
            else if (open.Expires <= DateTime.UtcNow)
            {
                _sessions.Remove(q["s"]);
                session.Add(new XElement(Ns + "Error", "Session Timeout"));
            }
            else
            {
                string call = q.GetValueOrDefault("callsign", "").ToUpperInvariant();
                var record = _data.Callsigns.FirstOrDefault(c => c["call"].GetString() == call);
                if (record is null)
                    session.Add(new XElement(Ns + "Error", "Not found: " + call));
                else
                {
                    callsign = new XElement(Ns + "Callsign", record
                        .Where(f => open.Account.Subscriber || ShortRecord.Contains(f.Key))
                        .Select(f => new XElement(Ns + f.Key, f.Value.ToString())));
                    if (!open.Account.Subscriber)
                        session.Add(new XElement(Ns + "Message", "A subscription is required to access the complete record."));
                }
                session.Add(new XElement(Ns + "Key", q["s"]));
            }
        }
        var root = new XElement(Ns + "QRZDatabase", new XAttribute("version", "1.34"), callsign, session);
        return (200, "text/xml", new XDocument(root).ToString());
    }
}
