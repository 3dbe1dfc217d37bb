using System.ComponentModel;
using System.Globalization;

namespace FT710Remote.Propagation;

/// <summary>One figure and how well it reads, for the solar panel.</summary>
public sealed record SolarFigure(string Text, ConditionLevel Level)
{
    public static readonly SolarFigure None = new("-", ConditionLevel.Neutral);

    /// <summary>
    /// An empty string becomes None, so it renders as "-" with neutral level instead of a blank
    /// cell.
    /// </summary>
    public static SolarFigure Of(string text, ConditionLevel level) =>
        text.Length == 0 ? None : new(text, level);
}

/// <summary>One row of the solar panel's per-band grid.</summary>
public sealed record BandRow(string Band, SolarFigure Day, SolarFigure Night);

/// <summary>The reported day and night condition of one band range, as the source words it.</summary>
public sealed record BandCondition(string Band, string Day, string Night);

/// <summary>
/// What the propagation screen shows.
///
/// Every value is an already-formatted string (or an already-stated absence), so
/// binding adds none of its own: a missing value renders as an explicit blank,
/// never as whatever a formatter would compose from "0" and a missing marker.
/// </summary>
public sealed class PropagationViewModel : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    // ---- the MUF map ----

    public bool HasMap { get; private set; }
    public bool MapStale { get; private set; }
    public string MapMessage { get; private set; } = "Loading MUF map…";

    /// <summary>The short state line shown with the map ("UPDATED 00:42 UTC · OUT OF DATE"). Empty when there is no map.</summary>
    public string MapStatusText { get; private set; } = "";

    // ---- solar conditions ----

    public SolarFigure Sfi { get; private set; } = SolarFigure.None;
    public SolarFigure Sunspots { get; private set; } = SolarFigure.None;
    public SolarFigure AIndex { get; private set; } = SolarFigure.None;
    public SolarFigure KIndex { get; private set; } = SolarFigure.None;
    public SolarFigure XRay { get; private set; } = SolarFigure.None;
    public SolarFigure Geomag { get; private set; } = SolarFigure.None;
    public IReadOnlyList<BandRow> Bands { get; private set; } = Array.Empty<BandRow>();
    public string SolarUpdatedText { get; private set; } = "";

    /// <summary>The solar state line ("OUT OF DATE", "NO SOLAR DATA · RETRYING"). Empty when fresh.</summary>
    public string SolarStatusText { get; private set; } = "";

    /// <summary>True once there is solar data or a failed attempt to get it; the box then shows, saying which.</summary>
    public bool ShowSolarBox { get; private set; }
    public bool HasSolar { get; private set; }
    public bool SolarStale { get; private set; }

    public void Update(PropagationSnapshot s, DateTime nowUtc)
    {
        HasMap = s.Map is not null;
        MapStale = PropagationFeed.IsMapStale(s, nowUtc);
        // The message is only visible while HasMap is false, so it reads as loading until the feed
        // reports a failure, then says whether the cause was the connection or the source.
        MapMessage = !s.MapFailed
            ? "Loading MUF map…"
            : s.MapOffline
                ? "MUF map unavailable: no connection and no saved map. Retrying automatically."
                : "MUF map unavailable: KC2G did not send a usable map and there is no saved map. Retrying automatically.";
        MapStatusText = HasMap ? MapStatus(s, nowUtc) : "";

        HasSolar = s.Solar is not null;
        // A failed fetch is a state worth showing too, so the box appears and says
        // so rather than staying hidden.
        ShowSolarBox = HasSolar || s.SolarFailed;
        SolarStale = PropagationFeed.IsSolarStale(s, nowUtc);
        // Figures are replaced only when there is solar data; otherwise the last shown values are
        // kept and the status line reports the absence.
        if (s.Solar is { } c)
        {
            Sfi = SolarFigure.Of(c.SolarFlux, ConditionLevel.Neutral);
            Sunspots = SolarFigure.Of(c.Sunspots, ConditionLevel.Neutral);
            AIndex = SolarFigure.Of(c.AIndex, SolarConditions.ALevel(c.AIndex));
            KIndex = SolarFigure.Of(c.KIndex, SolarConditions.KLevel(c.KIndex));
            XRay = SolarFigure.Of(c.XRay, SolarConditions.XRayLevel(c.XRay));
            Geomag = SolarFigure.Of(c.GeomagField, SolarConditions.GeomagLevel(c.GeomagField));
            Bands = c.Bands.Select(b => new BandRow(ShortBand(b.Band), SolarFigure.Of(b.Day, SolarConditions.BandLevel(b.Day)),
                                                    SolarFigure.Of(b.Night, SolarConditions.BandLevel(b.Night)))).ToList();
            // A report without an update time shows a blank rather than a made-up time.
            SolarUpdatedText = c.UpdatedUtc is { } u ? Utc(u, nowUtc) : "";
        }
        // Fresh data gives an empty line; stale data says whether the last fetch failed (saved
        // data shown) or the data is just old.
        SolarStatusText = HasSolar ? (SolarStale ? (s.SolarFailed ? "OFFLINE · SAVED DATA" : "OUT OF DATE") : "")
                                   : "NO SOLAR DATA · RETRYING";

        // An empty property name tells WPF that every property changed, so one event refreshes all
        // bindings.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
    }

    private string MapStatus(PropagationSnapshot s, DateTime nowUtc)
    {
        string when = s.MapTimeUtc is { } u ? "UPDATED " + Utc(u, nowUtc) : "MAP TIME UNKNOWN";
        // Flags appear only when the map is stale: a failed fetch names its cause, a source that
        // stopped publishing comes next, and a map with no time gets no flag because the time line
        // already says so.
        string? flags = MapStale
            ? (s.MapFailed
                ? (s.MapOffline ? "OFFLINE, SAVED MAP" : "KC2G ERROR, SAVED MAP")
                : (PropagationFeed.IsSourceBehind(s, nowUtc) ? "KC2G NOT UPDATING"
                   : s.MapTimeUtc is null ? null
                   : "OUT OF DATE"))
            : null;
        return flags is null ? when : when + " · " + flags;
    }

    /// <summary>Shortens a band range such as "80m-40m" to "80-40m".</summary>
    internal static string ShortBand(string band) =>
        band.Replace("m-", "-", StringComparison.OrdinalIgnoreCase);

    internal static string Utc(DateTime utc, DateTime nowUtc)
    {
        // A time from today shows as "00:42 UTC"; an earlier day adds the date, as "03 Mar 00:42
        // UTC".
        string time = utc.Date == nowUtc.Date
            ? utc.ToString("HH:mm", CultureInfo.InvariantCulture)
            : utc.ToString("dd MMM HH:mm", CultureInfo.InvariantCulture);
        return time + " UTC";
    }
}
