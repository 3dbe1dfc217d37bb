using System.Globalization;

namespace FT710Remote.Radio;

/// <summary>
/// One contact in the log book. Date/Time/Frequency are the display
/// projections; the Name..SrxString tail is optional.
/// </summary>
public sealed record LogEntry(DateTime Utc, string Call, long FrequencyHz, string Mode, string? Sent, string? Received, string? Notes,
    string? Name = null, string? Qth = null, string? Country = null, string? Grid = null, double? Lat = null, double? Lon = null,
    double? DistanceKm = null, double? DistanceMi = null, double? Bearing = null, bool? LocationApprox = null, QrzSync? Qrz = null,
    long? QrzLogId = null, string? ContestId = null, int? Stx = null, int? Srx = null, string? StxString = null, string? SrxString = null)
{
    public string Date => Utc.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    public string Time => Utc.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
    /// <summary>
    /// Decimal division keeps exact hertz, so 14074000 shows as "14.074000".
    /// </summary>
    public string Frequency => (FrequencyHz / 1_000_000m).ToString("0.000000", CultureInfo.InvariantCulture);

    // "≈ " marks an approximate location fix.
    private string Approx => LocationApprox == true ? "≈ " : "";

    /// <summary>
    /// Prefers the stored miles value; otherwise converts kilometres at 1.609344 km per mile. With
    /// neither set the result is null and the text is empty. Example: 16.09344 km gives "10 mi";
    /// 2000 mi gives "2,000 mi".
    /// </summary>
    public string DistanceText => (DistanceMi ?? DistanceKm / 1.609344) is double v ? Approx + v.ToString("#,0", CultureInfo.InvariantCulture) + " mi" : "";
    public string BearingText => Bearing is double v ? Approx + v.ToString("0", CultureInfo.InvariantCulture) + "°" : "";
    /// <summary>
    /// True when the row holds its own station position: a grid, or coordinates that are not just
    /// an estimate. Prefix estimates don't count; they are cheap to derive again.
    /// </summary>
    public bool HasStationDetails => Grid is { Length: > 0 } || (Lat is not null && Lon is not null && LocationApprox != true);
    /// <summary>
    /// Sent and AlreadyThere both show a tick; null or any other state shows nothing.
    /// </summary>
    public string QrzText => Qrz switch { QrzSync.Sent or QrzSync.AlreadyThere => "✓", QrzSync.Pending => "…", QrzSync.Failed => "✗", _ => "" };
}
