using System.IO;

namespace FT710Remote.Logbook;

/// <summary>
/// Locates the DXCC entity (and geographic coordinates) for a callsign, using the cty.dat
/// entity table (see <see cref="CtyDat"/>).
///
/// The lookup follows cty.dat's matching rule: an EXACT call match — an "=CALL" alias
/// listed in the table — wins outright, and any prefix rule, however long, is only
/// fallback. Portable operation is handled as well: "F/K0ABC" locates as France even
/// though the prefix list also says "K" → United States.
///
/// The data (embedded cty.dat) is parsed once, on first use.
/// </summary>
public static class PrefixLocator
{
    public sealed record Match(string Country, double Lat, double Lon, double? UtcOffsetHours = null,
        int? CqZone = null, int? ItuZone = null);

    private sealed record Data(Dictionary<string, Match> Prefixes, Dictionary<string, Match> ExactCalls);

    private static readonly Lazy<Data> _data = new(Load);

    public static Match? Locate(string callsign)
    {
        // Matching is on upper-case keys; a null or blank call returns null before the table is
        // loaded.
        string call = (callsign ?? "").Trim().ToUpperInvariant();
        if (call.Length == 0) return null;

        var data = _data.Value;

        // An exact (non-prefix) match is the strongest kind of knowledge.
        if (data.ExactCalls.TryGetValue(call, out Match? exact)) return exact;

        // Portable operation uses COUNTRY/CALL or CALL/COUNTRY. The prefix is the shortest part.
        var parts = call.Split('/', StringSplitOptions.RemoveEmptyEntries);
        // Suffixes like "/P" or "/3" are dropped so they are never read as a prefix; if every part
        // is a suffix, all parts are tried rather than none.
        var candidates = parts.Where(p => !IsSuffix(p)).ToArray();
        if (candidates.Length == 0) candidates = parts;

        // Try each candidate as an exact call, else as a prefix, shortest candidate first.
        foreach (string cand in candidates.OrderBy(p => p.Length))
        {
            // Each part is checked as an exact call before its prefix, so "F/K0ABC" yields France
            // from "F" before "K0ABC" is ever prefix-matched.
            if (data.ExactCalls.TryGetValue(cand, out Match? ec)) return ec;
            var byPrefix = LongestPrefix(data, cand);
            if (byPrefix != null) return byPrefix;
        }
        return null;
    }

    /// <summary>
    /// The CQ and ITU zones that apply to <paramref name="callsign"/> — the entity's, or a
    /// per-call override when cty.dat lists the call exactly.
    /// </summary>
    /// <remarks>
    /// For US and Canadian calls not listed exactly, the zone comes from the call's digit:
    /// US 6/7 → CQ 3, ITU 6; 0/5/9 → CQ 4, ITU 7; 8 → CQ 4, ITU 8; the rest CQ 5, ITU 8.
    /// Canada VE/VA: 3-6 → CQ 4, 7 → CQ 3, 8 → CQ 1, the rest as the entity has it; the ITU
    /// zone stays the entity's.
    /// </remarks>
    public static (int? Cq, int? Itu) Zones(string callsign)
    {
        var match = Locate(callsign);
        if (match is null) return (null, null);

        string call = (callsign ?? "").Trim().ToUpperInvariant();
        // An exact listing may carry its own zone override, so the digit rules below must not
        // replace it.
        if (_data.Value.ExactCalls.ContainsKey(call)) return (match.CqZone, match.ItuZone);

        // The digit comes from a "/digit" part if present, else from the shortest non-suffix part.
        string[] parts = call.Split('/', StringSplitOptions.RemoveEmptyEntries);
        string prefix = parts.Where(p => !IsSuffix(p)).OrderBy(p => p.Length).FirstOrDefault() ?? call;
        // An explicit "/digit" part wins over the prefix's own digit: for "W1ABC/6" the digit is
        // '6', giving CQ 3, ITU 6 rather than the '1' zones.
        char digit = parts.FirstOrDefault(p => p.Length == 1 && char.IsDigit(p[0]))?[0]
                     ?? prefix.FirstOrDefault(char.IsDigit);
        // char.FirstOrDefault returns '\0' when the prefix has no digit, which is the sentinel
        // tested here.
        if (digit == '\0') return (match.CqZone, match.ItuZone);  // prefix-only: no digit to salvage

        switch (match.Country)
        {
            case "United States":
            case "United States of America":
                return digit switch
                {
                    '6' or '7' => (3, 6),
                    '0' or '5' or '9' => (4, 7),
                    '8' => (4, 8),
                    _ => (5, 8)
                };
            case "Canada":
                // Only VE/VA prefixes follow the digit mapping; other Canadian prefixes keep the
                // entity's zones.
                if (prefix.StartsWith("VE") || prefix.StartsWith("VA"))
                    return digit switch
                    {
                        '3' or '4' or '5' or '6' => (4, match.ItuZone),
                        '7' => (3, match.ItuZone),
                        '8' => (1, match.ItuZone),
                        _ => (match.CqZone, match.ItuZone)
                    };
                return (match.CqZone, match.ItuZone);
            default:
                return (match.CqZone, match.ItuZone);
        }
    }

    /// <summary>
    /// Whether cty.dat lists <paramref name="call"/> exactly, as an "=CALL" alias.
    /// </summary>
    public static bool IsListedCall(string call) => _data.Value.ExactCalls.ContainsKey(call);

    /// <summary>
    /// True when a leading part of <paramref name="call"/>, at most <paramref name="maxLength"/>
    /// characters long, is a prefix rule in cty.dat.
    /// </summary>
    public static bool HasListedPrefix(string call, int maxLength)
    {
        var prefixes = _data.Value.Prefixes;
        // Counts down from the shorter of maxLength and the call length, so a maxLength beyond the
        // call never slices out of range.
        for (int i = Math.Min(maxLength, call.Length); i >= 1; i--)
            if (prefixes.ContainsKey(call[..i])) return true;
        return false;
    }

