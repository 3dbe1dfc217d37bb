namespace FT710Remote.Logbook;

/// <summary>
/// One callsign's data as returned by the QRZ.com XML API and plotted on the map.
/// Carries the bio fields too - their visibility is QRZ's to
/// decide, not this app's, and a bare licence-class user still gets them.
/// </summary>
/// <param name="Call">The callsign asked for (upper-cased).</param>
/// <param name="Name">Display name (firstname + name fmt), or null.</param>
/// <param name="Qth">The operator's postal QTH (city), or null.</param>
/// <param name="Region">State/province label - US state, Canadian province or Australian state - or null.</param>
/// <param name="Country">Country name, or null.</param>
/// <param name="Dxcc">QRZ's DXCC entity id, or null.</param>
/// <param name="Grid">
/// Maidenhead locator, or null when the session carries no grid data at all (QRZ's
/// v1.34 <c>PrivacyGuard</c> drops the <c>geoloc</c>/<c>grid</c> tags without a bio
/// claim). Locator <i>existence</i> needs no claim; only its
/// <i>precision</i> is gated - see <see cref="QrzService"/>'s grid cap. 4-, 6-, 8-
/// and 10-character forms are all possible, so the map's short-locator warning still
/// works on whatever 8-character cap QRZ applied.
/// </param>
/// <param name="Lat">WGS84 latitude, or null when QRZ gave neither lat/lon nor grid.</param>
/// <param name="Lon">WGS84 longitude, or null as above.</param>
/// <param name="LicenceClass">licDesc (Trustee, Advanced, Technician...), or null.</param>
/// <param name="ImageUrl">The operator's QRZ photo URL, or null.</param>
/// <param name="Partial">True when this is a callsign-list-only stub (full data mode off).</param>
/// <param name="FetchedUtc">When it was fetched, for the cache age display.</param>
/// <param name="Approximate">
/// True when the locator (and so the dot) was invented from the coordinates a weaker
/// session returned - see <see cref="QrzService"/>'s privilege model.
/// <see cref="Grid"/>/<see cref="Location"/> give the dot, so the coordinates stay
/// QRZ's own, unrounded, for a direction calculation to use.
/// </param>
/// <param name="ApproxFrom">
/// How coarse the coordinates the invention started from were
/// (<see cref="MaidenheadLocator.PrecisionOf"/>), or null when
/// <see cref="Approximate"/> is false - this is how the panel tells the operator
/// <i>how</i> approximate, without also claiming real precision.
/// </param>
/// <param name="LocationSource">
/// Where the plotted <see cref="Grid"/>/<see cref="Location"/> came from, when it
/// didn't come from QRZ at all: <c>"locator"</c> (the station's own grid square) or
/// <c>"country"</c> (its DXCC entity's capital), or null when <see cref="Grid"/>/<see cref="Location"/> are exactly what
/// QRZ returned (including QRZ's own <i>approximate</i> answer, which is how far a
/// key's privileges actually go). QRZ's address data of record often names an office,
/// manager or club address somewhere unrelated to the station (a German reflector
/// manager's Stockholm address) while the amateur/club location fields stay empty;
/// the panel needs to say when a plotted dot is a substitute rather than a fix, so a
/// short-locator warning can't read as "operator-reported" and mislead (2026-06-24).
/// </param>
public sealed record QrzRecord(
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
    bool Partial,
    DateTime FetchedUtc,
    bool Approximate = false,
    PlacePrecision? ApproxFrom = null,
    string? LocationSource = null)
{
    /// <summary>
    /// The coordinates to plot, or null when the record has no usable position. Derived rather
    /// than stored so the two can never disagree - and so a grid-only record still plots even
    /// with QRZ's lat/lon fields empty.
    /// </summary>
    public (double Latitude, double Longitude)? Location =>
        Lat is { } lat && Lon is { } lon
            ? (lat, lon)
            : MaidenheadLocator.ToCoordinates(Grid);
}
