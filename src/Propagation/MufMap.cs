using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using FT710Remote.Logbook;

namespace FT710Remote.Propagation;

/// <summary>
/// Equirectangular world map of the maximum usable frequency: land, graticule,
/// the day/night terminator, the MUF contours with their band labels and the
/// ionosonde stations' current readings. The west edge sits at <see cref="West"/>
/// and the drawn longitudes wrap past 180°.
/// </summary>
public sealed class MufMap : FrameworkElement
{
    public static readonly DependencyProperty DataProperty =
        DependencyProperty.Register(nameof(Data), typeof(MufMapData), typeof(MufMap),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty NowUtcProperty =
        DependencyProperty.Register(nameof(NowUtc), typeof(DateTime), typeof(MufMap),
            new FrameworkPropertyMetadata(DateTime.UtcNow, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty LabelExclusionProperty =
        DependencyProperty.Register(nameof(LabelExclusion), typeof(Rect), typeof(MufMap),
            new FrameworkPropertyMetadata(Rect.Empty, FrameworkPropertyMetadataOptions.AffectsRender));

    public MufMapData? Data
    {
        get => (MufMapData?)GetValue(DataProperty);
        set => SetValue(DataProperty, value);
    }

    public DateTime NowUtc
    {
        get => (DateTime)GetValue(NowUtcProperty);
        set => SetValue(NowUtcProperty, value);
    }

    /// <summary>Screen space the contour labels must stay out of.</summary>
    public Rect LabelExclusion
    {
        get => (Rect)GetValue(LabelExclusionProperty);
        set => SetValue(LabelExclusionProperty, value);
    }

    /// <summary>Latitudes always shown; extra height extends the view toward the poles.</summary>
    public const double CoreNorth = 84;
    public const double CoreSouth = -60;

    /// <summary>Longitude at the map's west edge.</summary>
    public const double West = -168.5;

    /// <summary>Longitude the panel's right edge may reach.</summary>
    public const double PanelEastLimit = -80;

    /// <summary>Gap between the panel and the map's edges; the panel is never
    /// scaled below <see cref="MinPanelScale"/>.</summary>
    public const double PanelGap = 8;
    public const double MinPanelScale = 0.72;

    /// <summary>Height of the longitude label strip above the map.</summary>
    public const double AxisBand = 15;

    public MapViewport Viewport
    {
        get => (MapViewport)GetValue(ViewportProperty);
        set => SetValue(ViewportProperty, value);
    }

    public static readonly DependencyProperty ViewportProperty =
        DependencyProperty.Register(nameof(Viewport), typeof(MapViewport), typeof(MufMap),
            new FrameworkPropertyMetadata(default(MapViewport), FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// The viewport the map fills the host with, and the panel's screen rect:
    /// the panel is scaled so its right edge stays west of <see cref="PanelEastLimit"/>.
    /// </summary>
    public static MapLayout Layout(Size host, Size panel)
    {
        // The longitude label strip is taken off the top first; a host shorter than it, or
        // narrower than a pixel, gives an empty layout with scale 1.
        var axis = Math.Max(0, host.Height - AxisBand);
        if (host.Width < 1 || axis < 1) return new MapLayout(default, Rect.Empty, 1);

        // One degree gets the same pixel size both ways, limited by whichever axis is tighter:
        // 360° across, or the 144° core band (84 − (−60)) down.
        var latScale = Math.Min(host.Width / 360, axis / 144);
        // Headroom is the extra height in degrees beyond the core band, capped so the view never
        // exceeds 180°. For example, 720 by 415 gives latScale 2 and a 400 px axis, so 200° is
        // capped to 180° and headroom is 36°.
        var headroom = Math.Max(0, Math.Min(180, axis / latScale) - (CoreNorth - CoreSouth));
        // Headroom goes south first, down to −90, and only what is left goes north. In the
        // example, south becomes −90, which uses 30°, so north gets 84 + 6 = 90.
        var south = Math.Max(-90, CoreSouth - headroom);
        var north = Math.Min(90, CoreNorth + (headroom - (CoreSouth - south)));

        var ppd = 360 * latScale;
        // Despite its name, this is the map's pixel height: the latitude span times pixels per
        // degree.
        var width = (north - south) * latScale;

        var hasMap = !panel.IsEmpty && panel.Width > 0 && panel.Height > 0;
        // The panel gets 88.5° of map width minus the gap, and is clamped between MinPanelScale
        // and 1. From West = −168.5 that reaches −80, which is PanelEastLimit.
        var scale = hasMap ? Math.Clamp((88.5 * latScale - PanelGap) / panel.Width, MinPanelScale, 1.0) : 1.0;
        var shown = hasMap ? panel.Width * scale : 0;
        var shownHeight = hasMap ? panel.Height * scale : 0;
        var slack = axis - width;                 // height the map leaves, ≥ 0 by construction
        // Vertical room left by the map is used to clear space above it for the panel, up to the
        // panel's height plus a gap. Any remainder is split evenly above and below.
        var topGap = hasMap ? Math.Min(slack, shownHeight + PanelGap) : 0;
        var bounds = new Rect(
            (host.Width - ppd) / 2,
            AxisBand + (slack - topGap) / 2,
            ppd, width);

        // The panel is pinned to the host's bottom-left, one gap in from the map's west edge and
        // the host's bottom.
        var p = hasMap ? new Rect(bounds.Left + PanelGap, host.Height - PanelGap - shownHeight, shown, shownHeight) : Rect.Empty;
        return new MapLayout(new MapViewport(bounds, north, south), p, scale);
    }

    /// <summary>Colour stops from blue at the low bands to red at 10 m.</summary>
    private static readonly (double MHz, Color Colour)[] Ramp =
    {
        (5.3,  Color.FromRgb(0x5B, 0x6C, 0xFF)),
        (7,    Color.FromRgb(0x16, 0x8B, 0xFF)),
        (10.1, Color.FromRgb(0x12, 0xB5, 0xFF)),
        (14,   Color.FromRgb(0x19, 0xD8, 0xD8)),
        (18,   Color.FromRgb(0x46, 0xD4, 0x46)),
        (21,   Color.FromRgb(0xA8, 0xD8, 0x38)),
        (24.8, Color.FromRgb(0xE0, 0xA6, 0x40)),
        (28,   Color.FromRgb(0xF0, 0x3E, 0x2D)),
    };

    /// <summary>Interpolated in RGB between the ramp's stops.</summary>
    public static Color ColorFor(double mhz)
    {
        // Values below the first stop or above the last are held at the end colours rather than
        // extrapolated.
        if (mhz <= Ramp[0].MHz) return Ramp[0].Colour;
        for (var i = 1; i < Ramp.Length; i++)
        {
            if (mhz <= Ramp[i].MHz)
            {
                var (lo, c0) = Ramp[i - 1];
                var (hi, c1) = Ramp[i];
                // t is the fraction between the two stops. For example, 12 MHz gives t = (12 −
                // 10.1) / (14 − 10.1) ≈ 0.49.
                var t = (mhz - lo) / (hi - lo);
                byte L(byte a, byte b) => (byte)Math.Round(a + (b - a) * t);
                return Color.FromRgb(L(c0.R, c1.R), L(c0.G, c1.G), L(c0.B, c1.B));
            }
        }
        return Ramp[^1].Colour;
    }

    /// <summary>Solar declination and subsolar longitude.</summary>
    public static (double Declination, double SubsolarLongitude) Subsolar(DateTime utc)
    {
        double Deg(double l) => l * Math.PI / 180;
        // d counts days from noon UTC on 1 January 2000, the epoch that the following series
        // coefficients are referenced to.
        var d = (utc - new DateTime(2000, 1, 1, 12, 0, 0, DateTimeKind.Utc)).TotalDays;
        var meanAnomaly = Deg(357.529 + 0.98560028 * d);
        var meanLon = 280.459 + 0.98564736 * d;
        var lambda = Deg(meanLon + 1.915 * Math.Sin(meanAnomaly) + 0.020 * Math.Sin(2 * meanAnomaly));
        var obliquity = Deg(23.439 - 0.00000036 * d);
        var dec = Math.Asin(Math.Sin(obliquity) * Math.Sin(lambda)) * 180 / Math.PI;
        var ra = Math.Atan2(Math.Cos(obliquity) * Math.Sin(lambda), Math.Cos(lambda)) * 180 / Math.PI;
        // Equation of time, and the resulting subsolar point.
        var eot = 4 * Wrap180(meanLon - ra);
        // The Sun stands over 0° at 12:00 apparent time and moves west at 15° an hour. For
        // example, 18:00 UTC with zero equation of time gives −90°.
        var subLon = Wrap180(-15 * (utc.TimeOfDay.TotalHours - 12 + eot / 60));
        return (dec, subLon);
    }

    /// <summary>
    /// This folds any angle into [−180, 180). The extra + 360 handles C#'s remainder, which keeps
    /// the sign of a negative dividend.
    /// </summary>
    private static double Wrap180(double d) => ((d + 180) % 360 + 360) % 360 - 180;

    /// <summary>The 360° offsets of the world copies that overlap the drawn longitudes.</summary>
    private static IEnumerable<int> Copies()
    {
        // The drawn longitudes run from West to 191.5, which is West + 360. Only copies whose
        // [−180, 180] span overlaps that range are yielded: here k = −1, 0 and 1.
        for (var k = -1; k <= 1; k++)
            if (180 + 360 * k > West && -180 + 360 * k < 191.5)
                yield return k;
    }

    public MufMap()
    {
        ClipToBounds = true;
        Focusable = false;
        // The map is only a backdrop; hit testing is off so input reaches whatever sits over it.
        IsHitTestVisible = false;
    }

    /// <summary>Screen rects of the contour labels drawn this frame.</summary>
    internal IReadOnlyList<Rect> LabelRects { get; private set; } = Array.Empty<Rect>();

    /// <summary>Screen rects of the longitude labels drawn this frame.</summary>
    internal IReadOnlyList<Rect> LongitudeLabelRects { get; private set; } = Array.Empty<Rect>();

    protected override void OnRender(DrawingContext dc)
    {
        // The rect lists are cleared before any early return, so a skipped frame never reports
        // stale label places.
        LabelRects = LongitudeLabelRects = Array.Empty<Rect>();
        // Without a set viewport, the layout is computed from the render size with no panel.
        var v = Viewport.IsEmpty ? Layout(RenderSize, Size.Empty).Viewport : Viewport;
        if (v.IsEmpty || v.Bounds.Width < 40) return;
        var r = v.Bounds;

        var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var font = TryFindResource("UiFont") as FontFamily ?? new FontFamily("Segoe UI");

        var scale = Math.Clamp(r.Width / 1400.0, 0.75, 1.25);
        var ppd = v.PixelsPerDegree;

        dc.PushClip(new RectangleGeometry(r));
        dc.DrawRectangle(Ocean, null, r);

        // Graticule: 30° meridians across the whole view, parallels up to 60°.
        for (double lon = Math.Ceiling(West / 30) * 30; lon <= 191.5; lon += 30)
            dc.DrawLine(Graticule, v.Raw(v.North, lon), v.Raw(v.South, lon));
        for (double lat = -60; lat <= 60; lat += 30)
            if (lat < v.North && lat > v.South) dc.DrawLine(Graticule, v.Raw(lat, West), v.Raw(lat, 191.5));

        BuildLand();
        foreach (var k in Copies())
        {
            // The land geometry is in degrees with north up, so one scale by ppd plus an offset
            // places each world copy. The Y offset lines up latitude v.North with the top.
            var tf = new MatrixTransform(ppd, 0, 0, ppd, r.X + (360 * k - West) * ppd, r.Y + v.North * ppd);
            tf.Freeze();
            dc.PushTransform(tf);
            dc.DrawGeometry(LandFill, null, _landFill);
            dc.Pop();
            if (_coastline is { } coast)
            {
                // The shared frozen coastline cannot take a transform, so each copy draws a clone
                // carrying the transform. This lets the coast pen width stay in pixels rather than
                // scaling with ppd.
                var copy = coast.Clone();
                copy.Transform = tf;
                dc.DrawGeometry(null, Coast, copy);
            }
        }

        DrawNight(dc, v);

        var exclusion = new List<Rect>();
        // The exclusion rect is grown by 4 px so labels keep a margin from it. Latitude labels are
        // placed first and claim their places before contour labels.
        var header = LabelExclusion.IsEmpty ? Rect.Empty : Rect.Inflate(LabelExclusion, 4, 4);
        if (!header.IsEmpty) exclusion.Add(header);
        var parallels = AxisLabels(v, font, dpi, exclusion);

        var data = Data;
        var radius = 9.5 * scale;

        // Lowest MUF first, so the highest readings are drawn on top.
        var stations = (data?.CurrentStations(NowUtc).OrderBy(s => s.MufMhz) ?? Enumerable.Empty<IonosondeReading>())
            .Select(s => (Station: s, At: MarkerAt(v, s, radius)))
            .ToList();
        // Every station disc, plus 2 px, is reserved before any contour label is placed.
        foreach (var (_, m) in stations) exclusion.Add(new Rect(m.X - radius - 2, m.Y - radius - 2, 2 * radius + 4, 2 * radius + 4)); // keep labels off the markers

        var labels = new List<(FormattedText Text, Rect Box)>();
        if (data != null)
        {
            // All contour lines are drawn before any label, so no later line crosses an earlier
            // label's plate.
            foreach (var c in data.Contours)
                DrawContourLine(dc, c, v, scale);
            foreach (var c in data.Contours)
                PlaceContourLabels(c, v, header, scale, font, dpi, exclusion, labels);
        }

        foreach (var (s, at) in stations) DrawStation(dc, s, at, radius, scale, font, dpi);

        foreach (var l in labels)
        {
            dc.DrawRoundedRectangle(Plate, null, l.Box, 3, 3);
            dc.DrawText(l.Text, new Point(l.Box.X + 4, l.Box.Y + 1));
        }
        foreach (var (text, at) in parallels) dc.DrawText(text, at);
        LabelRects = labels.Select(l => l.Box).ToList();
        // Longitude labels are drawn after the clip is popped, because they sit in the strip above
        // the map bounds.
        dc.Pop();

        DrawLongitudeLabels(dc, v, font, dpi);
    }

    private static Geometry? _landFill;
    private static Geometry? _coastline;

    private static Point Deg(Point lonLat) => new(lonLat.X, -lonLat.Y);

    /// <summary>
    /// Builds the land fill and coastline once, in degrees with north up.
    /// </summary>
    private static void BuildLand()
    {
        // The geometry is built once for the process and shared by every MufMap instance. It is
        // not thread-guarded.
        if (_landFill != null) return;

        var fill = new StreamGeometry { FillRule = FillRule.Nonzero };
        var coast = new StreamGeometry();
        using (var f = fill.Open())
        using (var c = coast.Open())
        {
            foreach (var poly in WorldLand.Polygons)
                foreach (var ring in poly)
                {
                    // Each ring is filled as a closed figure with the Nonzero rule, while its
                    // coastline is a separate open path.
                    f.BeginFigure(Deg(ring[0]), true, true);
                    for (var k = 1; k < ring.Length; k++) f.LineTo(Deg(ring[k]), false, false);

                    var draw = false;
                    for (var k = 1; k < ring.Length; k++)
                    {
                        var a = ring[k - 1];
                        var b = ring[k];
                        // Edges along the antimeridian or the south pole only
                        // close a polygon; they are not coastline.
                        if ((Math.Abs(a.X) >= 179.99 && Math.Abs(b.X) >= 179.99) ||
                            (a.Y <= -89.99 && b.Y <= -89.99)) { draw = false; continue; }
                        // A new coast figure starts after any skipped closing edge, so the stroke
                        // never bridges the gap.
                        if (!draw) { c.BeginFigure(Deg(a), false, false); draw = true; }
                        c.LineTo(Deg(b), true, true);
                    }
                }
        }
        fill.Freeze();
        coast.Freeze();
        _landFill = fill;
        _coastline = coast;
    }

    /// <summary>Screen position of a station's marker, pulled inside the drawn
    /// window by its own radius plus a pixel — so the whole disc, outline
    /// included, is in view rather than some of it cut off at the edge.</summary>
    internal static Point MarkerAt(MapViewport v, IonosondeReading s, double radius)
    {
        var at = v.ToScreen(s.Latitude, s.Longitude);
        var b = v.Bounds;
        var m = radius + 1;
        // Math.Max keeps the upper clamp bound at or above the lower one when the bounds are
        // narrower than the disc. Clamp would throw otherwise.
        return new Point(Math.Clamp(at.X, b.Left + m, Math.Max(b.Left + m, b.Right - m)),
                         Math.Clamp(at.Y, b.Top + m, Math.Max(b.Top + m, b.Bottom - m)));
    }

    private static void DrawStation(DrawingContext dc, IonosondeReading s, Point at, double radius, double scale,
        FontFamily font, double dpi)
    {
        var colour = ColorFor(s.MufMhz);
        dc.DrawEllipse(Frozen(new SolidColorBrush(colour)), StationRim, at, radius, radius);
        var text = Text(Math.Round(s.MufMhz).ToString(CultureInfo.InvariantCulture), 10 * scale,
            Frozen(new SolidColorBrush(Color.FromRgb(0x08, 0x0D, 0x11))), font, FontWeights.Bold, dpi);
        dc.DrawText(text, new Point(at.X - text.Width / 2, at.Y - text.Height / 2));
    }

    private void DrawNight(DrawingContext dc, MapViewport v)
    {
        var b = v.Bounds;
        var (dec, sub) = Subsolar(NowUtc);
        // The terminator as a latitude per longitude; the night side is closed
        // off past the pole that is dark.
        var tandec = Math.Max(Math.Abs(dec), 0.01) * Math.Sign(dec == 0 ? 1 : dec) * Math.PI / 180;
        var points = new List<Point>();
        // Sampling runs 2° past each side of the drawn range so the terminator reaches both edges.
        for (var lon = West - 2; lon <= 191.5 + 2.001; lon += 2)
        {
            var lat = Math.Atan(-Math.Cos((lon - sub) * Math.PI / 180) / Math.Tan(tandec)) * 180 / Math.PI;
            points.Add(v.Raw(lat, lon));
        }
        // With northern declination the south pole is dark, so the night shape closes past the
        // bottom edge, 2 px outside the bounds.
        var pole = dec > 0 ? b.Bottom + 2 : b.Top - 2;

        var close = new StreamGeometry();
        using (var g = close.Open())
        {
            g.BeginFigure(new Point(points[0].X, pole), true, true);
            foreach (var p in points) g.LineTo(p, false, false);
            g.LineTo(new Point(points[^1].X, pole), false, false);
        }
        close.Freeze();
        dc.DrawGeometry(Night, null, close);

        var line = new StreamGeometry();
        using (var g = line.Open())
        {
            g.BeginFigure(points[0], false, false);
            foreach (var p in points.Skip(1)) g.LineTo(p, true, true);
        }
        line.Freeze();
        dc.DrawGeometry(null, Terminator, line);
    }

    /// <summary>A contour's polyline breaks where it jumps across the
    /// antimeridian — never rejoined, so no stroke crosses the map.</summary>
    private static IEnumerable<List<Point>> ScreenLines(MufContour contour, MapViewport v)
    {
        foreach (var line in contour.Lines)
        foreach (var k in Copies())
        {
            // Every line is drawn once per world copy, shifted by 360° times k.
            var run = new List<Point> { v.Raw(line[0].Y, line[0].X + 360 * k) };
            for (var i = 1; i < line.Length; i++)
            {
                var pt = v.Raw(line[i].Y, line[i].X + 360 * k);
                // Successive vertices more than 180° apart mark a wrap, so the run is cut there.
                if (Math.Abs(line[i].X - line[i - 1].X) > 180)
                {
                    yield return run;
                    run = new List<Point>();
                }
                run.Add(pt);
            }
            yield return run;
        }
    }

    private static void DrawContourLine(DrawingContext dc, MufContour contour, MapViewport v, double scale)
    {
        var g = new StreamGeometry();
        using (var c = g.Open())
            foreach (var run in ScreenLines(contour, v).Where(l => l.Count > 1))
            {
                c.BeginFigure(run[0], false, false);
                for (var i = 1; i < run.Count; i++) c.LineTo(run[i], true, true);
            }
        g.Freeze();
        dc.DrawGeometry(null, FrozenPen(ColorFor(contour.Mhz), 1.6 * scale), g);
    }

    /// <summary>Labels ride the drawn line, on long unbroken runs inside the
    /// map and outside the excluded rect — one at the middle of a run, two at
    /// its thirds on a long one — skipping places already taken.</summary>
    private static void PlaceContourLabels(MufContour contour, MapViewport v, Rect exclusion, double scale,
        FontFamily font, double dpi, List<Rect> placed, List<(FormattedText Text, Rect Box)> labels)
    {
        var colour = ColorFor(contour.Mhz);
        var text = Text(MufMapData.BandFor(contour.Mhz), 10.5 * scale,
            Frozen(new SolidColorBrush(colour)), font, FontWeights.SemiBold, dpi);
        var halfW = text.Width / 2 + 4;
        var halfH = text.Height / 2 + 1;
        // Label centres must keep a half-label plus 6 px inside the map. If the map is too small
        // for that, no labels are placed.
        var anchors = Rect.Inflate(v.Bounds, -(halfW + 6), -(halfH + 6));
        if (anchors.IsEmpty) return;

        // A run must be at least 110 px at scale 1, or four label widths, to carry a label. Runs
        // over 720 px get two labels.
        var minRun = Math.Max(110 * scale, text.Width * 4);
        var longRun = 720 * scale;

        void PlaceOnRun(List<Point> run)
        {
            var total = 0.0;
            for (var i = 1; i < run.Count; i++) total += (run[i] - run[i - 1]).Length;
            if (total < minRun) return;

            foreach (var fraction in total > longRun ? new[] { 1.0 / 3, 2.0 / 3 } : new[] { 0.5 })
            {
                var at = PointAt(run, total * fraction);
                var box = new Rect(at.X - halfW, at.Y - halfH, 2 * halfW, 2 * halfH);
                if (placed.Any(p => p.IntersectsWith(box))) continue;
                placed.Add(box);
                labels.Add((text, box));
            }
        }

        foreach (var line in ScreenLines(contour, v))
        {
            var run = new List<Point>();
            // A NaN sentinel flushes the last run through the same path as a point that leaves the
            // allowed area.
            foreach (var pt in line.Append(new Point(double.NaN, double.NaN)))
            {
                if (!double.IsNaN(pt.X) && anchors.Contains(pt) && !exclusion.Contains(pt))
                {
                    run.Add(pt);
                    continue;
                }
                if (run.Count > 1) PlaceOnRun(run);
                run = new List<Point>();
            }
        }
    }

    private static Point PointAt(List<Point> run, double distance)
    {
        for (var i = 1; i < run.Count; i++)
        {
            var seg = (run[i] - run[i - 1]).Length;
            // The seg > 0 test skips zero-length segments. A distance past the end falls back to
            // the last point.
            if (distance <= seg && seg > 0)
                return run[i - 1] + (run[i] - run[i - 1]) * (distance / seg);
            distance -= seg;
        }
        return run[^1];
    }

    /// <summary>Latitude labels at the map's west edge, just above their
    /// parallels; a label that would leave the map or overlap a taken place is dropped.</summary>
    private static List<(FormattedText Text, Point At)> AxisLabels(MapViewport v, FontFamily font, double dpi, List<Rect> placed)
    {
        var r = v.Bounds;
        var result = new List<(FormattedText Text, Point At)>();

        void TryAdd(FormattedText t, Point at)
        {
            var box = new Rect(at, new Size(t.Width, t.Height));
            if (!r.Contains(box) || placed.Any(b => b.IntersectsWith(box))) return;
            placed.Add(box);
            result.Add((t, at));
        }

        // Labels go from −60 to 60 in 30° steps, skipping any parallel at or beyond the view's
        // edges.
        for (double lat = CoreSouth; lat <= 60; lat += 30)
        {
            if (lat >= v.North || lat <= v.South) continue;
            var label = lat == 0 ? "0°" : $"{Math.Abs(lat)}°{(lat > 0 ? "N" : "S")}";
            var text = Text(label, 9, FaintInk, font, FontWeights.Normal, dpi);
            TryAdd(text, new Point(r.Left + 4, v.Raw(lat, West).Y - text.Height - 1));
        }
        return result;
    }

    /// <summary>Longitude labels centred on their meridians in the strip above
    /// the map; a label that would stick out past the map's sides is left out.</summary>
    private void DrawLongitudeLabels(DrawingContext dc, MapViewport v, FontFamily font, double dpi)
    {
        var b = v.Bounds;
        var rects = new List<Rect>();
        for (double lon = Math.Ceiling(West / 30) * 30; lon < 191.5; lon += 30)
        {
            // Drawn longitudes past 180 are folded back, so 210 is labelled 150°W.
            var d = Wrap180(lon);
            var label = d == 0 ? "0°"
                : Math.Abs(d) == 180 ? "180°"
                : $"{Math.Abs(d)}°{(d > 0 ? "E" : "W")}";
            var text = Text(label, 9, FaintInk, font, FontWeights.Normal, dpi);
            var at = new Point(v.Raw(0, lon).X - text.Width / 2, b.Top - AxisBand + (AxisBand - text.Height) / 2);
            var box = new Rect(at, new Size(text.Width, text.Height));
            if (box.Left < b.Left || box.Right > b.Right) continue;
            rects.Add(box);
            dc.DrawText(text, at);
        }
        LongitudeLabelRects = rects;
    }

    private static FormattedText Text(string s, double size, Brush brush, FontFamily font, FontWeight weight, double dpi) =>
        new(s, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            new Typeface(font, FontStyles.Normal, weight, FontStretches.Normal), size, brush, dpi);

    private static Brush Frozen(Brush b)
    {
        b.Freeze();
        return b;
    }

    private static Pen FrozenPen(Color c, double width)
    {
        var pen = new Pen(Frozen(new SolidColorBrush(c)), width)
        {
            LineJoin = PenLineJoin.Round,
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
        };
        pen.Freeze();
        return pen;
    }

    private static readonly Brush Ocean = Frozen(new SolidColorBrush(Color.FromRgb(0x08, 0x0D, 0x11)));
    private static readonly Brush LandFill = Frozen(new SolidColorBrush(Color.FromRgb(0x12, 0x1F, 0x29)));
    private static readonly Pen Coast = FrozenPen(Color.FromArgb(150, 0x3C, 0x5C, 0x69), 0.8);
    private static readonly Pen Graticule = FrozenPen(Color.FromArgb(40, 0x5A, 0x78, 0x8C), 1);
    private static readonly Brush Night = Frozen(new SolidColorBrush(Color.FromArgb(105, 0, 0, 0)));
    private static readonly Pen Terminator = FrozenPen(Color.FromArgb(70, 0xA0, 0xB4, 0xBE), 1);
    private static readonly Brush Plate = Frozen(new SolidColorBrush(Color.FromArgb(216, 0x08, 0x0D, 0x11)));
    private static readonly Brush FaintInk = Frozen(new SolidColorBrush(Color.FromRgb(0x78, 0x8C, 0x98)));
    private static readonly Pen StationRim = FrozenPen(Color.FromRgb(0x08, 0x0D, 0x11), 1.5);
}
