/*
 * Shades a 3D globe by maximum usable frequency (MUF) and draws read-outs over it. SetData takes
 * the map data and the current time. When it receives a different data instance, it turns the
 * contour lines into unit vectors with label anchors and rebuilds an equirectangular bitmap of the
 * interpolated field, either inline or on a worker thread. A version counter makes sure only the
 * newest build is applied, on the dispatcher. The non-hit-testable Overlay sits above the
 * WsprGlobe in this grid and redraws on every view change, mouse move or data change. Each redraw
 * projects the stored vectors again and draws its layers in a fixed order that shares one list of
 * occupied rectangles, so callouts avoid each other.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using FT710Remote.Wspr;

namespace FT710Remote.Propagation;

/// <summary>The Propagation tab's globe: a <see cref="WsprGlobe"/> for the earth itself plus a
/// 2048×1024 surface layer for the MUF field, with contours, ionosondes, the greyline and
/// read-out cards drawn over it.</summary>
public sealed class MufGlobe : Grid
{
    // Size of the equirectangular surface layer in pixels.
    private const int LayerWidth = 2048, LayerHeight = 1024;

    // Height of an ionosonde's beam above the surface: a base plus a share per MHz of MUF.
    private const double BeamBase = 0.04, BeamPerMhz = 0.0065;

    /// <summary>
    /// Drawn above the globe; it is not hit-testable, so pointer input still reaches the globe and
    /// this grid.
    /// </summary>
    private readonly Overlay _overlay;
    private readonly WsprGlobe _globe;
    /// <summary>
    /// The time last passed to SetData; the greyline, the sun and reading ages use it, while the
    /// beam animation reads the wall clock instead.
    /// </summary>
    private DateTime _now = DateTime.UtcNow;
    /// <summary>
    /// Compared by reference in SetData: only a new instance triggers a path and layer rebuild.
    /// </summary>
    private MufMapData? _data;
    /// <summary>
    /// Null until a build completes, and again when there are no contours or the build faults; the
    /// home card and hover read it.
    /// </summary>
    private MufField? _field;
    private IReadOnlyList<Path> _paths = Array.Empty<Path>();
    private IReadOnlyList<Anchor> _anchors = Array.Empty<Anchor>();
    private IReadOnlyList<Station> _stations = Array.Empty<Station>();
    /// <summary>
    /// Bumped by every BuildLayer; an asynchronous result carrying an older number is thrown away.
    /// </summary>
    private int _version;
    private (double Lat, double Lon)? _home;
    /// <summary>
    /// Null while the left button is held (dragging) and after the pointer leaves, which suppresses
    /// the hover card.
    /// </summary>
    private Point? _mouse;

    public MufGlobe()
    {
        // Keeps read-out cards and glows from painting outside the control.
        ClipToBounds = true;
        _overlay = new Overlay(this) { IsHitTestVisible = false };
        _globe = new WsprGlobe
        {
            Hint = "Drag to spin · wheel to zoom · point at the globe to read the MUF" +
                   " · double-click to centre on home"
        };
        // The globe is added before the overlay so the overlay renders on top of it.
        Children.Add(_globe);
        Children.Add(_overlay);
        // Spinning or zooming changes every projected point, so the overlay must redraw.
        _globe.ViewChanged += (_, _) => _overlay.InvalidateVisual();
    }

    // Tests build synchronously so the two paths stay byte-identical.
    internal bool BuildSynchronously { get; set; }
    internal MufField? Field => _field;

    /// <summary>
    /// Paths and the surface layer are rebuilt only for a new data instance, while stations are
    /// rebuilt on every call because which readings are current depends on nowUtc.
    /// </summary>
    public void SetData(MufMapData? data, DateTime nowUtc)
    {
        _now = nowUtc;
        // Passing the same instance with a later time only refreshes stations; an equal but new
        // instance still rebuilds everything.
        if (!ReferenceEquals(data, _data))
        {
            _data = data;
            PreparePaths();
            BuildLayer();
        }
        // Each current reading gets its colour, unit vector and a 1.3° footprint ring computed
        // once here, so rendering only has to project them.
        _stations = (data?.CurrentStations(nowUtc) ?? Enumerable.Empty<IonosondeReading>())
            .Select(s => new Station(s, MufMap.ColorFor(s.MufMhz),
                                     MufField.Unit(s.Latitude, s.Longitude),
                                     Ring(s.Latitude, s.Longitude, 1.3)))
            .ToList();
        _overlay.InvalidateVisual();
    }

    /// <summary>
    /// The home position feeds both the globe and the overlay's home card, so it is set on both
    /// before redrawing.
    /// </summary>
    public void SetHome((double LatitudeDeg, double LongitudeDeg)? home)
    {
        _home = home;
        _globe.SetHome(home);
        _overlay.InvalidateVisual();
    }

    /// <summary>
    /// Converts contour lines to unit vectors and places band labels along them by arc length on
    /// the unit sphere: the first at 0.35 rad, then every 0.9 rad. For segments of 0.2 rad each,
    /// the running length reaches 0.4 at the second point (label, next 1.25), then 1.4 at the
    /// seventh (label, next 2.15).
    /// </summary>
    private void PreparePaths()
    {
        var paths = new List<Path>();
        var anchors = new List<Anchor>();
        foreach (var contour in _data?.Contours ?? Array.Empty<MufContour>())
        {
            var colour = MufMap.ColorFor(contour.Mhz);
            var band = MufMapData.BandFor(contour.Mhz);
            foreach (var line in contour.Lines)
            {
                // Unit takes latitude first, so a point's Y is used as latitude and its X as
                // longitude.
                var points = line.Select(p => MufField.Unit(p.Y, p.X)).ToArray();
                paths.Add(new Path(colour, points));
                double used = 0;
                var next = 0.35; // first label a little way along the line
                for (int i = 1; i < points.Length; i++)
                {
                    // AngleBetween returns degrees; converting to radians gives arc length on a
                    // unit sphere.
                    used += Vector3D.AngleBetween(points[i - 1], points[i]) * Math.PI / 180.0;
                    // The threshold advances only once per point, so a segment longer than 0.9 rad
                    // leaves next behind used and the following point gets a label as well.
                    if (used >= next)
                    {
                        anchors.Add(new Anchor(band, colour, points[i]));
                        next += 0.9;
                    }
                }
            }
        }
        // Both lists are replaced whole; the overlay reads them on the next render.
        _paths = paths;
        _anchors = anchors;
    }

    /// <summary>
    /// Points are unit vectors and are projected again on every render.
    /// </summary>
    private sealed record Path(Color Colour, Vector3D[] Points);
    private sealed record Anchor(string Band, Color Colour, Vector3D At);
    /// <summary>
    /// Ring holds the 20 footprint points from Ring, so the footprint shape is not recomputed per
    /// frame.
    /// </summary>
    private sealed record Station(IonosondeReading Reading, Color Colour, Vector3D At, Vector3D[] Ring);

    /// <summary>
    /// Turns the current contours into a field and pixel buffer, synchronously or on the thread
    /// pool, and hands the result to Apply.
    /// </summary>
    private void BuildLayer()
    {
        var contours = _data?.Contours;
        // The version is taken before the early return, so clearing the data also cancels any
        // build still in flight.
        int version = ++_version;
        // No contours means no field and no surface layer, cleared at once.
        if (contours is null) { _field = null; _globe.SetSurfaceLayer(null); return; }
        if (BuildSynchronously)
        {
            var field = MufField.Build(contours);
            Apply(field, field is null ? null : LayerPixels(field));
            return;
        }
        // Contours are captured in a local, so a later SetData cannot change what this build
        // reads.
        var task = Task.Run(() =>
        {
            var field = MufField.Build(contours);
            return (field, pixels: field is null ? null : LayerPixels(field));
        });
        // The continuation runs on the pool, then marshals to the dispatcher because _field, the
        // globe and the overlay belong to the UI thread.
        _ = task.ContinueWith(t => Dispatcher.BeginInvoke(() =>
        {
            if (version != _version) return; // contours changed while this was in flight — discard
            // A faulted build clears the layer; reading t.Result here would rethrow the exception.
            if (t.IsFaulted) Apply(null, null);
            else Apply(t.Result.field, t.Result.pixels);
        }), TaskScheduler.Default);
    }

    /// <summary>
    /// Stores the field and shows its pixels as a 32-bit premultiplied bitmap with a stride of 4
    /// bytes per pixel.
    /// </summary>
    private void Apply(MufField? field, byte[]? pixels)
    {
        _field = field;
        if (pixels is null) { _globe.SetSurfaceLayer(null); return; }
        var image = BitmapSource.Create(LayerWidth, LayerHeight, 96, 96, PixelFormats.Pbgra32,
                                        null, pixels, LayerWidth * 4);
        // Freezing makes the bitmap immutable before it is handed to the globe.
        image.Freeze();
        _globe.SetSurfaceLayer(image);
        // The home card and hover read _field, so they are redrawn against the new field.
        _overlay.InvalidateVisual();
    }

    /// <summary>
    /// Samples the field at every pixel centre, colours it from a 0.1 MHz ramp and sets the opacity
    /// from two factors, writing premultiplied BGRA bytes row by row from the north edge.
    /// </summary>
    internal static byte[] LayerPixels(MufField field)
    {
        // Entry i is the colour for i/10 MHz, covering 0 to 40 MHz; the lookup clamps values
        // outside that range to the end entries.
        var ramp = new Color[401];
        for (int i = 0; i < ramp.Length; i++) ramp[i] = MufMap.ColorFor(i / 10.0);
        // StepFraction treats consecutive entries as a lower and an upper band floor.
        var steps = MufMapData.BandLevels.Select(b => b.Mhz).ToArray();

        // The position in [0,1] between the neighbouring band floors.
        double StepFraction(double mhz)
        {
            // Below the first floor the result is 0, and at or above the last it is 1. With
            // neighbouring floors of 10 and 14 MHz, a value of 12 MHz gives 0.5.
            for (int i = 1; i < steps.Length; i++)
            {
                if (mhz >= steps[i]) continue;
                return mhz >= steps[i - 1] ? (mhz - steps[i - 1]) / (steps[i] - steps[i - 1]) : 0;
            }
            return 1;
        }

        var pixels = new byte[LayerWidth * LayerHeight * 4];
        for (int py = 0; py < LayerHeight; py++)
        {
            // Pixel centres: row 0 is at about 89.91°N and row 1023 at about 89.91°S.
            double lat = 90.0 - (py + 0.5) * 180.0 / LayerHeight;
            for (int px = 0; px < LayerWidth; px++)
            {
                // Column 0 is at about 179.91°W and column 2047 at about 179.91°E.
                double lon = -180.0 + (px + 0.5) * 360.0 / LayerWidth;
                double mhz = field.At(lat, lon);
                var c = ramp[Math.Clamp((int)Math.Round(mhz * 10), 0, ramp.Length - 1)];
                // Bright enough to carry the ocean texture, restrained enough that the bands
                // never flood the continents; the stepped component keeps the definite bands
                // visible, the ramp keeps the overall picture continuous.
                double alpha = 0.10 + 0.30 * Math.Clamp((mhz - 5) / 25.0, 0, 1);
                // Worked example: 17.5 MHz gives 0.10 + 0.30 × 0.5 = 0.25 from the ramp; halfway
                // between floors multiplies that by 0.85, giving 0.2125, or an alpha byte of 54.
                alpha *= 0.7 + 0.3 * StepFraction(mhz);
                // Four bytes per pixel, rows stored top to bottom.
                int o = (py * LayerWidth + px) * 4;
                pixels[o] = (byte)(c.B * alpha);       // premultiplied BGRA — the frozen bitmap's format
                pixels[o + 1] = (byte)(c.G * alpha);
                pixels[o + 2] = (byte)(c.R * alpha);
                pixels[o + 3] = (byte)(255 * alpha);
            }
        }
        return pixels;
    }

    // A small circle around each ionosonde position.
    private static Vector3D[] Ring(double lat, double lon, double radius)
    {
        // Builds a 20-point circle of the given angular radius, in degrees, around the position,
        // using an east/north tangent basis.
        var c = MufField.Unit(lat, lon);
        var east = Vector3D.CrossProduct(new Vector3D(0, 1, 0), c);
        // When c lies along the Y axis the cross product vanishes, so a fixed X axis serves as
        // east instead.
        if (east.LengthSquared < 1e-9) east = new Vector3D(1, 0, 0);
        east.Normalize();
        var north = Vector3D.CrossProduct(c, east);
        // Each point is c·cos r plus a tangent direction times sin r, which stays on the sphere
        // when c has unit length.
        double r = radius * Math.PI / 180.0;
        return Enumerable.Range(0, 20).Select(k =>
        {
            double a = k * 2 * Math.PI / 20;
            return c * Math.Cos(r) + (east * Math.Cos(a) + north * Math.Sin(a)) * Math.Sin(r);
        }).ToArray();
    }

    /// <summary>
    /// Picks the last band whose floor is at or below the MUF, with 0.05 MHz of slack, so a floor
    /// of 14 counts as open at 13.96. The result is null when the MUF is below every floor, and the
    /// pick depends on BandLevels being in order.
    /// </summary>
    internal static string? HighestOpenBand(double mhz) =>
        MufMapData.BandLevels.Where(b => b.Mhz <= mhz + 0.05).Select(b => b.Name).LastOrDefault();

    /// <summary>
    /// Solar altitude in degrees from the spherical formula sin h = sin φ sin δ + cos φ cos δ cos
    /// H, with the hour angle taken as the longitude difference to the subsolar point: 90 at that
    /// point and −90 at its antipode.
    /// </summary>
    internal static double SunAltitude(double lat, double lon, DateTime utc)
    {
        var (decl, longitude) = MufMap.Subsolar(utc);
        double latR = lat * Math.PI / 180, declR = decl * Math.PI / 180;
        return Math.Asin(Math.Sin(latR) * Math.Sin(declR)
                       + Math.Cos(latR) * Math.Cos(declR)
                       * Math.Cos((lon - longitude) * Math.PI / 180)) * 180 / Math.PI;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        // While dragging, the position is dropped so no hover card follows the spin.
        _mouse = e.LeftButton == MouseButtonState.Pressed ? null : e.GetPosition(this);
        if (_mouse is { } m && _globe.GeoAt(m) is not null)
            _globe.HoldStill();   // pointing at the earth holds the globe still
        _overlay.InvalidateVisual();
    }

    protected override void OnMouseLeave(MouseEventArgs e)
    {
        base.OnMouseLeave(e);
        // Clearing the position removes the hover ring and card on the next render.
        _mouse = null;
        _overlay.InvalidateVisual();
    }

    // Everything that is not the earth itself, drawn over the globe.
    private sealed class Overlay : FrameworkElement
    {
        /// <summary>
        /// Gives access to the owner's private state: data, field, home, mouse and time.
        /// </summary>
        private MufGlobe _owner;
        /// <summary>
        /// Pens are cached by colour, alpha and width, so contour and greyline pens are reused
        /// across renders; the cache grows with each new combination.
        /// </summary>
        private readonly Dictionary<(Color, byte, double), Pen> _pens = new();

        public Overlay(MufGlobe owner) => _owner = owner;

        private Pen PenFor(Color c, byte alpha, double width)
        {
            // Cached pens are frozen, so sharing them between draws is allowed.
            if (_pens.TryGetValue((c, alpha, width), out var pen)) return pen;
            var brush = new SolidColorBrush(Color.FromArgb(alpha, c.R, c.G, c.B));
            brush.Freeze();
            pen = new Pen(brush, width)
            {
                LineJoin = PenLineJoin.Round,
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round
            };
            pen.Freeze();
            return _pens[(c, alpha, width)] = pen;
        }

        /// <summary>
        /// Takes alpha as a 0–1 fraction, clamped into a byte; a new brush is made on each call.
        /// </summary>
        private static SolidColorBrush Brush(Color c, double alpha) =>
            new(Color.FromArgb((byte)Math.Clamp(alpha * 255, 0, 255), c.R, c.G, c.B));

        /// <summary>
        /// The draw order matters. The greyline label and station dots register their rectangles
        /// before DrawLabels so contour labels avoid them. Stations are drawn after contours to sit
        /// on top, and the cards come last so they cover everything. Hover hit-testing needs the
        /// station positions returned by DrawStations.
        /// </summary>
        protected override void OnRender(DrawingContext dc)
        {
            var globe = _owner._globe;
            // Nothing is drawn until the globe has been laid out.
            if (globe.ActualWidth <= 0 || globe.ActualHeight <= 0) return;

            // Seconds since UTC midnight, read at each render, drive the beam pulse.
            double time = (DateTime.UtcNow - DateTime.UtcNow.Date).TotalSeconds;
            double dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            // Theme resources are optional; the named font and colours are used when they are
            // missing.
            var uiFont = _owner.TryFindResource("UiFont") as FontFamily ?? new FontFamily("Segoe UI");
            var font = new Typeface(uiFont, FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);
            var bold = new Typeface(font.FontFamily, FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);
            var cyan = (_owner.TryFindResource("Cyan") as SolidColorBrush)?.Color ?? Color.FromRgb(25, 216, 216);
            var gold = (_owner.TryFindResource("Amber") as SolidColorBrush)?.Color ?? Color.FromRgb(224, 166, 64);

            var placed = new List<Rect>(); // callouts already drawn, for overlap checks
            DrawGreyline(dc, globe, gold, font, dpi, placed);
            DrawContours(dc, globe);
            var dots = DrawStations(dc, globe, time, bold, dpi, placed);
            DrawLabels(dc, globe, font, dpi, placed);
            DrawSun(dc, globe);
            DrawScale(dc, globe, font, dpi);
            DrawHomeCard(dc, globe, font, bold, dpi, cyan);
            DrawHover(dc, globe, font, bold, dpi, cyan, dots);
        }

        /// <summary>
        /// Draws the terminator, the great circle 90° from the subsolar point, as a circle spanned
        /// by two unit vectors perpendicular to that point.
        /// </summary>
        private void DrawGreyline(DrawingContext dc, WsprGlobe globe, Color gold,
                                  Typeface font, double dpi, List<Rect> placed)
        {
            var (decl, longitude) = MufMap.Subsolar(_owner._now);
            var sub = MufField.Unit(decl, longitude);
            // If the subsolar vector lies along the Y axis, the cross product vanishes and the X
            // axis is used instead.
            var east = Vector3D.CrossProduct(sub, new Vector3D(0, 1, 0));
            if (east.LengthSquared < 1e-9) east = new Vector3D(1, 0, 0);
            east.Normalize();
            var north = Vector3D.CrossProduct(sub, east);

            // 181 points at 2° steps; the first and last coincide, which closes the circle.
            var arc = Enumerable.Range(0, 181).Select(k =>
                east * Math.Cos(k * Math.PI / 90) + north * Math.Sin(k * Math.PI / 90)).ToArray();
            DrawRuns(dc, globe, arc, gold, 1.003, 8, 1.3, coreAlpha: 168, glowAlpha: 40);

            // The point that faces the viewer most carries the label, once it is clear of the limb.
            var (end, _, facing) = arc.Select(p => globe.Project(p, 1.003)).MaxBy(p => p.FacingZ);
            // The label is skipped unless some point faces the viewer with FacingZ of at least
            // 0.55.
            if (facing < 0.55) return;
            var name = new FormattedText("GREYLINE", CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight, font, 9.5, Brush(gold, 0.85), dpi);
            var at = new Point(end.X + 6, end.Y - name.Height - 2);
            dc.DrawText(name, at);
            // Registered so contour labels keep clear of it.
            placed.Add(new Rect(at, new Size(name.Width, name.Height)));
        }

        /// <summary>
        /// Each contour line goes through DrawRuns with a brighter, wider stroke than the greyline.
        /// </summary>
        private void DrawContours(DrawingContext dc, WsprGlobe globe)
        {
            foreach (var path in _owner._paths)
                DrawRuns(dc, globe, path.Points, path.Colour,
                         radius: 1.006, glow: 5, core: 1.6, coreAlpha: 240, glowAlpha: 72);
        }

        // A line is drawn as runs of segments: those facing the viewer at full strength,
        // those near the limb at half, those past it not at all.
        private void DrawRuns(DrawingContext dc, WsprGlobe globe, Vector3D[] points, Color colour,
                              double radius, double glow, double core, byte coreAlpha, byte glowAlpha)
        {
            // Lines with fewer than two points have no segment to draw.
            if (points.Length < 2) return;
            const double horizon = 0.18; // FacingZ below which a segment goes to the rear runs
            var front = new StreamGeometry();
            var back = new StreamGeometry();
            using (var fc = front.Open())
            using (var bc = back.Open())
            {
                var a = globe.Project(points[0], radius);
                // A new figure starts whenever the run switches between front and rear, or after a
                // skipped segment, so gaps past the limb are never bridged.
                int figure = 0; // 0 none, 1 front, 2 rear
                for (int i = 1; i < points.Length; i++)
                {
                    var b = globe.Project(points[i], radius);
                    // A segment with either end past the limb is not drawn.
                    if (a.FacingZ < 0 || b.FacingZ < 0) { figure = 0; a = b; continue; }
                    // A segment goes in the front run only if both ends have FacingZ of at least
                    // 0.18; otherwise it joins the rear run.
                    var used = Math.Min(a.FacingZ, b.FacingZ) >= horizon ? 1 : 2;
                    var context = used == 1 ? fc : bc;
                    // The figures are open and unfilled, so the line is only stroked.
                    if (figure != used) { context.BeginFigure(a.Point, false, false); figure = used; }
                    context.LineTo(b.Point, true, true);
                    a = b;
                }
            }
            front.Freeze();
            back.Freeze();
            // Each geometry is stroked twice, a wide glow under a narrow core. The rear run uses
            // half the alpha, so a core alpha of 240 becomes 120.
            dc.DrawGeometry(null, PenFor(colour, glowAlpha, glow), front);
            dc.DrawGeometry(null, PenFor(colour, coreAlpha, core), front);
            dc.DrawGeometry(null, PenFor(colour, (byte)(glowAlpha / 2), glow), back);
            dc.DrawGeometry(null, PenFor(colour, (byte)(coreAlpha / 2), core), back);
        }

        /// <summary>MUF band names pinned to contour lines where they don't overlap other
        /// callouts, faded out toward the limb.</summary>
        private void DrawLabels(DrawingContext dc, WsprGlobe globe, Typeface font, double dpi, List<Rect> placed)
        {
            var pills = new SolidColorBrush(Color.FromArgb(216, 8, 13, 17));
            var visible = _owner._anchors
                .Select(a => (A: a, P: globe.Project(a.At, 1.006)))
                .Where(a => a.P.FacingZ > 0.4)
                .OrderByDescending(a => a.P.FacingZ);
            foreach (var (anchor, point) in visible)
            {
                var text = new FormattedText(anchor.Band, CultureInfo.InvariantCulture,
                    FlowDirection.LeftToRight, font, 10.5, new SolidColorBrush(anchor.Colour), dpi);
                var box = new Rect(point.Point.X - text.Width / 2 - 4, point.Point.Y - text.Height / 2 - 1,
                    text.Width + 8, text.Height + 2);
                // The box is inflated by 10 px sideways and 6 px vertically before the test,
                // leaving a margin around other callouts.
                if (placed.Any(r => r.IntersectsWith(Rect.Inflate(box, 10, 6)))) continue;
                placed.Add(box);
                // Opacity rises from 0 at FacingZ 0.4 to 1 at 0.6, so at 0.5 a label is half
                // visible.
                dc.PushOpacity(Math.Clamp((point.FacingZ - 0.4) / 0.2, 0, 1));
                dc.DrawRoundedRectangle(pills, PenFor(anchor.Colour, 96, 1), box, 3, 3);
                dc.DrawText(text, new Point(box.X + 4, box.Y + 1));
                dc.Pop();
            }
        }

        /// <summary>Ionosondes on the visible side: a footprint ring on the surface, a beam
        /// rising from it with a pulse running along, and a dot at its top showing the MUF.</summary>
        private List<(Station S, Point Dot, Point Foot)> DrawStations(DrawingContext dc, WsprGlobe globe, double time,
                                                                      Typeface bold, double dpi, List<Rect> placed)
        {
            // Stations with FacingZ at or below 0.02 are skipped as hidden or edge-on.
            var projected = _owner._stations.Select(s => (S: s, P: globe.Project(s.At, 1.0)))
                .Where(s => s.P.FacingZ > 0.02)
                .OrderBy(s => s.P.FacingZ); // backs first, so near stations land on top
            var dots = new List<(Station S, Point Dot, Point Foot)>();
            var ink = Color.FromRgb(8, 13, 17);
            foreach (var (station, screen) in projected.ToList())
            {
                // Dimmed toward the limb.
                double alpha = Math.Clamp(0.35 + screen.FacingZ * 1.4, 0.35, 1.0);
                var colour = station.Colour;
                // The beam top is projected further out for a higher MUF: 20 MHz puts it at radius
                // 1.04 + 0.13 = 1.17.
                var root = globe.Project(station.At, 1.04 + BeamPerMhz * station.Reading.MufMhz).Point;

                // The footprint ring on the surface.
                var cone = new StreamGeometry();
                using (var ctx = cone.Open())
                {
                    // The ring figure is filled and closed, so the footprint is a tinted disc.
                    ctx.BeginFigure(globe.Project(station.Ring[0], 1.0).Point, true, true);
                    foreach (var point in station.Ring.Skip(1)) ctx.LineTo(globe.Project(point, 1.0).Point, true, true);
                }
                cone.Freeze();
                dc.DrawGeometry(Brush(colour, 0.28 * alpha), new Pen(Brush(colour, 0.75 * alpha), 1), cone);

                // The beam: a faint wide trace, a gradient core brightening upward, and a
                // head running up and back down it.
                dc.DrawLine(new Pen(Brush(colour, 0.2 * alpha), 7)
                            { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round },
                            screen.Point, root);
                // Absolute mapping runs the gradient from the foot to the beam top in screen
                // coordinates.
                var beam = new LinearGradientBrush(
                    Color.FromArgb((byte)(60 * alpha), colour.R, colour.G, colour.B),
                    Color.FromArgb((byte)(250 * alpha), colour.R, colour.G, colour.B),
                    screen.Point, root) { MappingMode = BrushMappingMode.Absolute };
                dc.DrawLine(new Pen(beam, 2.2), screen.Point, root);

                // The pulse runs at 0.45 cycles per second. The low 8 bits of the name's hash add
                // a per-station offset in [0,1], so the beams do not pulse in step.
                double phase = (time * 0.45 + (station.Reading.Name.GetHashCode() & 255) / 255.0) % 1.0;
                // Triangle wave: phase 0.25 puts the head halfway up, 0.5 at the top and 0.75
                // halfway back down.
                double travel = phase < 0.5 ? phase * 2 : (1 - phase) * 2; // there and back
                var head = new Point(screen.Point.X + (root.X - screen.Point.X) * travel,
                                     screen.Point.Y + (root.Y - screen.Point.Y) * travel);
                dc.DrawEllipse(Brush(colour, 0.45 * alpha), null, head, 4, 4);
                dc.DrawEllipse(Brush(Colors.White, 0.95 * alpha), null, head, 1.7, 1.7);
                // While the head is near the top, a white ring grows from radius 9 to 21 and
                // fades; phase 0.58 gives radius 15.
                if (phase > 0.46 && phase < 0.7) // and an outbound wave front around the top
                {
                    double ring = (phase - 0.46) / 0.24;
                    dc.DrawEllipse(null, new Pen(Brush(Colors.White, (1 - ring) * 0.8 * alpha), 1.4),
                                   root, 9 + 12 * ring, 9 + 12 * ring);
                }

                // the site itself: a pulse ring behind a bright dot with the live MUF inside
                dc.DrawEllipse(Brush(colour, 0.3 * alpha), null, root, 13, 13);
                dc.DrawEllipse(Brush(colour, alpha), new Pen(Brush(ink, alpha), 1.5), root, 9, 9);
                // The MUF digits appear only when alpha exceeds 0.5, that is, FacingZ above about
                // 0.11.
                if (alpha > 0.5)
                {
                    var glyph = new FormattedText(Math.Round(station.Reading.MufMhz).ToString(CultureInfo.InvariantCulture),
                        CultureInfo.InvariantCulture, FlowDirection.LeftToRight, bold, 10,
                        new SolidColorBrush(ink), dpi);
                    dc.DrawText(glyph, new Point(root.X - glyph.Width / 2, root.Y - glyph.Height / 2));
                }
                // The dot's 22 px square is registered so contour labels stay clear of it.
                placed.Add(new Rect(root.X - 9 - 2, root.Y - 9 - 2, 22, 22));
                // The dot and foot positions are returned for hover hit-testing.
                dots.Add((station, root, screen.Point));
            }
            return dots;
        }

        /// <summary>The sub-solar point.</summary>
        private void DrawSun(DrawingContext dc, WsprGlobe globe)
        {
            // Skipped near or past the limb; both the glow and the core fade with FacingZ.
            var (decl, longitude) = MufMap.Subsolar(_owner._now);
            var sun = globe.Project(MufField.Unit(decl, longitude), 1.003);
            if (sun.FacingZ < 0.05) return;
            var glow = new RadialGradientBrush { RadiusX = 0.5, RadiusY = 0.5 };
            glow.GradientStops.Add(new GradientStop(Color.FromArgb((byte)(200 * sun.FacingZ), 255, 242, 192), 0));
            glow.GradientStops.Add(new GradientStop(Color.FromArgb((byte)(70 * sun.FacingZ), 255, 200, 80), 0.35));
            glow.GradientStops.Add(new GradientStop(Color.FromArgb(0, 255, 160, 48), 1));
            dc.DrawEllipse(glow, null, sun.Point, 42, 42);
            dc.DrawEllipse(new SolidColorBrush(Color.FromArgb((byte)(255 * sun.FacingZ), 255, 248, 224)),
                           null, sun.Point, 3.5, 3.5);
        }

        /// <summary>The MUF colour ramp with the band floors marked.</summary>
        private void DrawScale(DrawingContext dc, WsprGlobe globe, Typeface font, double dpi)
        {
            // The bar is 42% of the globe's height, kept between 120 and 260 px, centred
            // vertically 26 px from the right edge.
            double height = Math.Clamp(globe.ActualHeight * 0.42, 120, 260);
            const double width = 8;
            double x = globe.ActualWidth - 26;
            double y = (globe.ActualHeight - height) / 2;
            if (x < globe.Centre.X + globe.Radius * 0.6) return; // window too narrow to spare the space

            // The bar runs from 5 MHz at the bottom to 30 MHz at the top, with a stop at each
            // whole MHz.
            var ramp = new LinearGradientBrush { StartPoint = new Point(0, 1), EndPoint = new Point(0, 0) };
            for (double mhz = 5; mhz <= 30.01; mhz++)
                ramp.GradientStops.Add(new GradientStop(MufMap.ColorFor(mhz), (mhz - 5) / 25));
            var muted = new SolidColorBrush(Color.FromRgb(120, 140, 152));
            var title = new FormattedText("MUF MHz", CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                                          font, 9, muted, dpi);
            dc.DrawText(title, new Point(x + width - title.Width, y - title.Height - 4));

            dc.DrawRoundedRectangle(ramp, new Pen(new SolidColorBrush(Color.FromArgb(96, 232, 237, 240)), 0.8),
                                    new Rect(x, y, width, height), 2, 2);
            foreach (var (mhz, name) in MufMapData.BandLevels)
            {
                // A floor's tick is placed in proportion along 5–30 MHz, so 17.5 MHz sits at
                // mid-height.
                double graduation = y + height - (mhz - 5) / 25 * height;
                dc.DrawLine(new Pen(new SolidColorBrush(Color.FromArgb(192, 232, 237, 240)), 1),
                            new Point(x - 3, graduation), new Point(x, graduation));
                var label = new FormattedText(name, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, font, 9,
                    new SolidColorBrush(MufMap.ColorFor(mhz)), dpi);
                dc.DrawText(label, new Point(x - 6 - label.Width, graduation - label.Height / 2));
            }
        }

        private void DrawHomeCard(DrawingContext dc, WsprGlobe globe, Typeface font, Typeface bold,
                                  double dpi, Color accent)
        {
            // The card needs both a home position and a built field.
            if (_owner._home is not ({ } lat, { } lon) || _owner._field is null) return;
            double mhz = _owner._field.At(lat, lon);
            string? highest = HighestOpenBand(mhz);
            // When no band floor is reached, the text reads "below 60m".
            string where = highest is null ? "below 60m" : $"open up to {highest}";
            DrawCard(dc, new Point(10, 10), "YOUR STATION", $"{mhz:0.0} MHz",
                     $"MUF(3000 km) overhead · {where}", MufMap.ColorFor(mhz), font, bold, dpi, accent, globe);
        }

        private void DrawHover(DrawingContext dc, WsprGlobe globe, Typeface font, Typeface bold,
                               double dpi, Color accent, List<(Station S, Point Dot, Point Foot)> stations)
        {
            // A station under the pointer takes priority; otherwise the field is read at the earth
            // point under the pointer.
            if (_owner._mouse is not { } at) return;
            // The ionosonde under the cursor: its dot or the foot of its beam.
            var hit = stations.Where(h => (h.Dot - at).Length < 12
                                       || (h.Foot - at).Length < 9)
                .OrderBy(h => (h.Dot - at).Length).Select(h => h.S).FirstOrDefault();
            if (hit is not null)
            {
                var r = hit.Reading;
                // Age is measured from the SetData time and shown as never negative.
                double age = (_owner._now - r.TimeUtc).TotalMinutes;
                string map = _owner._field is null
                    ? "" : $" · map {_owner._field.At(r.Latitude, r.Longitude):0.0}";
                // Confidence is shown only when it is present and not negative.
                string conf = r.Confidence is { } c && c >= 0 ? $" · confidence {c:0}" : "";
                DrawCard(dc, new Point(at.X + 16, at.Y - 30), r.Name.ToUpperInvariant(), $"{r.MufMhz:0.0} MHz",
                         $"Ionosonde MUF(3000 km){map}\nReading {r.TimeUtc:HH:mm} UTC · {Math.Max(0, age):0} min ago{conf}",
                         hit.Colour, font, bold, dpi, accent, globe);
                return;
            }
            // Nothing is drawn when the pointer is off the earth or no field has been built.
            if (globe.GeoAt(at) is not ({ } lat, { } lon) || _owner._field is null) return;
            double mhz = _owner._field.At(lat, lon);
            double sun = SunAltitude(lat, lon, _owner._now);
            // The thresholds are ±6°, so a sun 3° up reads "On the greyline".
            string daylight = sun > 6 ? $"Daylight · sun {sun:0}° up"
                            : sun < -6 ? $"Night · sun {-sun:0}° down" : "On the greyline";
            string? band = HighestOpenBand(mhz);
            string detail = $"{(band is null ? "Below 60m" : "Open up to " + band)}\n" +
                            $"{Math.Abs(lat):0.0}°{(lat >= 0 ? "N" : "S")} {Math.Abs(lon):0.0}°{(lon >= 0 ? "E" : "W")} · {daylight}";
            var colour = MufMap.ColorFor(mhz);
            dc.DrawEllipse(null, new Pen(Brushes.White, 1.5), at, 5, 5);
            dc.DrawEllipse(null, new Pen(Brush(colour, 0.9), 1.2), at, 8, 8);
            DrawCard(dc, new Point(at.X + 16, at.Y - 30), "MUF(3000 km)", $"{mhz:0.0} MHz",
                     detail, colour, font, bold, dpi, accent, globe);
        }

        /// <summary>A read-out card: tinted panel, coloured status rail, caption, large
        /// figure and detail lines, kept inside the globe's bounds.</summary>
        private static void DrawCard(DrawingContext dc, Point at, string caption, string figure, string detail,
                                     Color colour, Typeface font, Typeface bold, double dpi, Color accent,
                                     WsprGlobe globe)
        {
            var cap = new FormattedText(caption, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, font, 9.5,
                new SolidColorBrush(Color.FromArgb(208, accent.R, accent.G, accent.B)), dpi);
            var fig = new FormattedText(figure, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, bold, 17,
                new SolidColorBrush(colour), dpi);
            var det = new FormattedText(detail, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, font, 10.5,
                new SolidColorBrush(Color.FromRgb(168, 180, 186)), dpi);
            // The width fits the widest of the three texts plus padding for the rail and margins.
            double width = Math.Max(Math.Max(cap.Width, fig.Width), det.Width) + 22;
            double height = cap.Height + fig.Height + det.Height + 14;
            double left = at.X, top = at.Y;
            // If the card would overflow on the right, it flips to the cursor's left, 32 px plus
            // its own width back.
            if (left + width > globe.ActualWidth - 4) left = at.X - 32 - width; // flip past the cursor
            left = Math.Max(4, left);
            // Math.Max keeps the clamp range valid when the card is taller than the globe; the
            // card then pins to the top.
            top = Math.Clamp(top, 4, Math.Max(4, globe.ActualHeight - height - 4));

            var box = new Rect(left, top, width, height);
            dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb(232, 6, 12, 18)),
                                    new Pen(new SolidColorBrush(Color.FromArgb(176, accent.R, accent.G, accent.B)), 1),
                                    box, 5, 5);
            // A 3 px rail in the status colour, inset 5 px top and bottom.
            dc.DrawRectangle(new SolidColorBrush(colour), null, new Rect(left, top + 5, 3, height - 10));
            dc.DrawText(cap, new Point(left + 11, top + 5));
            dc.DrawText(fig, new Point(left + 11, top + 5 + cap.Height));
            dc.DrawText(det, new Point(left + 11, top + 7 + cap.Height + fig.Height));
        }
    }
}
