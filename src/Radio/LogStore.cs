/*
 * Stores a contact log as a JSON file with a separate draft file beside it, and converts log
 * entries to and from ADIF text. Save writes a uniquely named temporary file and then moves it
 * over the log, so a serialization failure leaves the previous log in place. Load returns an empty
 * list when no file exists. ParseAdif walks the text tag by tag, gathering fields into a
 * dictionary until each EOR, then FromAdif builds an entry or the record is counted as unusable.
 * The Bands table serves both the BAND fallback on import and BandOf, which DuplicateKey uses.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text;
using FT710Remote.Logbook;

namespace FT710Remote.Radio;

public sealed class LogStore
{
    private readonly string _path;
    /// <summary>
    /// Only the extension changes, so logbook.json becomes logbook.draft.json in the same folder.
    /// </summary>
    private string DraftPath => Path.ChangeExtension(_path, ".draft.json");
    /// <summary>
    /// Leaving out null properties keeps unset optional fields out of the saved JSON.
    /// </summary>
    private static readonly JsonSerializerOptions SaveOptions = new()
    {
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    public LogStore(string? path = null) => _path = path
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "FT710Remote", "logbook.json");

    public string FilePath => _path;

    public List<LogEntry> Load()
    {
        // A missing file is an empty log, but a file whose JSON is the literal null throws
        // instead.
        if (!File.Exists(_path)) return [];
        using var file = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536);
        return JsonSerializer.Deserialize<List<LogEntry>>(file) ?? throw new InvalidDataException("Invalid logbook file.");
    }

    public void Save(IEnumerable<LogEntry> entries)
    {
        // GetFullPath ensures a bare file name still yields a directory to create.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
        // The random suffix avoids name clashes, and CreateNew fails rather than overwriting an
        // existing file.
        var temp = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var file = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536))
            {
                // The using block must close the stream before the move, or the temp file would
                // still be open.
                JsonSerializer.Serialize(file, entries, SaveOptions);
            }
            File.Move(temp, _path, overwrite: true);
        }
        finally
        {
            // After a successful move the temp file is gone, so this only removes leftovers from a
            // failed write or move.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    public LogDraft LoadDraft()
    {
        var path = DraftPath;
        // Both a missing file and a file holding null give a fresh draft built from ("", "59",
        // "59", "").
        return File.Exists(path)
            ? JsonSerializer.Deserialize<LogDraft>(File.ReadAllText(path)) ?? new LogDraft("", "59", "59", "")
            : new LogDraft("", "59", "59", "");
    }

    public void SaveDraft(LogDraft draft)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(DraftPath))!);
        // The whole draft is overwritten directly, without the temp-file step Save uses.
        File.WriteAllText(DraftPath, JsonSerializer.Serialize(draft));
    }

    /// <summary>
    /// Writes the hemisphere letter, three-digit degrees and minutes to three decimals, for example
    /// -71.5 with 'E'/'W' gives "W071 30.000".
    /// </summary>
    private static string AdifCoordinate(double value, char positive, char negative)
    {
        var magnitude = Math.Abs(value);
        var degrees = (int)magnitude;
        var minutes = (magnitude - degrees) * 60;
        return string.Create(CultureInfo.InvariantCulture, $"{(value < 0 ? negative : positive)}{degrees:000} {minutes:00.000}");
    }

    /// <summary>One QSO serialised as an ADIF record.</summary>
    public static string AdifRecord(LogEntry q)
    {
        string Field(string name, string value)
        {
            // Characters outside printable ASCII become spaces, so the length prefix matches the
            // written characters, for example Field("CALL","K1ABC") gives "<CALL:5>K1ABC"; a null
            // value gives "<CALL:0>".
            value = new string((value ?? "").Select(ch => ch is >= ' ' and <= '~' ? ch : ' ').ToArray());
            return $"<{name}:{value.Length}>{value}";
        }
        // Radio mode names map to ADIF modes and any other value passes through unchanged; USB and
        // LSB also get a SUBMODE below.
        var mode = q.Mode switch
        {
            "USB" or "LSB" => "SSB", "AM-N" => "AM", "FM-N" => "FM", "CW-L" or "CW-R" => "CW", "RTTY-L" or "RTTY-U" => "RTTY", _ => q.Mode
        };
        var sb = new StringBuilder();
        sb.Append(Field("CALL", q.Call)).Append(Field("QSO_DATE", q.Utc.ToString("yyyyMMdd", CultureInfo.InvariantCulture)))
            .Append(Field("TIME_ON", q.Utc.ToString("HHmmss", CultureInfo.InvariantCulture))).Append(Field("FREQ", q.Frequency)).Append(Field("RST_SENT", q.Sent))
            .Append(Field("RST_RCVD", q.Received));
        // Modes starting with DATA get no MODE field, only the app-specific one, which FromAdif
        // reads before MODE.
        if (!mode.StartsWith("DATA")) sb.Append(Field("MODE", mode)); else sb.Append(Field("APP_FT710REMOTE_RADIO_MODE", q.Mode));
        if (q.Mode is "USB" or "LSB") sb.Append(Field("SUBMODE", q.Mode));
        if (q.Notes is { Length: > 0 }) sb.Append(Field("COMMENT", q.Notes));
        if (q.Name is { Length: > 0 }) sb.Append(Field("NAME", q.Name));
        if (q.Qth is { Length: > 0 }) sb.Append(Field("QTH", q.Qth));
        if (q.Country is { Length: > 0 }) sb.Append(Field("COUNTRY", q.Country));
        // Grid and latitude/longitude are withheld only when LocationApprox is true; null counts
        // as exact.
        if (q.Grid is { Length: > 0 } && q.LocationApprox != true) sb.Append(Field("GRIDSQUARE", q.Grid));
        if (q.Lat is { } la && q.Lon is { } lo && q.LocationApprox != true)
            sb.Append(Field("LAT", AdifCoordinate(la, 'N', 'S'))).Append(Field("LON", AdifCoordinate(lo, 'E', 'W')));
        // Distance is written in whole kilometres.
        if (q.DistanceKm is { } distance) sb.Append(Field("DISTANCE", distance.ToString("0", CultureInfo.InvariantCulture)));
        if (q.ContestId is { Length: > 0 }) sb.Append(Field("CONTEST_ID", q.ContestId));
        if (q.Stx is { } stx) sb.Append(Field("STX", stx.ToString(CultureInfo.InvariantCulture)));
        if (q.Srx is { } srx) sb.Append(Field("SRX", srx.ToString(CultureInfo.InvariantCulture)));
        if (q.StxString is { Length: > 0 }) sb.Append(Field("STX_STRING", q.StxString));
        if (q.SrxString is { Length: > 0 }) sb.Append(Field("SRX_STRING", q.SrxString));
        sb.Append("<EOR>");
        return sb.ToString();
    }

    public static string Adif(IEnumerable<LogEntry> entries)
    {
        // The header starts with free text rather than '<', so ParseAdif skips it to EOH on
        // re-import.
        var sb = new StringBuilder("710 Console logbook\r\n<ADIF_VER:5>3.1.4<PROGRAMID:11>710 Console<EOH>\r\n");
        foreach (var q in entries) sb.AppendLine(AdifRecord(q));
        return sb.ToString();
    }

    /// <summary>Result of reading an ADIF file: the contacts that could be turned into a QSO, and how
    /// many records were present but unusable (no call, date or frequency).</summary>
    public sealed record AdifImport(List<LogEntry> Entries, int Unreadable);

    public static AdifImport ParseAdif(string text)
    {
        var entries = new List<LogEntry>();
        var unusable = 0;
        int position = 0;
        // Text not starting with a tag has a header, so scanning begins 5 characters past <EOH>,
        // or at 0 if there is none.
        if (!text.TrimStart().StartsWith('<'))
        {
            var endOfHeader = text.IndexOf("<EOH>", StringComparison.OrdinalIgnoreCase);
            position = endOfHeader < 0 ? 0 : endOfHeader + 5;
        }
        var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        while ((position = text.IndexOf('<', position)) >= 0)
        {
            var close = text.IndexOf('>', position);
            if (close < 0) break;
            // A spec such as "FREQ:6:N" splits into name, length and type, and only the first two
            // are used.
            var spec = text[(position + 1)..close].Split(':');
            position = close + 1;
            var name = spec[0].Trim();
            if (name.Equals("EOR", StringComparison.OrdinalIgnoreCase))
            {
                var entry = FromAdif(fields);
                // A bare EOR with no fields before it is neither added nor counted as unusable.
                if (entry is not null) entries.Add(entry); else if (fields.Count > 0) unusable++;
                fields.Clear();
            }
            else if (name.Equals("EOH", StringComparison.OrdinalIgnoreCase))
            {
                // This drops any fields picked up from a header that began with a tag.
                fields.Clear();
            }
            else if (spec.Length >= 2 && int.TryParse(spec[1], NumberStyles.None, CultureInfo.InvariantCulture, out var length))
            {
                // Clamping to the remaining text lets a truncated file give a shorter value
                // instead of throwing; a repeated field overwrites the earlier one.
                length = Math.Min(length, text.Length - position);
                fields[name] = text.Substring(position, length).Trim();
                position += length;
            }
        }
        return new AdifImport(entries, unusable);
    }

    private static LogEntry? FromAdif(Dictionary<string, string> f)
    {
        // Empty values count as absent throughout.
        string? Get(string name) => f.TryGetValue(name, out var v) && v.Length > 0 ? v : null;
        var call = (Get("CALL") ?? "").ToUpperInvariant();
        if (call.Length == 0) return null;
        if (!DateTime.TryParseExact(Get("QSO_DATE"), "yyyyMMdd", CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var date)) return null;
        // A four-digit time is padded, so "1230" becomes "123000"; longer or non-digit values
        // reject the record.
        var time = (Get("TIME_ON") ?? "0000").PadRight(6, '0');
        if (time.Length != 6 || !time.All(char.IsAsciiDigit)) return null;
        var utc = date.AddHours(int.Parse(time[..2], CultureInfo.InvariantCulture))
            .AddMinutes(int.Parse(time[2..4], CultureInfo.InvariantCulture))
            .AddSeconds(int.Parse(time[4..], CultureInfo.InvariantCulture));
        // FREQ is in MHz, so "14.074" gives 14_074_000 Hz; otherwise the lower edge of BAND is
        // used, and an unknown band gives 0, which rejects the record.
        var hz = double.TryParse(Get("FREQ"), NumberStyles.Float, CultureInfo.InvariantCulture, out var mhz) && mhz > 0
            ? (long)Math.Round(mhz * 1_000_000) : BandStartHz(Get("BAND"));
        if (hz <= 0) return null;
        // The app-specific mode is used verbatim first. Plain SSB takes a USB/LSB SUBMODE, or else
        // LSB below 10 MHz and USB above. Other modes prefer any SUBMODE. No MODE gives "".
        var am = Get("APP_FT710REMOTE_RADIO_MODE") ?? (Get("MODE")?.ToUpperInvariant() switch
        {
            "SSB" => Get("SUBMODE")?.ToUpperInvariant() is "USB" or "LSB"
                ? Get("SUBMODE")!.ToUpperInvariant() : (hz < 10_000_000 ? "LSB" : "USB"),
            { } sub => Get("SUBMODE")?.ToUpperInvariant() ?? sub,
            null => ""
        });
        // Both LAT and LON must parse, otherwise the coordinates come from GRIDSQUARE.
        var importedCoordinates = AdifCoordinate(Get("LAT")) is { } imported_lat &&
            AdifCoordinate(Get("LON")) is { } imported_lon ? (imported_lat, imported_lon) : MaidenheadLocator.ToCoordinates(Get("GRIDSQUARE"));
        double? distanceKm = double.TryParse(Get("DISTANCE"), NumberStyles.Float, CultureInfo.InvariantCulture, out var imported_distance) ? imported_distance : null;
        // Miles are derived from kilometres at 0.621371 per km and stay null when no distance
        // parsed.
        return new LogEntry(utc, call, hz, am, Get("RST_SENT") ?? "", Get("RST_RCVD") ?? "", Get("COMMENT") ?? "",
            Get("NAME"), Get("QTH"), Get("COUNTRY"), Get("GRIDSQUARE")?.ToUpperInvariant(), importedCoordinates?.Item1, importedCoordinates?.Item2,
            distanceKm, distanceKm * 0.621371);
    }

    private static double? AdifCoordinate(string? value)
    {
        // Parses the export format back, so "N040 30.000" gives 40 + 30/60 = 40.5. Short input, an
        // unknown hemisphere letter or a bad number gives null.
        if (value is null || value.Length < 5) return null;
        var direction = char.ToUpperInvariant(value[0]) switch { 'N' or 'E' => 1, 'S' or 'W' => -1, _ => 0 };
        var parts = value[1..].Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return direction == 0 || parts.Length != 2 || !int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var degrees) ||
            !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var minutes) ? null : direction * (degrees + minutes / 60);
    }

    /// <summary>
    /// Band names with inclusive lower and upper limits in Hz.
    /// </summary>
    private static readonly (string Band, long Low, long High)[] Bands =
    [
        ("2190M", 135_700, 137_800), ("630M", 472_000, 479_000), ("160M", 1_800_000, 2_000_000),
        ("80M", 3_500_000, 4_000_000), ("60M", 5_060_000, 5_450_000), ("40M", 7_000_000, 7_300_000),
        ("30M", 10_100_000, 10_150_000), ("20M", 14_000_000, 14_350_000), ("17M", 18_068_000, 18_168_000),
        ("15M", 21_000_000, 21_450_000), ("12M", 24_890_000, 24_990_000), ("10M", 28_000_000, 29_700_000),
        ("6M", 50_000_000, 54_000_000), ("4M", 70_000_000, 71_000_000), ("2M", 144_000_000, 148_000_000), ("70CM", 420_000_000, 450_000_000)
    ];

    /// <summary>
    /// An unmatched name yields the default tuple, whose Low of 0 FromAdif treats as no frequency.
    /// </summary>
    private static long BandStartHz(string? band) => Bands.FirstOrDefault(b => b.Band.Equals(band ?? "", StringComparison.OrdinalIgnoreCase)).Low;

    /// <summary>
    /// Outside every band the default tuple's null name falls through to the frequency in kHz, so
    /// 3_300_000 gives "3300".
    /// </summary>
    public static string BandOf(long hz) => Bands.FirstOrDefault(b => hz >= b.Low && hz <= b.High).Band ?? (hz / 1000).ToString(CultureInfo.InvariantCulture);

    /// <summary>The same station worked on the same band within the same minute.</summary>
    public static string DuplicateKey(LogEntry q) => string.Create(CultureInfo.InvariantCulture,
        $"{q.Call.ToUpperInvariant()}|{q.Utc:yyyyMMddHHmm}|{BandOf(q.FrequencyHz)}");
}