    // A "/x" part that is a portable/mode designator, not a prefix.
    private static bool IsSuffix(string part) =>
        part.Length == 1 && char.IsDigit(part[0]) ||
        part is "MM" or "AM" or "LH" or "QRP" or "LGT" or "BCN" or "QRPP" or "A" or "M" or "P" or "R";

    private static Match? LongestPrefix(Data data, string s)
    {
        // Longest first, so "KH6" is tried before "KH" and "K"; returns on the first hit.
        for (int len = s.Length; len >= 1; len--)
        {
            if (data.Prefixes.TryGetValue(s[..len], out var m)) return m;
        }
        return null;
    }

    private static Data Load()
    {
        var prefixes = new Dictionary<string, Match>(StringComparer.Ordinal);
        var exact = new Dictionary<string, Match>(StringComparer.Ordinal);
        try
        {
            var asm = System.Reflection.Assembly.GetExecutingAssembly();
            string? resource = asm.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith("cty.dat", StringComparison.OrdinalIgnoreCase));
            // With no embedded table both maps stay empty and every lookup returns null.
            if (resource is null) return new Data(prefixes, exact);

            using var stream = asm.GetManifestResourceStream(resource)!;
            using var reader = new StreamReader(stream);

            Match? owner = null;   // the entity whose alias tokens follow
            string? line;
            while ((line = reader.ReadLine()) != null)
            {
                if (line.Length == 0) continue;

                if (!char.IsWhiteSpace(line[0]))
                {
                    // Header line: colon-separated fields — country:cqZone:ituZone:continent:lat:lon:gmtOffset:prefix(primary)
                    var f = line.Split(':');
                    // A malformed header clears the owner so its alias lines are skipped instead
                    // of being attached to the previous entity.
                    if (f.Length < 8) { owner = null; continue; }

                    if (!double.TryParse(f[4].Trim(), System.Globalization.NumberStyles.Float,
                                         System.Globalization.CultureInfo.InvariantCulture, out double lat) ||
                        !double.TryParse(f[5].Trim(), System.Globalization.NumberStyles.Float,
                                         System.Globalization.CultureInfo.InvariantCulture, out double lon))
                    { owner = null; continue; }

                    // Full precision preserved (half-hour zones like Darwin's +9.5 count);
                    // sign inverted to real convention — east-of-GMT is positive.
                    double? utcOffset = double.TryParse(f[6].Trim(), System.Globalization.NumberStyles.Float,
                                                        System.Globalization.CultureInfo.InvariantCulture, out double off)
                                         ? -off : null;

                    // cty.dat writes longitude with west positive, so it is negated here to make
                    // east positive; a stored "74.0" west becomes -74.0.
                    owner = new Match(f[0].Trim(), lat, -lon, utcOffset, ZoneNumber(f[1]), ZoneNumber(f[2]));
                    continue;
                }

                // Alias lines: comma-separated tokens, ended by ';' on the last line of the entity.
                if (owner is null) continue;
                // Only a trailing ';' is trimmed; Base also cuts at ';' in case one remains inside
                // a token.
                var tokens = line.Trim().TrimEnd(';').Split(',', StringSplitOptions.RemoveEmptyEntries);
                foreach (var raw in tokens)
                {
                    string t = raw.Trim();
                    if (t.Length == 0) continue;

                    bool isExact = t[0] == '=';
                    string body = isExact ? t[1..] : t;
                    string key = Base(body);
                    if (key.Length == 0) continue;

                    var map = isExact ? exact : prefixes;
                    // TryAdd keeps the first entity that names a token, so a prefix listed under
                    // two entities resolves to whichever comes earlier in the file.
                    map.TryAdd(key, WithZones(owner, t));  // first (highest-priority) occurrence wins
                }
            }
        }
        catch
        {
            // Leave whatever was loaded; callers tolerate a null result.
        }
        return new Data(prefixes, exact);
    }

    /// <summary>
    /// NumberStyles.None rejects signs and spaces inside the number, so "-3" or "3.0" gives null
    /// rather than a zone.
    /// </summary>
    private static int? ZoneNumber(string text) =>
        int.TryParse(text.Trim(),
                     System.Globalization.NumberStyles.None,
                     System.Globalization.CultureInfo.InvariantCulture, out int number) ? number : null;

    // A token's own (CQ) or [ITU] override applies to that token only — not to the entity's
    // other aliases, because the override travels with the token it is written on.
    private static Match WithZones(Match entity, string token)
    {
        int? cq = Between(token, '(', ')');   // CQ zone override
        int? itu = Between(token, '[', ']');  // ITU zone override
        return cq is null && itu is null
            ? entity
            : entity with { CqZone = cq ?? entity.CqZone, ItuZone = itu ?? entity.ItuZone };
    }

    private static int? Between(string token, char open, char close)
    {
        int start = token.IndexOf(open);
        int end = start < 0 ? -1 : token.IndexOf(close, start + 1);
        // A missing close bracket, or one before the open bracket, gives end <= start and so no
        // override.
        return end > start ? ZoneNumber(token[(start + 1)..end]) : null;
    }

    // The literal call portion of a token: everything before any marker or range.
    private static string Base(string token)
    {
        // Everything from the first marker on is dropped: "=K1ABC(4)[8]" keys as "K1ABC", with the
        // zones read separately by WithZones.
        int cut = token.IndexOfAny(['(', '[', '<', '{', '~', ';']);
        if (cut >= 0) token = token[..cut];
        return token.Trim().ToUpperInvariant();
    }
}
