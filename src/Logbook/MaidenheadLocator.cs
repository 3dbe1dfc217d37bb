using System.Globalization;

namespace FT710Remote.Logbook;

/// <summary>
/// Maidenhead grid locators ("IO83", "IO83wl", "IO83wl25"): a position from a locator, a locator
/// from a position, and typed-in latitude/longitude.
/// </summary>
public static class MaidenheadLocator
{
    // Each pair of characters divides the square above it: 18 fields of 20°×10°, 10 squares,
    // 24 subsquares, 10 extended squares, 24 extended subsquares.
    private static readonly int[] Divisions = [18, 10, 24, 10, 24];

    /// <summary>A locator of 4, 6, 8 or 10 characters, in either case.</summary>
    public static bool IsValid(string? grid)
    {
        string g = (grid ?? "").Trim().ToUpperInvariant();
        if (g.Length is not (4 or 6 or 8 or 10)) return false;
        for (int i = 0; i < g.Length; i++)
        {
            int pair = i / 2;
            bool ok = pair % 2 == 1
                ? g[i] is >= '0' and <= '9'
                : g[i] >= 'A' && g[i] < 'A' + Divisions[pair];
            if (!ok) return false;
        }
        return true;
    }

    /// <summary>The centre of the locator's square, or null when it is not a valid locator.</summary>
    public static (double Lat, double Lon)? ToCoordinates(string? grid)
    {
        if (!IsValid(grid)) return null;
        string g = grid!.Trim().ToUpperInvariant();
        double lon = -180, lat = -90, width = 360, height = 180;
        for (int pair = 0; pair < g.Length / 2; pair++)
        {
            width /= Divisions[pair];
            height /= Divisions[pair];
            char first = g[pair * 2], second = g[pair * 2 + 1];
            lon += width * (pair % 2 == 1 ? first - '0' : first - 'A');
            lat += height * (pair % 2 == 1 ? second - '0' : second - 'A');
        }
        return (lat + height / 2, lon + width / 2);
    }

    /// <summary>The locator of <paramref name="chars"/> characters (4, 6, 8 or 10) holding the
    /// position; subsquare letters are lower case, as in "IO83wl".</summary>
    public static string FromCoordinates(double lat, double lon, int chars)
    {
        // Positions on the far edge (90°N, 180°E) fall into the last square, not past it.
        double x = Math.Clamp(lon + 180, 0, 359.9999999), y = Math.Clamp(lat + 90, 0, 179.9999999);
        double width = 360, height = 180;
        var text = new System.Text.StringBuilder();
        for (int pair = 0; pair < chars / 2 && pair < Divisions.Length; pair++)
        {
            width /= Divisions[pair];
            height /= Divisions[pair];
            int col = (int)(x / width), row = (int)(y / height);
            x -= col * width;
            y -= row * height;
            char base_ = pair % 2 == 1 ? '0' : pair == 0 ? 'A' : 'a';
            text.Append((char)(base_ + col)).Append((char)(base_ + row));
        }
        return text.ToString();
    }

    /// <summary>"53.4808, -2.2426" (decimal degrees, comma or space between) as a position, or
    /// null when it isn't one.</summary>
    public static (double Lat, double Lon)? ParseLatLon(string text)
    {
        var parts = (text ?? "").Split([',', ' ', ';'], StringSplitOptions.RemoveEmptyEntries);
        return parts.Length == 2
            && double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double lat)
            && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double lon)
            && Math.Abs(lat) <= 90 && Math.Abs(lon) <= 180
                ? (lat, lon) : null;
    }
}
