/*
 * Turns a contest log into Cabrillo text. Build writes header tags from the operator's details,
 * then one QSO line per entry in time order, then the end marker. QsoLine formats each contact
 * using Frequency and Mode for the first fields and Words to fold each exchange into single-spaced
 * upper-case tokens. SuggestContestId proposes a contest id from a log name and its most common
 * mode group. The category lists hold the fixed header values.
 */
using System.Globalization;
using System.IO;
using System.Text;
using FT710Remote.Radio;

namespace FT710Remote.Logbook;

/// <summary>
/// A Cabrillo v3 log — the one exchange format every contest uploader
/// speaks. The header is built from what the operator typed; the QSO
/// lines from the log's own rows, sent and received exchanges included.
/// </summary>
public static class Cabrillo
{
    public static IReadOnlyList<string> OperatorCategories { get; } =
        ["SINGLE-OP", "MULTI-OP", "CHECKLOG"];

    public static IReadOnlyList<string> BandCategories { get; } =
        ["ALL", "160M", "80M", "40M", "20M", "15M", "10M", "6M", "2M"];

    public static IReadOnlyList<string> ModeCategories { get; } =
        ["MIXED", "CW", "SSB", "FM", "RTTY", "DIGI"];

    public static IReadOnlyList<string> PowerCategories { get; } = ["HIGH", "LOW", "QRP"];

    public static IReadOnlyList<string> AssistedCategories { get; } =
        ["NON-ASSISTED", "ASSISTED"];

