using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using FT710Remote.Radio;

namespace FT710Remote.Logbook;

/// <summary>
/// What a contest adds to a log: a serial counter, the exchange to send,
/// a dupe rule — and sidecar files saying which log is a contest and which
/// one is on the air. Named aside from <see cref="Radio.LogStore"/>, which
/// stays the one place that reads and writes the QSO files themselves.
/// </summary>
public sealed record ContestLogInfo(
    string Name,
    [property: JsonConverter(typeof(JsonStringEnumConverter))] ContestExchange Exchange = ContestExchange.Serial,
    string SentText = "",
    int StartSerial = 1,
    [property: JsonConverter(typeof(JsonStringEnumConverter))] ContestDupeRule Dupes = ContestDupeRule.PerBandAndMode,
    bool CutNumbers = false,
    DateTime CreatedUtc = default)
{
    /// <summary>File-safe version of the contest’s name, used for paths.</summary>
    public static string Slug(string name)
    {
        var text = new StringBuilder();
        foreach (char c in name.Trim().ToLowerInvariant())
            text.Append(char.IsAsciiLetterOrDigit(c) ? c : '-');
        // Runs of separators collapse into single hyphens, and leading or trailing hyphens are
        // dropped. For example, " CQ WW DX! " gives "cq-ww-dx".
        string slug = string.Join('-', text.ToString().Split('-', StringSplitOptions.RemoveEmptyEntries));
        // A name with no letters or digits still produces a usable file name.
        return slug.Length == 0 ? "contest" : slug;
    }

    public string LogPath(string folder) => Path.Combine(folder, Slug(Name) + ".json");
    /// <summary>
    /// This sits next to the QSO file under the same slug, so Delete's "slug.*" pattern moves both
    /// files together.
    /// </summary>
    string InfoPath(string folder) => Path.Combine(folder, Slug(Name) + ".contest.json");

    public bool HasSerial => Exchange is ContestExchange.Serial or ContestExchange.SerialAndText;
    public bool HasText => Exchange is ContestExchange.Text or ContestExchange.SerialAndText;

    /// <summary>The 3-digit serial, with CUT NUMBERS applied when <paramref name="forCw"/>.</summary>
    public string Nr(int serial, bool forCw = false)
    {
        // Serials below 100 are zero-padded to three digits. Larger ones keep all their digits, so
        // 1234 gives "1234".
        string text = serial.ToString("000", CultureInfo.InvariantCulture);
        // Cut numbers apply only on CW and only when enabled. For example, 90 becomes "0N0" and
        // then "TNT".
        return forCw && CutNumbers ? text.Replace('0', 'T').Replace('9', 'N') : text;
    }

    /// <summary>The exchange this station sends for a given serial.</summary>
    public string SentExchange(int serial) => Exchange switch
    {
        ContestExchange.Serial => Nr(serial),
        ContestExchange.Text => SentText.Trim().ToUpperInvariant(),
        _ => Nr(serial) + " " + SentText.Trim().ToUpperInvariant(),
    };

    /// <summary>The serial the other station sent (its leading number), or
    /// null if its exchange is text only.</summary>
    public static int? ReceivedSerial(string exchange)
    {
        string digits = new(exchange.Trim().TakeWhile(char.IsAsciiDigit).ToArray());
        // At most six leading digits are accepted, so the value always fits in an int. A longer
        // run of digits, or none at all, gives null.
        return digits.Length is > 0 and <= 6
            ? int.Parse(digits, CultureInfo.InvariantCulture) : null;
    }

    /// <summary>Next serial to send: the highest the log already holds, or
    /// the configured starting number if that’s higher — so a resumed day
    /// carries on and a changed start point is honoured.</summary>
    public int NextSerial(IEnumerable<LogEntry> entries) =>
        Math.Max(StartSerial, entries.Select(q => q.Stx ?? 0).DefaultIfEmpty(0).Max() + 1);

    /// <summary>The logged contact <paramref name="call"/> on this band and
    /// mode would be a duplicate of, or null.</summary>
    public LogEntry? Dupe(IEnumerable<LogEntry> entries, string call, long hz, string mode)
    {
        // Whitespace is trimmed from the entered call. The comparison below ignores case.
        call = call.Trim().ToUpperInvariant();
        string band = LogStore.BandOf(hz), group = ModeGroup(mode);
        return entries.FirstOrDefault(q =>
            q.Call.Equals(call, StringComparison.OrdinalIgnoreCase) && Dupes switch
            {
                ContestDupeRule.PerBand => LogStore.BandOf(q.FrequencyHz) == band,
                ContestDupeRule.Once => true,
                _ => LogStore.BandOf(q.FrequencyHz) == band && ModeGroup(q.Mode) == group,
            });
    }

    /// <summary>Dupe rules compare mode classes, not exact modes: USB and LSB
    /// dupe one another.</summary>
    public static string ModeGroup(string mode) => mode switch
    {
        "CW" or "CW-L" or "CW-R" => "CW",
        "AM" or "FM" or "AM-N" or "FM-N" or "C4FM" or "USB" or "LSB" => "PH",
        _ => "DG",
    };

    /// <summary>The RST a station sends when the operator hasn’t typed one.</summary>
    public static string DefaultReport(string mode) =>
        mode is null || ModeGroup(mode) == "PH" ? "59" : "599";

    /// <summary>Contest names offered when a new contest log is started.</summary>
    public static IReadOnlyList<string> CommonContests { get; } =
    [
        "CQ WW DX", "CQ WPX", "IARU HF Championship", "ARRL DX", "ARRL Field Day",
        "RSGB AFS", "RSGB 80m Club Championship",
        "RSGB Commonwealth (BERU)", "RSGB IOTA", "UK/EI DX", "WAE DX",
        "EU HF Championship", "Club contest",
    ];

    public static string DefaultFolder { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "FT710Remote", "contest-logs");

    public void Save(string folder)
    {
        // The folder is created first so the very first save into a new folder succeeds.
        Directory.CreateDirectory(folder);
        File.WriteAllText(InfoPath(folder),
            JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>Deleting a QSO file would cost a contestant his whole day’s
    /// count, so the files move to a deleted/ folder and stay recoverable.</summary>
    public void Delete(string folder)
    {
        if (!Directory.Exists(folder)) return;
        string slug = Slug(Name);
        string dump = Path.Combine(folder, "deleted");
        // Local time is used in the stamp. It keeps repeated deletes of the same name from
        // overwriting each other in deleted/.
        string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        Directory.CreateDirectory(dump);
        // The match list is built before any file moves, so moving files does not disturb the
        // enumeration.
        foreach (string file in Directory.EnumerateFiles(folder, slug + ".*").ToList())
            File.Move(file,
                Path.Combine(dump, slug + "-" + stamp + Path.GetFileName(file)[slug.Length..]), true);
    }

    public static List<ContestLogInfo> LoadAll(string folder)
    {
        var logs = new List<ContestLogInfo>();
        if (!Directory.Exists(folder)) return logs;
        foreach (string file in Directory.EnumerateFiles(folder, "*.contest.json"))
        {
            try
            {
                // Files that can't be read or parsed, and entries without a name, are skipped
                // without stopping the load.
                if (JsonSerializer.Deserialize<ContestLogInfo>(File.ReadAllText(file)) is { Name.Length: > 0 } info)
                    logs.Add(info);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { continue; }
        }
        // The newest log comes first.
        return logs.OrderByDescending(l => l.CreatedUtc).ToList();
    }

    /// <summary>The log the station is on the air with, or "" — a pointer
    /// file, so the choice survives a restart.</summary>
    public static string LoadActive(string folder)
    {
        // A missing pointer file or missing folder means no log is active, so "" is returned.
        try { return File.ReadAllText(Path.Combine(folder, "active.txt")).Trim(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return ""; }
    }

    public static void SaveActive(string folder, string name)
    {
        try
        {
            Directory.CreateDirectory(folder);
            // A failed write is ignored. The active choice then simply doesn't survive a restart.
            File.WriteAllText(Path.Combine(folder, "active.txt"), name);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
