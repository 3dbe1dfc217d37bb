/*
 * Draws an SWR-versus-frequency sweep as a WPF element: a fixed-colour background, half-step SWR
 * grid rows, a smooth curve with a shaded fill under it, dots and value labels per sample, MHz
 * ticks, and a marker and caption for the lowest SWR found. OnRender redraws everything from
 * Points, StartHz and StopHz, and Points changes or edits to an observable collection trigger a
 * redraw. The finished render keeps the sorted points, the plot rectangle and the frequency span,
 * so the mouse handlers can show a tooltip for the nearest sample without recomputing the layout.
 */
using System.Collections;
using System.Collections.Specialized;
using System.Globalization;
using FT710Remote.Radio;
using SwrPoint = FT710Remote.Radio.SwrPoint;
using System.Windows;
using System.Windows.Media;

namespace FT710Remote.Scope;

public sealed class SwrPlot : FrameworkElement
{
    /// <summary>
    /// Points has no AffectsRender flag, so redraws come from OnPointsChanged and from the
    /// collection's own change events.
    /// </summary>
    public static readonly DependencyProperty PointsProperty =
        DependencyProperty.Register(nameof(Points), typeof(IEnumerable), typeof(SwrPlot),
            new PropertyMetadata(null, OnPointsChanged));

    /// <summary>
    /// StartHz and StopHz are handed to SwrAxis.Range together with the data to settle the drawn
    /// frequency span.
    /// </summary>
    public static readonly DependencyProperty StartHzProperty =
        DependencyProperty.Register(nameof(StartHz), typeof(long), typeof(SwrPlot),
            new FrameworkPropertyMetadata(0L, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty StopHzProperty =
        DependencyProperty.Register(nameof(StopHz), typeof(long), typeof(SwrPlot),
            new FrameworkPropertyMetadata(0L, FrameworkPropertyMetadataOptions.AffectsRender));

    public IEnumerable? Points { get => (IEnumerable?)GetValue(PointsProperty); set => SetValue(PointsProperty, value); }
    public long StartHz { get => (long)GetValue(StartHzProperty); set => SetValue(StartHzProperty, value); }
    public long StopHz { get => (long)GetValue(StopHzProperty); set => SetValue(StopHzProperty, value); }

    private static void OnPointsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var p = (SwrPlot)d;
        // Unhooking the old collection stops a replaced list from still forcing redraws of this
        // element.
        if (e.OldValue is INotifyCollectionChanged oldOc) oldOc.CollectionChanged -= p.OnCollectionChanged;
        if (e.NewValue is INotifyCollectionChanged newOc) newOc.CollectionChanged += p.OnCollectionChanged;
        p.InvalidateVisual();
    }

    private void OnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e) => InvalidateVisual();

    /// <summary>
    /// Static brushes and pens are shared by every SwrPlot instance.
    /// </summary>
    private static readonly Brush Background = SdrPalette.Solid(Color.FromRgb(8, 11, 13));
    private static readonly Pen Grid = SdrPalette.Pen(Color.FromRgb(38, 48, 54), 1.0);
    private static readonly Pen Frame = SdrPalette.Pen(Color.FromRgb(62, 76, 84), 1.0);
    private static readonly Pen TwoToOne = SdrPalette.Pen(Color.FromRgb(240, 62, 45), 1.4);
    private static readonly Pen Curve = SdrPalette.Pen(Color.FromRgb(38, 183, 255), 2.2);
    private static readonly Brush CurveFill = new LinearGradientBrush(
        Color.FromArgb(72, 38, 183, 255), Color.FromArgb(5, 38, 183, 255), 90);
    private static readonly Brush PointGood = SdrPalette.Solid(Color.FromRgb(240, 62, 45));
    private static readonly Brush PointHigh = SdrPalette.Solid(Color.FromRgb(240, 62, 45));
    private static readonly Brush AxisLabel = SdrPalette.Solid(Color.FromRgb(150, 168, 178));
    private static readonly Brush MarkerLabel = SdrPalette.Solid(Color.FromRgb(214, 228, 236));
    private static readonly Brush PointLabel = SdrPalette.Solid(Color.FromRgb(236, 224, 214));
    private static readonly Brush PointLabelPlate = SdrPalette.Solid(Color.FromArgb(200, 8, 11, 13));
    private static readonly Brush MarkerFill = SdrPalette.Solid(Color.FromRgb(255, 140, 66));
    private static readonly Brush CaptionPlate = SdrPalette.Solid(Color.FromArgb(230, 8, 11, 13));

    /// <summary>
    /// Bottom of the Y axis; every SWR is clamped into the range from here to maxSwr before it is
    /// mapped.
    /// </summary>
    private const double MinSwr = 1.0;
    /// <summary>
    /// Snapshot from the last render that reached its end, read by UpdatePointToolTip between
    /// renders.
    /// </summary>
    private List<SwrPoint> _lastPoints = new();
    private Rect _lastPlot;
    private long _lastLo;
    private long _lastHi;

