using System.Windows;

namespace FT710Remote.Propagation;

// Equirectangular projection mapping geographic coordinates (lat/lon degrees) to
// screen pixel coordinates within a viewport rectangle. The visible window spans
// 360° starting at kWrapLeft, so the map is cut over the Pacific and both
// hemispheres stay contiguous.

/// <summary>
/// Immutable geographic → pixel projection state, built from the map
/// <see cref="Rect"/> and the latitude range it shows.
/// </summary>
public readonly record struct MapViewport
{
    /// <summary>
    /// Left edge of the visible 360° window; Wrap, Raw and ToGeo all measure from it, so changing
    /// it moves the Pacific cut everywhere at once.
    /// </summary>
    private const double kWrapLeft = -168.5;

    public Rect Bounds { get; init; }
    public double North { get; init; }
    public double South { get; init; }

    public MapViewport(Rect Bounds, double North, double South)
    {
        this.Bounds = Bounds;
        this.North = North;
        this.South = South;
    }

    /// <summary>True when there is no renderable surface (empty bounds or
    /// non-positive width or height).</summary>
    public bool IsEmpty => Bounds.IsEmpty || Bounds.Width <= 0 || Bounds.Height <= 0;

    /// <summary>Map pixels per degree (= Bounds.Width / 360), used for both
    /// longitude and latitude.</summary>
    public double PixelsPerDegree => Bounds.Width / 360.0;

    /// <summary>
    /// Double modulo keeps the sign of the dividend, so adding 360 and taking % again folds
    /// negatives into [0, 360). Example: lon -170 gives ((-1.5 % 360) + 360) % 360 = 358.5, so -170
    /// maps to 188.5, just inside the right edge.
    /// </summary>
    public static double Wrap(double lon) => kWrapLeft + ((lon - kWrapLeft) % 360.0 + 360.0) % 360.0;

    // ── Geo → Screen ──
    public Point ToScreen(double lat, double lon) => Raw(lat, Wrap(lon));

    /// <summary>Geo → screen without wrapping the longitude.</summary>
    public Point Raw(double lat, double lon) => new Point(
        Bounds.X + (lon - kWrapLeft) * PixelsPerDegree,
        Bounds.Y + (North - lat) * PixelsPerDegree);

    // ── Screen → Geo ──
    public (double Lat, double Lon) ToGeo(Point p) => (
        North - (p.Y - Bounds.Y) / PixelsPerDegree,
        Wrap(kWrapLeft + (p.X - Bounds.X) / PixelsPerDegree));

    public void Deconstruct(out Rect Bounds, out double North, out double South)
    {
        Bounds = this.Bounds;
        North = this.North;
        South = this.South;
    }
}

/// <summary>
/// Immutable snapshot of the panel geometry: the map viewport, the panel
/// rectangle and the panel scale.
/// </summary>
public readonly record struct MapLayout
{
    public MapViewport Viewport { get; init; }
    public Rect Panel { get; init; }
    public double PanelScale { get; init; }

    public MapLayout(MapViewport Viewport, Rect Panel, double PanelScale)
    {
        this.Viewport = Viewport;
        this.Panel = Panel;
        this.PanelScale = PanelScale;
    }

    public void Deconstruct(out MapViewport Viewport, out Rect Panel, out double PanelScale)
    {
        Viewport = this.Viewport;
        Panel = this.Panel;
        PanelScale = this.PanelScale;
    }
}
