using FT710Remote.Radio;

namespace FT710Remote.Logbook;

/// <summary>
/// What is known about a station, from a QRZ record or a logged QSO, for the details pane and
/// the distance on a logged row.
/// </summary>
/// <param name="Approximate">True when the position is an estimate rather than the station's own.</param>
/// <param name="ApproxFrom">How coarse an estimate is: "town", "region" or "country" (the
/// callsign prefix's entity), or null.</param>
public sealed record StationInfo(
    string Call,
    string? Name,
    string? Qth,
    string? Region,
    string? Country,
    string? Dxcc,
    string? Grid,
    double? Lat,
    double? Lon,
    string? LicenceClass,
    string? ImageUrl,
    bool Approximate,
    string? ApproxFrom)
{
    /// <summary>The coordinates, else the centre of the grid square, else null.</summary>
    public (double Lat, double Lon)? Location =>
        Lat is { } lat && Lon is { } lon ? (lat, lon) : MaidenheadLocator.ToCoordinates(Grid);

    public static StationInfo From(QrzRecord r) =>
        new(r.Call, r.Name, r.Qth, r.Region, r.Country, r.Dxcc, r.Grid, r.Lat, r.Lon, r.LicenceClass, r.ImageUrl,
            r.Approximate, r.ApproxFrom?.ToString().ToLowerInvariant());

    /// <summary>A logged row's station. A row placed approximately without a grid was placed from
    /// its prefix; estimates from a town or region carry the grid derived from them.</summary>
    public static StationInfo From(LogEntry q) =>
        new(q.Call, q.Name, q.Qth, null, q.Country, null, q.Grid, q.Lat, q.Lon, null, null,
            q.LocationApprox == true, q.LocationApprox == true && q.Grid is null ? "country" : null);

    /// <summary>True when the position is only the centre of the station's country and the home
    /// call is in that same country: a distance from it would mean nothing.</summary>
    public bool CountryOnlyFor(string? homeCall) =>
        Approximate && ApproxFrom == "country"
            && PrefixLocator.Locate(Call) is { } them
            && PrefixLocator.Locate(homeCall ?? "") is { } home
            && them.Country == home.Country;
}
