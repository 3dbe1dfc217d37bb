// Stands in for the QRZ Logbook API (logbook.qrz.com/api): a form-encoded POST with KEY and
// ACTION. The API keys and the logbooks they open come from Data/qrz-logbook.json. INSERT stores
// the ADIF record in that logbook and refuses a second QSO with the same call, date, minute,
// band (whole MHz) and mode; STATUS names the logbook and its count. Answers are
// RESULT=…&REASON=…&LOGID=…, values percent-encoded, DATA itself form-encoded.
using System.Text.Json;
using System.Text.RegularExpressions;

namespace FT710Remote.Stubs;

public sealed class QrzLogbookServer : HttpStandIn
{
    private sealed record Book(string Key, string Callsign);

    private readonly List<Book> _books;
    private readonly Dictionary<string, List<(long LogId, string Dupe, string Adif)>> _records = new();
    private long _nextLogId = 1000;

    public QrzLogbookServer(int port = 0) : base(port) =>
        _books = JsonSerializer.Deserialize<List<Book>>(File.ReadAllText(DataPath("qrz-logbook.json")), new JsonSerializerOptions(JsonSerializerDefaults.Web))!;

    protected override (int Status, string ContentType, string Body) Answer(string method, Uri url, string body)
    {
        var form = Fields(body);
        var book = _books.FirstOrDefault(b => b.Key == form.GetValueOrDefault("KEY"));
        if (method != "POST" || book is null)
            return Reply(("RESULT", "AUTH"), ("REASON", "invalid api key"));
        lock (_records)
        {
            var records = _records.TryGetValue(book.Key, out var held) ? held : _records[book.Key] = new();
            switch (form.GetValueOrDefault("ACTION", "").ToUpperInvariant())
            {
                case "STATUS":
                    return Reply(("RESULT", "OK"), ("DATA", Encode(("CALLSIGN", book.Callsign), ("BOOK_NAME", book.Callsign),
                        ("COUNT", records.Count.ToString()))));
                case "INSERT":
                    var adif = Adif(form.GetValueOrDefault("ADIF", ""));
                    if (!adif.TryGetValue("CALL", out var call) || !adif.TryGetValue("QSO_DATE", out var date) || !adif.TryGetValue("TIME_ON", out var time))
                        return Reply(("RESULT", "FAIL"), ("REASON", "missing required fields CALL, QSO_DATE, TIME_ON"));
                    double.TryParse(adif.GetValueOrDefault("FREQ"), System.Globalization.CultureInfo.InvariantCulture, out double mhz);
                    string dupe = string.Join('|', call.ToUpperInvariant(), date, time[..Math.Min(4, time.Length)], (int)mhz,
                        adif.GetValueOrDefault("MODE") ?? adif.GetValueOrDefault("APP_FT710REMOTE_RADIO_MODE"));
                    if (records.Any(r => r.Dupe == dupe))
                        return Reply(("RESULT", "FAIL"), ("REASON", "Unable to add QSO to database: duplicate"), ("EXTENDED", ""));
                    long logId = _nextLogId++;
                    records.Add((logId, dupe, form["ADIF"]));
                    return Reply(("RESULT", "OK"), ("LOGID", logId.ToString()), ("COUNT", "1"));
                // ACTION values other than STATUS and INSERT get invalid action in this stub,
                // whereas the QRZ Logbook API also answers FETCH and DELETE.
                default:
                    return Reply(("RESULT", "FAIL"), ("REASON", "invalid action"));
            }
        }
    }

    private static Dictionary<string, string> Adif(string record)
    {
        var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (Match m in Regex.Matches(record, @"<(\w+):(\d+)>"))
        {
            int start = m.Index + m.Length, length = Math.Min(int.Parse(m.Groups[2].Value), record.Length - start);
            fields[m.Groups[1].Value] = record.Substring(start, length);
        }
        return fields;
    }

    private static string Encode(params (string Name, string Value)[] fields) =>
        string.Join('&', fields.Select(f => f.Name + "=" + Uri.EscapeDataString(f.Value)));

    private static (int, string, string) Reply(params (string, string)[] fields) => (200, "text/plain", Encode(fields));
}
