using System.Text.Json.Serialization;
using FT710Remote.Cluster;

namespace FT710Remote.Radio;

/// <summary>
/// The console's band stack: per band, the position last left there and, apart from it, the
/// position last left in CW, so a phone visit never replaces the CW position; and per band and
/// mode, the tuning step and scope span. Bands are named as the band buttons name them ("20").
/// </summary>
public sealed class BandStack
{
    [JsonInclude] private Dictionary<string, BandStackEntry> Positions { get; set; } = new();
    [JsonInclude] private Dictionary<string, BandStackEntry> CwPositions { get; set; } = new();
    [JsonInclude] private Dictionary<string, BandTuning> Tunings { get; set; } = new();

    /// <summary>Records the position on a band; a CW position is also kept as the band's CW position.
    /// Returns whether anything changed.</summary>
    public bool Remember(string band, BandStackEntry entry)
    {
        var changed = Store(Positions, band, entry);
        if (IsCwMode(entry.Mode)) changed |= Store(CwPositions, band, entry);
        return changed;
    }

    /// <summary>The position last left on the band, in any mode.</summary>
    public BandStackEntry? Recall(string band) => Positions.GetValueOrDefault(band);

    /// <summary>The position last left on the band in CW.</summary>
    public BandStackEntry? RecallCw(string band) => CwPositions.GetValueOrDefault(band);

    public bool RememberTuning(string key, BandTuning tuning) => Store(Tunings, key, tuning);

    public BandTuning? RecallTuning(string key) => Tunings.GetValueOrDefault(key);

    /// <summary>"20|USB"; every CW mode shares one key per band, "20|CW".</summary>
    public static string TuningKey(string band, string mode) => band + "|" + (IsCwMode(mode) ? "CW" : mode);

    public static bool IsCwMode(string? mode) => mode is "CW" or "CW-L" or "CW-R";

    /// <summary>Whether the band plan gives the band a CW segment (GEN has none).</summary>
    public static bool HasCwSection(string band) => BandPlan.CwSegment(band + "m") is not null;

    /// <summary>Whether hz lies from the band's bottom up to, not including, the top of its CW segment.</summary>
    public static bool InCwSection(string band, long hz) =>
        BandPlan.CwSegment(band + "m") is var (low, top) && hz >= low && hz < top;

    private static bool Store<T>(Dictionary<string, T> map, string key, T value) where T : class
    {
        if (map.TryGetValue(key, out var old) && old.Equals(value)) return false;
        map[key] = value;
        return true;
    }
}