    public SwrPlot()
    {
        MouseMove += (_, e) => UpdatePointToolTip(e.GetPosition(this));
        MouseLeave += (_, _) => ToolTip = null;
    }

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        dc.DrawRectangle(Background, null, new Rect(0, 0, w, h));
        // Below 80 by 60 pixels only the background is drawn and the cached tooltip state is left
        // as it was.
        if (w < 80 || h < 60) return;

        // Each element must be a SwrPoint or Cast throws. Sorting by Hz lets the curve and the
        // label-collision checks run left to right.
        var data = (Points?.Cast<SwrPoint>().OrderBy(p => p.Hz).ToList() ?? new List<SwrPoint>());
        var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;

        const double left = 44, right = 12, top = 14, bottom = 26;
        double rt = w - right, rb = h - bottom;

        // The top of the axis rounds the highest SWR up to a half step and is never below 3. A
        // peak of 2.3 gives 3.0, and a peak of 3.7 gives ceil(7.4)/2 = 4.0.
        double maxSwr = data.Count == 0 ? 3.0 :
                 Math.Max(3.0, Math.Ceiling(data.Max(p => p.Swr) * 2) / 2);
        double Y(double swr) => rb - (Math.Clamp(swr, MinSwr, maxSwr) - MinSwr) / (maxSwr - MinSwr) * (rb - top);

        long lo, hi;
        // X captures lo and hi, which are assigned only after the empty-data return, so X is
        // called only after that point.
        double X(double ms) => SwrAxis.MapX(ms, lo, hi, left, rt);

        // Horizontal grid and the Y labels that go with it, every half SWR step;
        // 2:1 drawn in red because that is the line everything else is judged by.
        for (double s = 1.0; s <= maxSwr + 0.001; s += 0.5)
        {
            double yRow = Y(s);
            dc.DrawLine(Math.Abs(s - 2.0) < 0.001 ? TwoToOne : Grid, new Point(left, yRow), new Point(rt, yRow));
            var label = Text($"{s:0.0}", dpi, AxisLabel);
            dc.DrawText(label, new Point(left - 6 - label.Width, yRow - label.Height / 2));
        }
        dc.DrawLine(Frame, new Point(left, top), new Point(left, rb));

        if (data.Count == 0)
        {
            dc.DrawText(Text("No sweep yet", dpi, AxisLabel), new Point(left + 10, top + 6));
            return;
        }

        // The span the curve exists in, so the ticks and the curve always agree.
        (lo, hi) = SwrAxis.Range(StartHz, StopHz, data);

        // A single sample gets no curve or fill, only its dot, label and marker.
        if (data.Count > 1)
        {
            var slopes = SwrCurve.Slopes(data);
            var line = new StreamGeometry();
            using (var sc = line.Open())
            {
                sc.BeginFigure(new Point(X(data[0].Hz), Y(data[0].Swr)), false, false);
                for (int i = 0; i < data.Count - 1; i++)
                {
                    double nextX = X(data[i + 1].Hz);
                    // Each segment is split into about one step per 4 pixels, kept between 2 and
                    // 64 steps. A 30 px gap gives ceil(7.5) = 8 steps.
                    int n = Math.Clamp((int)Math.Ceiling(Math.Abs(nextX - X(data[i].Hz)) / 4), 2, 64);
                    for (int s = 1; s <= n; s++)
                    {
                        double ms = data[i].Hz + (data[i + 1].Hz - data[i].Hz) * (double)s / n;
                        sc.LineTo(new Point(X(ms), Y(SwrCurve.Interpolate(data, slopes, i, ms))), true, false);
                    }
                }
            }
            line.Freeze();
            // The fill is a closed figure that goes up from the baseline at the first sample,
            // follows the curve in 16 fixed steps per segment, and drops back to the baseline at
            // the last sample.
            var fill = new StreamGeometry();
            using (var sc = fill.Open())
            {
                sc.BeginFigure(new Point(X(data[0].Hz), rb), true, true);
                sc.LineTo(new Point(X(data[0].Hz), Y(data[0].Swr)), true, false);
                for (int i = 0; i < data.Count - 1; i++)
                    for (int s = 1; s <= 16; s++)
                    {
                        double ms = data[i].Hz + (data[i + 1].Hz - data[i].Hz) * (double)s / 16;
                        sc.LineTo(new Point(X(ms), Y(SwrCurve.Interpolate(data, slopes, i, ms))), true, false);
                    }
                sc.LineTo(new Point(X(data[^1].Hz), rb), true, false);
            }
            fill.Freeze();
            dc.DrawGeometry(CurveFill, null, fill);
            dc.DrawGeometry(null, Curve, line);
        }

        // Dark separator between curve and labels.
        dc.DrawLine(Frame, new Point(left, rb), new Point(rt, rb));

        // 2:1 reference line drawn on top.
        dc.DrawLine(TwoToOne, new Point(left, Y(2)), new Point(rt, Y(2)));

