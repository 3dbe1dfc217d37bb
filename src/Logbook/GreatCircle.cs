using System.Globalization;

namespace FT710Remote.Logbook;

/// <summary>
/// Great-circle arithmetic between two station locators — the values an
/// award programme asks for: how far, and by which way.
/// </summary>
public readonly record struct GreatCircle(double Kilometres, double Miles, double Bearing)
{
    static readonly string[] Points =
    [
        "N", "NNE", "NE", "ENE", "E", "ESE", "SE", "SSE",
        "S", "SSW", "SW", "WSW", "W", "WNW", "NW", "NNW",
    ];

    /// <summary>
    /// Each compass point covers 22.5°. The % 16 wraps values near 360 back to N, so 350° rounds to
    /// index 16 and gives "N".
    /// </summary>
    public string Compass => Points[(int)Math.Round(Bearing / 22.5) % 16];

    /// <summary>
    /// Distances are shown rounded to whole units with thousands separators, for example "1,234 km
    /// / 767 mi".
    /// </summary>
    public string DistanceText => string.Create(
        CultureInfo.InvariantCulture, $"{Kilometres:#,0} km / {Miles:#,0} mi");

    public string BearingText => string.Create(
        CultureInfo.InvariantCulture, $"{Bearing:0}° {Compass}");
}
