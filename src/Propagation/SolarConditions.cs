using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace FT710Remote.Propagation;

/// <summary>
/// Sun and band-condition indices from hamqsl.com's public band-conditions
/// feed — one XML document per refresh. Values are kept as the feed's own
/// text ("QUIET", "Good", "B1.2"...); the level helpers grade them for display.
/// </summary>
public sealed record SolarConditions(
    DateTime? UpdatedUtc,
    string SolarFlux,
    string Sunspots,
    string AIndex,
    string KIndex,
    string XRay,
    string GeomagField,
    string SignalNoise,
    IReadOnlyList<BandCondition> Bands)
{
    /// <summary>The feed's band groups, in the page's reading order — only
    /// groups actually present are returned, so a future feed adding a row
    /// still parses, merely appended at the end.</summary>
    public static readonly string[] BandOrder =
    {
        "80m-40m", "30m-20m", "17m-15m", "12m-10m"
    };

    public static SolarConditions Parse(string xml)
    {
        // The feed's elements carry its own names ("solarflux", "kindex"...).
        // No DTD.
        XDocument document;
        // Prohibit makes a document that carries a DTD throw instead of expanding entities, and a
        // null resolver fetches nothing external.
        XmlReaderSettings settings = new()
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null
        };
        using (XmlReader reader = XmlReader.Create(new StringReader(xml), settings))
        {
            document = XDocument.Load(reader);
        }
        // The lookup is under the root, not the root itself, so <solardata> must be a child of the
        // top element.
        XElement data = (document.Root?.Element("solardata"))
            ?? throw new FormatException("No <solardata> in the solar feed.");

        // A missing element reads as "" instead of null, which keeps every record field non-null
        // for the level helpers.
        string Value(string name) => ((string)data.Element(name))?.Trim() ?? "";

        // The keys ignore case, so "80M-40M" and "80m-40m" fall into one group, matching the
        // comparer used against BandOrder below.
        Dictionary<string, string> day = new(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, string> night = new(StringComparer.OrdinalIgnoreCase);
        foreach (XElement band in data.Element("calculatedconditions")?.Elements("band")
                                 ?? Enumerable.Empty<XElement>())
        {
            // A time attribute that is missing or anything other than "night" files the rating
            // under day. A later element with the same group and time overwrites an earlier one.
            string band_group = ((string)band.Attribute("name"))?.Trim() ?? "";
            string when = ((string)band.Attribute("time"))?.Trim() ?? "";
            // Rows with no name are dropped, so a blank key never reaches the band list.
            if (band_group.Length == 0) continue;
            (when.Equals("night", StringComparison.OrdinalIgnoreCase) ? night : day)[band_group]
                = band.Value.Trim();
        }

        // Page order first, then anything else in the document, day/night
        // merged per group.
        List<BandCondition> bands = BandOrder.Where(band_group => day.ContainsKey(band_group) || night.ContainsKey(band_group))
            .Concat(day.Keys.Concat(night.Keys).Distinct(StringComparer.OrdinalIgnoreCase)
                .Where(band_group => !BandOrder.Contains(band_group, StringComparer.OrdinalIgnoreCase)))
            .Select(band_group => new BandCondition(band_group,
                day.GetValueOrDefault(band_group, "-"),
                night.GetValueOrDefault(band_group, "-")))
            .ToList();

        SolarConditions result = new(
            UpdatedUtc: ParseUpdated(Value("updated")),
            SolarFlux: Value("solarflux"),
            Sunspots: Value("sunspots"),
            AIndex: Value("aindex"),
            KIndex: Value("kindex"),
            XRay: Value("xray"),
            GeomagField: Value("geomagfield"),
            SignalNoise: Value("signalnoise"),
            Bands: bands);
        // This throws only when flux, K and every band are all missing. A feed that has only a
        // sunspot count still parses, with empty strings elsewhere.
        if (result.SolarFlux.Length == 0 && result.KIndex.Length == 0 && bands.Count == 0)
            throw new FormatException("The solar feed carried no data.");
        return result;
    }

    /// <summary>"06 Aug 2025 1200" (GMT) → UTC; null when unparseable.</summary>
    internal static DateTime? ParseUpdated(string text)
    {
        string t = text.Trim();
        // "GMT" is just UTC; normalise the label for the parser.
        if (t.EndsWith("GMT", StringComparison.OrdinalIgnoreCase)
            || t.EndsWith("UTC", StringComparison.OrdinalIgnoreCase))
            t = t[..^3].Trim();
        // Both formats are needed because the day may come with or without a leading zero.
        // AssumeUniversal with AdjustToUniversal yields Kind=Utc without a shift, so "06 Aug 2025
        // 1200" gives 12:00 UTC.
        return DateTime.TryParseExact(
                t,
                new[] { "dd MMM yyyy HHmm", "d MMM yyyy HHmm" },
                CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                out DateTime parsed)
            ? parsed
            : null;
    }

    /// <summary>K index severity: 0-2 settled, 3-4 unsettled, 5-9 storm.</summary>
    public static ConditionLevel KLevel(string k) => Int(k) switch
    {
        null => ConditionLevel.Neutral,
        <= 2 => ConditionLevel.Good,
        <= 4 => ConditionLevel.Fair,
        _ => ConditionLevel.Poor
    };

    /// <summary>A index severity: quiet under ~8, active under ~30, a storm above.</summary>
    public static ConditionLevel ALevel(string a) => Int(a) switch
    {
        null => ConditionLevel.Neutral,
        <= 7 => ConditionLevel.Good,
        <= 29 => ConditionLevel.Fair,
        _ => ConditionLevel.Poor
    };

    /// <summary>X-ray flare class: A/B background, C elevated, M/X flares.</summary>
    public static ConditionLevel XRayLevel(string xray)
    {
        // Only the leading class letter is graded, so "B1.2" and "B9" are both Good. Empty text
        // falls through to Neutral.
        string t = xray.Trim().ToUpperInvariant();
        return t.StartsWith('A') || t.StartsWith('B') ? ConditionLevel.Good
            : t.StartsWith('C') ? ConditionLevel.Fair
            : t.StartsWith('M') || t.StartsWith('X') ? ConditionLevel.Poor
            : ConditionLevel.Neutral;
    }

    /// <summary>Geomagnetic field: storm is poor, active or unsettled fair, quiet good.</summary>
    public static ConditionLevel GeomagLevel(string field)
    {
        // STORM is tested first, so a text containing both it and ACTIVE grades Poor.
        string t = field.ToUpperInvariant();
        return t.Contains("STORM") ? ConditionLevel.Poor
            : t.Contains("ACTIVE") || t.Contains("UNSETT") ? ConditionLevel.Fair
            : t.Contains("QUIET") ? ConditionLevel.Good
            : ConditionLevel.Neutral;
    }

    /// <summary>An HF band's verdict.</summary>
    public static ConditionLevel BandLevel(string condition) => condition.Trim().ToUpperInvariant() switch
    {
        "GOOD" => ConditionLevel.Good,
        "FAIR" => ConditionLevel.Fair,
        "POOR" => ConditionLevel.Poor,
        _ => ConditionLevel.Neutral
    };

    /// <summary>
    /// Only whole numbers count. "2.33" or "" gives null, which the K and A grades show as Neutral.
    /// </summary>
    private static int? Int(string text)
        => int.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) ? value : null;
}
