/*
 * Loads world land outlines from an embedded GeoJSON resource on first use. It exposes them as
 * polygons, each an array of rings of longitude/latitude points. Polygon and MultiPolygon features
 * are flattened into one list, and each member of a MultiPolygon becomes its own polygon. A
 * missing resource or any parse failure yields an empty list, so callers draw no land instead of
 * getting an exception.
 */
using System.Reflection;
using System.Windows;

namespace FT710Remote.Logbook;

/// <summary>
/// Simplified land polygons (Natural Earth) for the world map,
/// as geographic coordinates (X = longitude, Y = latitude).
/// </summary>
internal static class WorldLand
{
    /// <summary>
    /// Lazy parses the resource once, on the first read of Polygons, and shares the result across
    /// threads.
    /// </summary>
    private static readonly Lazy<Point[][][]>
        _polygons = new(Load);

    internal static IReadOnlyList<Point[][]> Polygons => _polygons.Value;

    private static Point[][][] Load()
    {
        try
        {
            var assembly = Assembly.GetExecutingAssembly();
            // The resource is matched by file-name suffix, ignoring case, because manifest names
            // carry a namespace prefix.
            var name = assembly.GetManifestResourceNames()
                .FirstOrDefault(n => n.EndsWith("ne_110m_land.geojson",
                    StringComparison.OrdinalIgnoreCase));
            if (name == null)
                return Array.Empty<Point[][]>();
            using var stream = assembly.GetManifestResourceStream(name)!;
            using var json = System.Text.Json.JsonDocument.Parse(stream);
            var polygons = new List<Point[][]>();
            foreach (var feature in json.RootElement.GetProperty("features").EnumerateArray())
            {
                var geometry = feature.GetProperty("geometry");
                var kind = geometry.GetProperty("type").GetString();
                var coords = geometry.GetProperty("coordinates");
                // Geometry types other than these two are skipped.
                if (kind == "Polygon")
                    AddPolygon(coords, polygons);
                else if (kind == "MultiPolygon")
                    foreach (var member in coords.EnumerateArray())
                        AddPolygon(member, polygons);
            }
            return polygons.ToArray();
        }
        catch
        {
            return Array.Empty<Point[][]>();
        }
    }

    private static void AddPolygon(
        System.Text.Json.JsonElement polygon,
        List<Point[][]> polygons)
    {
        var rings = new List<Point[]>();
        // In GeoJSON the first ring is the outer boundary and later rings are holes; the ring
        // order is kept.
        foreach (var ring in polygon.EnumerateArray())
        {
            var points = new List<Point>(ring.GetArrayLength());
            foreach (var coord in ring.EnumerateArray())
                points.Add(new Point(
                    coord[0].GetDouble(),    // longitude
                    coord[1].GetDouble()));  // latitude
            // Rings of two or fewer points are dropped, and a polygon left with no rings is not
            // added.
            if (points.Count > 2)
                rings.Add(points.ToArray());
        }
        if (rings.Count > 0)
            polygons.Add(rings.ToArray());
    }
}