    /// <summary>A plausible CONTEST: id from the log’s own contest name.</summary>
    public static string SuggestContestId(string name, IEnumerable<LogEntry> entries)
    {
        // Picks the most frequent mode group, falling back to CW for an empty log; on a tie, the
        // stable sort lets the group seen first win.
        var groups = entries.Select(q => ContestLogInfo.ModeGroup(q.Mode)).ToList();
        string group = groups.Count == 0
            ? "CW"
            : groups.GroupBy(g => g).OrderByDescending(g => g.Count()).First().Key;
        // A mostly USB log gives group PH, so a CQ WW name yields "CQ-WW-SSB".
        string mode = group == "CW" ? "CW" : group == "DG" ? "RTTY" : "SSB";
        string upper = name.ToUpperInvariant();
        if (upper.StartsWith("CQ WW DX")) return $"CQ-WW-{mode}";
        if (upper.StartsWith("CQ WPX")) return $"CQ-WPX-{mode}";
        if (upper.StartsWith("IARU HF")) return "IARU-HF";
        if (upper.StartsWith("ARRL DX")) return $"ARRL-DX-{(mode == "CW" ? "CW" : "SSB")}";
        if (upper.StartsWith("ARRL FIELD DAY")) return "ARRL-FD";
        if (upper.StartsWith("WAE DX")) return $"DARC-WAEDC-{mode}";
        if (upper.StartsWith("EU HF CHAMPIONSHIP")) return "EUHFC";
        // Unknown names become hyphen-joined runs of ASCII letters and digits: "UK/EI DX" becomes
        // "UK EI DX", then "UK-EI-DX".
        var letters = new string(upper.Select(c => char.IsAsciiLetterOrDigit(c) ? c : ' ').ToArray());
        return string.Join('-', letters.Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>
    /// FM and RTTY names are matched before the group fallback, because ModeGroup would class them
    /// as PH and DG; "RTTY-U" gives "RY" and "CW-R" gives "CW".
    /// </summary>
    public static string Mode(string mode) => mode switch
    {
        "FM" or "FM-N" or "C4FM" => "FM",
        "RTTY-L" or "RTTY-U" or "RTTY" => "RY",
        _ => ContestLogInfo.ModeGroup(mode) switch
        {
            "CW" => "CW",
            "PH" => "PH",
            _ => "DG",
        },
    };

    /// <summary>
    /// Below 30 MHz the value is truncated whole kHz, so 14,025,600 Hz gives "14025"; above that,
    /// known band names map to fixed labels and any other band gives truncated whole MHz.
    /// </summary>
    public static string Frequency(long hz) => hz < 30_000_000
        ? (hz / 1000).ToString(CultureInfo.InvariantCulture)   // kHz, as every uploader expects
        : LogStore.BandOf(hz) switch
        {
            "6M" => "50",
            "4M" => "70",
            "2M" => "144",
            "70CM" => "432",
            _ => (hz / 1_000_000).ToString(CultureInfo.InvariantCulture),
        };

    /// <summary>A QSO: FREQ MODE YYYY-MM-DD HHmm MYCALL SENT RCVD HISCALL.</summary>
    public static string QsoLine(LogEntry q, string myCall)
    {
        // Each side joins its report with its exchange string, so "599" and " 012  ab" give "599
        // 012 AB".
        string sent = Words([q.Sent, q.StxString]), rcvd = Words([q.Received, q.SrxString]);
        // Fixed field widths keep the columns aligned, and TrimEnd drops the padding when the
        // received exchange is empty.
        return string.Create(CultureInfo.InvariantCulture,
            $"QSO: {Frequency(q.FrequencyHz),5} {Mode(q.Mode)} {q.Utc:yyyy-MM-dd HHmm} {myCall.ToUpperInvariant(),-13} {sent,-10} {q.Call.ToUpperInvariant(),-13} {rcvd}")
            .TrimEnd();
    }

    /// <summary>
    /// Null parts count as empty, so a missing exchange adds no tokens.
    /// </summary>
    internal static string Words(string[] parts) =>
        string.Join(' ', parts.SelectMany(p => (p ?? "").ToUpperInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries)));

    public static string Build(CabrilloDetails d, IEnumerable<LogEntry> entries)
    {
        var text = new StringBuilder();
        void Tag(string name, string value)
        {
            // Printable ASCII only, so a callsign, RST or exchange
            // can’t break the line.
            value = new string(value.Trim().Select(i => i is >= ' ' and <= '~' ? i : ' ').ToArray());
            // Empty values are skipped, so optional tags simply disappear from the header.
            if (value.Length > 0) text.Append(name).Append(": ").Append(value).Append("\r\n");
        }
        string call = d.Callsign.Trim().ToUpperInvariant();
        Tag("START-OF-LOG", "3.0");
        Tag("CREATED-BY", "710 Console");
        Tag("CONTEST", d.ContestId.ToUpperInvariant());
        Tag("CALLSIGN", call);
        Tag("CATEGORY-OPERATOR", d.Operator);
        Tag("CATEGORY-ASSISTED", d.Assisted);
        Tag("CATEGORY-BAND", d.Band);
        Tag("CATEGORY-MODE", d.Mode);
        Tag("CATEGORY-POWER", d.Power);
        // Passing "" leaves this tag out entirely for multi-operator entries.
        Tag("CATEGORY-TRANSMITTER", d.Operator == "MULTI-OP" ? "" : "ONE");
        Tag("LOCATION", d.Location.ToUpperInvariant());
        Tag("GRID-LOCATOR", d.Grid.ToUpperInvariant());
        Tag("CLUB", d.Club);
        // A blank operator list falls back to the station's own callsign.
        Tag("OPERATORS", (d.Operators.Trim().Length > 0 ? d.Operators : call).ToUpperInvariant());
        Tag("NAME", d.Name);
        Tag("EMAIL", d.Email);
        // Each soapbox line becomes its own tag; the Trim in Tag removes a trailing carriage
        // return, and blank lines are dropped.
        foreach (string line in d.Soapbox.Split('\n'))
            Tag("SOAPBOX", line);
        // QSOs are sorted by UTC whatever order the caller supplies.
        foreach (var q in entries.OrderBy(q => q.Utc))
            text.Append(QsoLine(q, call)).Append("\r\n");
        text.Append("END-OF-LOG:\r\n");
        return text.ToString();
    }
}
