using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace FT710Remote.Cluster;

/// <summary>
/// One Packet DX Spot.
///
/// <para>Format of a live spot line:<br/>
/// <c>DX de &lt;spotter&gt;:   &lt;kHz&gt;  &lt;dx call&gt;   &lt;comment&gt;   &lt;hhmm&gt;Z</c></para>
///
/// <para>The band is derived from the received frequency. The mode is taken from
/// comment tokens when present, otherwise inferred from the frequency.</para>
/// </summary>
public sealed record DxSpot(
    DateTime   ReceivedUtc,
    string     Spotter,
    long       FrequencyHz,
    string     DxCall,
    string     Comment,
    string     SpotTime)
{
    /// <summary>
    /// Both the colon after the spotter and the trailing hhmmZ are optional. The comment group is
    /// lazy, so a trailing time goes to the time group rather than into the comment.
    /// </summary>
    static readonly Regex Line = new(
        @"^DX de\s+(?<spotter>[A-Z0-9/\-#]+):?\s+(?<khz>\d+(?:\.\d+)?)\s+(?<dx>[A-Z0-9/]+)\s*(?<comment>.*?)\s*(?<time>\d{4}Z)?\s*$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// History lines put the frequency first, then the call, a date such as 5-Jan-2024, the time,
    /// the comment, and the spotter in angle brackets at the end.
    /// </summary>
    static readonly Regex History = new(
        @"^\s*(?<khz>\d+(?:\.\d+)?)\s+(?<dx>[A-Z0-9/]+)\s+\d{1,2}-[A-Za-z]{3}-\d{4}\s+(?<time>\d{4}Z)\s*(?<comment>.*?)\s*<(?<spotter>[^>]+)>\s*$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>The band label, or empty when the frequency is outside any band.</summary>
    public string Band => BandPlan.BandOf(FrequencyHz) ?? "";
    /// <summary>
    /// A comment token outranks the frequency; see ModeFor.
    /// </summary>
    public string Mode => BandPlan.ModeFor(FrequencyHz, Comment);
    /// <summary>
    /// This can differ from Mode: a comment token such as OLIVIA or FST4 makes the category Digital
    /// even when Mode fell back to a sideband.
    /// </summary>
    public string ModeCategory => BandPlan.ModeCategoryFor(FrequencyHz, Comment, Mode);

    /// <summary>The column form of the frequency, in kilohertz to one decimal.</summary>
    public string FrequencyText => (FrequencyHz / 1000.0).ToString("0.0", CultureInfo.InvariantCulture);
    /// <summary>
    /// InLog and Historic are not constructor parameters, so they only change through
    /// with-expressions or initialisers.
    /// </summary>
    public bool InLog { get; init; }
    public bool Historic { get; init; }

    /// <summary>A check in the In-Log column, or nothing.</summary>
    public string InLogText => InLog ? "✓" : "";

    /// <summary>Parses a line of spot history; the result is marked historic.</summary>
    public static DxSpot ParseHistory(string line)
    {
        // A failed match or an unparseable frequency gives null, just as in Parse.
        var m = History.Match(line);
        if (!m.Success || !double.TryParse(m.Groups["khz"].Value, NumberStyles.Float,
                                           CultureInfo.InvariantCulture, out double khz))
            return null;
        // Kilohertz are rounded to whole hertz, for example 7047.5 kHz becomes 7,047,500 Hz.
        long hz = (long)Math.Round(khz * 1000d);
        // The accepted range is 100 kHz to 450 MHz inclusive.
        if (hz < 100000L || hz > 450000000L) return null;
        return new DxSpot(DateTime.UtcNow, m.Groups["spotter"].Value.Trim().ToUpperInvariant(),
            hz, m.Groups["dx"].Value.ToUpperInvariant(), m.Groups["comment"].Value.Trim(),
            m.Groups["time"].Value) { Historic = true };
    }

    /// <summary>Null when the line is not a spot (greeting, login banner, etc.).</summary>
    public static DxSpot Parse(string line)
    {
        // The line is trimmed first because the pattern is anchored at both ends.
        var m = Line.Match(line.Trim());
        if (!m.Success) return null;
        if (!double.TryParse(m.Groups["khz"].Value, NumberStyles.Float,
                             CultureInfo.InvariantCulture, out double khz)) return null;
        // For example, 14074 kHz becomes 14,074,000 Hz.
        long hz = (long)Math.Round(khz * 1000d);
        if (hz < 100000L || hz > 450000000L) return null;     // not plausibly a ham band
        return new DxSpot(
            DateTime.UtcNow,
            m.Groups["spotter"].Value.TrimEnd(':').ToUpperInvariant(),
            hz,
            m.Groups["dx"].Value.ToUpperInvariant(),
            m.Groups["comment"].Value.Trim(),
            m.Groups["time"].Value);
    }
}

public static class BandPlan
{
    // name, low, high (inclusive, Hz), and the top of the CW segment.
    static readonly (string Name, long Lo, long Hi, long Cw)[] Bands =
    {
        ("160m", 1_810_000, 2_000_000, 1_838_000),
        ("80m",  3_500_000, 4_000_000, 3_570_000),
        ("60m",  5_250_000, 5_450_000, 5_354_000),
        ("40m",  7_000_000, 7_300_000, 7_040_000),
        ("30m", 10_100_000, 10_150_000, 10_150_000),
        ("20m", 14_000_000, 14_350_000, 14_070_000),
        ("17m", 18_068_000, 18_168_000, 18_095_000),
        ("15m", 21_000_000, 21_450_000, 21_070_000),
        ("12m", 24_890_000, 24_990_000, 24_915_000),
        ("10m", 28_000_000, 29_700_000, 28_070_000),
        ("6m",  50_000_000, 54_000_000, 50_100_000),
        ("4m",  70_000_000, 70_500_000, 70_100_000),
        ("2m", 144_000_000,148_000_000,144_150_000),
    };

    /// <summary>
    /// When no band matches, FirstOrDefault returns the default tuple, so the result is null; Band
    /// turns that into an empty string.
    /// </summary>
    public static string BandOf(long hz)
        => Bands.FirstOrDefault(b => hz >= b.Lo && hz <= b.Hi).Name;

    /// <summary>A band's bottom and the top of its CW segment, or null for a band not in the plan.</summary>
    public static (long Lo, long Top)? CwSegment(string name)
        => Bands.FirstOrDefault(b => b.Name == name) is { Name: not null } band ? (band.Lo, band.Cw) : null;

    static readonly string[] DigitalModes =
    {
        "FT8", "FT4", "FT2", "RTTY", "PSK", "PSK31", "PSK63", "JT65", "JT9", "Q65",
        "JS8", "MFSK", "MFSK16", "OLIVIA", "FST4", "MSK144", "QRA64", "HELL", "THOR",
        "DOMINO", "MT63", "DIGI", "DIGITAL", "DATA",
    };

    /// <summary>
    /// Kilohertz values. Any spot within 3 kHz of one of these counts as DATA.
    /// </summary>
    static readonly double[] DigitalKhz =
    {   // common digital calling frequencies
        1840, 3573, 3575, 5357, 7074, 7047.5, 10136, 10140, 14074, 14080,
        18100, 18104, 21074, 21140, 24915, 24919, 28074, 28180, 50313, 50318, 70154
    };

    public static string ModeFor(long hz, string comment)
    {
        // The comment is padded with spaces so " FM " and " AM " also match as the first or last
        // word.
        string c = " " + comment.ToUpperInvariant() + " ";
        // Mode tokens in the comment take precedence.
        if (Has(c, "FT8") || Has(c, "FT4") || Has(c, "RTTY") || Has(c, "PSK")
            || Has(c, "JS8") || Has(c, "DIGI"))               return "DATA";
        // The digital tokens are tested first, so a comment holding both FT8 and CW gives DATA.
        if (Has(c, "CW"))                                      return "CW";
        if (Has(c, " FM "))                                    return "FM";
        if (Has(c, " AM "))                                    return "AM";
        // A generic SSB hint still resolves to USB or LSB from the frequency.
        if (Has(c, "SSB") || Has(c, "USB") || Has(c, "LSB"))   return Sideband(hz);

        // No comment hint: infer from the frequency.
        double khz = hz / 1000.0;
        // For example, 14076.0 kHz is 2 kHz from 14074 and gives DATA. This test runs before the
        // CW-segment check.
        if (DigitalKhz.Any(d => Math.Abs(khz - d) < 3)) return "DATA";
        var band = Bands.FirstOrDefault(b => hz >= b.Lo && hz <= b.Hi);
        // For example, 14030 kHz is below 14,070,000 Hz and gives CW. On 30m the CW top equals the
        // band top, so only the exact top edge falls through.
        if (band.Name is not null && hz < band.Cw) return "CW";     // in the CW segment of the band
        // This span is checked only after the CW segment, and 29.5–29.7 MHz lies above the 10m CW
        // top.
        if (hz >= 29_500_000 && hz <= 29_700_000)  return "FM";
        return Sideband(hz);
    }

    public static string ModeCategory(string mode)
    {
        // Any mode not listed falls back to Phone.
        return mode.ToUpperInvariant() switch
        {
            "CW" or "CW-U" or "CW-L" => "CW",
            "DATA" or "RTTY" or "DATA-U" or "DATA-L"
                or "RTTY-U" or "RTTY-L" or "PSK" => "Digital",
            "AM" or "FM" or "FM-N" or "LSB" or "USB" or "SSB" => "Phone",
            _ => "Phone",
        };
    }

    public static string ModeCategoryFor(long hz, string comment, string mode)
    {
        string c = " " + comment.ToUpperInvariant() + " ";
        // Whole-token matching: FT8 matches "FT8 TNX" but not "FT8X", because the lookarounds
        // reject adjacent letters and digits.
        if (DigitalModes.Any(candidate => HasToken(c, candidate))) return "Digital";
        if (HasToken(c, "CW")) return "CW";
        return ModeCategory(mode);
    }

    /// <summary>
    /// USB at 10 MHz and above and across 60m; LSB below.
    /// </summary>
    static string Sideband(long hz) => hz >= 10_000_000 || (hz >= 5_250_000 && hz <= 5_450_000) ? "USB" : "LSB";
    static bool Has(string c, string t) => c.Contains(t, StringComparison.Ordinal);
    static bool HasToken(string text, string token)
        => Regex.IsMatch(text, "(?<![A-Z0-9])" + Regex.Escape(token) + "(?![A-Z0-9])",
            RegexOptions.CultureInvariant);

    /// <summary>
    /// "All" comes first as the no-filter choice. The remaining names follow the order of Bands.
    /// </summary>
    public static readonly string[] BandNames =
        { "All", "160m","80m","60m","40m","30m","20m","17m","15m","12m","10m","6m","4m","2m" };
}