        foreach (var p in data)
            dc.DrawEllipse(p.Swr >= 2 ? PointHigh : PointGood, Frame, new Point(X(p.Hz), Y(p.Swr)), 3.5, 3.5);

        // Value labels go above the point unless that would push them out of
        // the plot. Skipped when they would collide.
        double lastLabelRight = double.NegativeInfinity;
        foreach (var p in data)
        {
            double px = X(p.Hz), py = Y(p.Swr);
            var lv = Text($"{p.Swr:0.00}", dpi, PointLabel, 9);
            // Keeps the label inside the plot. The Math.Max keeps the upper bound from falling
            // below the lower one when the label is wider than the plot, which would make
            // Math.Clamp throw.
            double lx = Math.Clamp(px - lv.Width / 2, left + 1, Math.Max(left + 1, rt - lv.Width - 1));
            // Because data is sorted by Hz, a label that starts within 4 px of the previous
            // plate's right edge is dropped.
            if (lx < lastLabelRight + 4) continue;
            double ly = py - lv.Height - 7;
            if (ly < top + 1) ly = py + 7;
            var pill = new Rect(lx - 3, ly - 1, lv.Width + 6, lv.Height + 2);
            dc.DrawRoundedRectangle(PointLabelPlate, null, pill, 2, 2);
            dc.DrawText(lv, new Point(lx, ly));
            lastLabelRight = pill.Right;
        }

        var axisRange = (Lo: lo, Hi: hi);

        // Minor ticks first, so a major tick that lands on one is not knocked out.
        foreach (long bin in SwrAxis.MinorTicks(axisRange.Lo, axisRange.Hi))
            dc.DrawLine(Grid, new Point(X(bin), rb), new Point(X(bin), rb + 2));

        var ticks = SwrAxis.Ticks(axisRange.Lo, axisRange.Hi);

        // X-axis: a MHz value centred on each tick, skipped when it would
        // overlap the label before it.
        double lastRight = double.NegativeInfinity;
        foreach (long hz in ticks)
        {
            double x = X(hz);
            dc.DrawLine(Grid, new Point(x, rb), new Point(x, rb + 4));
            var t = Text($"{hz / 1e6:0.000}", dpi, AxisLabel);
            double tx = Math.Clamp(x - t.Width / 2, left, Math.Max(left, rt - t.Width));
            if (tx < lastRight + 6) continue;
            dc.DrawText(t, new Point(tx, rb + 4));
            lastRight = tx + t.Width;
        }

        // Marker at the swept minimum.
        SwrPoint best = data.OrderBy(p => p.Swr).First();
        double bx = X(best.Hz);
        var tri = new StreamGeometry();
        using (var sc = tri.Open())
        {
            sc.BeginFigure(new Point(bx, rb - 1), true, true);
            sc.LineTo(new Point(bx - 4, rb + 5), true, false);
            sc.LineTo(new Point(bx + 4, rb + 5), true, false);
        }
        tri.Freeze();
        dc.DrawGeometry(MarkerFill, null, tri);

        var txt = Text($"{best.Swr:0.00}:1 @ {best.Hz / 1e6:0.000} MHz", dpi, MarkerLabel);
        // The caption plate is right-aligned 2 px inside the plot's right edge, just below its
        // top.
        var plate = new Rect(rt - txt.Width - 12, top + 2, txt.Width + 10, txt.Height + 4);
        dc.DrawRectangle(CaptionPlate, Frame, plate);
        dc.DrawText(txt, new Point(plate.X + 5, plate.Y + 2));

        _lastPoints = data;
        _lastPlot = new Rect(left, top, rt - left, rb - top);
        _lastLo = lo;
        _lastHi = hi;
    }

    private void UpdatePointToolTip(Point mouse)
    {
        if (_lastPoints.Count == 0 || !_lastPlot.Contains(mouse) || _lastHi <= _lastLo)
        {
            ToolTip = null;
            return;
        }

        // Mouse X is mapped back to a frequency linearly across the cached plot rectangle. With
        // Left 44, Width 400, span 7.0 to 7.3 MHz and mouse X 244, this gives 7.15 MHz.
        long hz = _lastLo + (long)((mouse.X - _lastPlot.Left) / _lastPlot.Width * (_lastHi - _lastLo));
        var nearest = _lastPoints.MinBy(p => Math.Abs(p.Hz - hz))!;
        double markerX = _lastPlot.Left + (double)(nearest.Hz - _lastLo) / (_lastHi - _lastLo) * _lastPlot.Width;
        // The tooltip appears only when the nearest sample lies within 10 px horizontally of the
        // pointer.
        ToolTip = Math.Abs(markerX - mouse.X) <= 10
            ? $"{nearest.Hz / 1e6:0.000} MHz\nSWR {nearest.Swr:0.00}:1"
            : null;
    }

    /// <summary>
    /// Invariant culture makes the numeric labels use a dot as the decimal separator.
    /// </summary>
    private static FormattedText Text(string text, double dpi, Brush brush, double size = 10.5) =>
        new(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), size, brush, dpi);
}
