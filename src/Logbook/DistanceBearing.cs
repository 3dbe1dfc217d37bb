namespace FT710Remote.Logbook;

/// <summary>
/// The great-circle distance and initial bearing from one position to another, on a sphere of
/// the Earth's mean radius.
/// </summary>
public static class DistanceBearing
{
    private const double EarthRadiusKm = 6371.0;

    public static GreatCircle Between(double lat1, double lon1, double lat2, double lon2)
    {
        double fromLat = Radians(lat1), toLat = Radians(lat2), east = Radians(lon2 - lon1);
        double a = Math.Pow(Math.Sin((toLat - fromLat) / 2), 2)
                   + Math.Cos(fromLat) * Math.Cos(toLat) * Math.Pow(Math.Sin(east / 2), 2);
        double km = 2 * EarthRadiusKm * Math.Asin(Math.Min(1, Math.Sqrt(a)));
        double bearing = Math.Atan2(Math.Sin(east) * Math.Cos(toLat),
            Math.Cos(fromLat) * Math.Sin(toLat) - Math.Sin(fromLat) * Math.Cos(toLat) * Math.Cos(east)) * 180 / Math.PI;
        return new GreatCircle(km, km / 1.609344, (bearing + 360) % 360);
    }

    private static double Radians(double degrees) => degrees * Math.PI / 180;
}
