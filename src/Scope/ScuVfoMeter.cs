/*
 * Draws a meter with an upper S-meter arc and a lower power arc, plus one needle for the reading
 * that IsTransmit selects. Arcs, ticks and labels are recorded into a frozen DrawingGroup. That
 * group is reused until the render size or DPI scale changes. Only the needle is drawn fresh on
 * each render. Changing Signal, Power or IsTransmit re-renders through AffectsRender metadata.
 * Both readings are raw 0–255 values. Power is converted to watts and placed against a 150 W full
 * scale.
 */
using System.Windows;
using System.Windows.Media;
using DrawingContext = System.Windows.Media.DrawingContext;
using FT710Remote.Radio;

namespace FT710Remote.Scope;

/// <summary>
/// SCU17/FTDX10-style VFO-B meter: a large combined scale with separate S-meter and TX-power arcs.
/// Power uses MeterCalibration.PowerWatts. Pure renderer.
/// </summary>
public sealed class ScuVfoMeter : FrameworkElement
{
    /// <summary>
    /// Null, the default, means no needle is drawn for the S-meter.
    /// </summary>
    public static readonly DependencyProperty SignalProperty = DependencyProperty.Register(
        nameof(Signal), typeof(int?), typeof(ScuVfoMeter), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty PowerProperty = DependencyProperty.Register(
        nameof(Power), typeof(int?), typeof(ScuVfoMeter), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty IsTransmitProperty = DependencyProperty.Register(
        nameof(IsTransmit), typeof(bool), typeof(ScuVfoMeter), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));

    private static readonly Pen White = SdrPalette.Pen(Color.FromRgb(237, 243, 247), 1.4);
    private static readonly Pen Blue = SdrPalette.Pen(Color.FromRgb(30, 174, 255), 1.5);
    private static readonly Pen Needle = SdrPalette.Pen(Color.FromRgb(255, 83, 38), 2);
    private static readonly Brush WhiteText = SdrPalette.Solid(Color.FromRgb(237, 243, 247));
    private static readonly Brush BlueText = SdrPalette.Solid(Color.FromRgb(30, 174, 255));
    /// <summary>
    /// Scale cache and the size and DPI scale it was built for; OnRender compares both before
    /// reusing it.
    /// </summary>
    private DrawingGroup? _scale;
    private Size _scaleSize;
    private double _scaleDpi;

    public int? Signal { get => (int?)GetValue(SignalProperty); set => SetValue(SignalProperty, value); }
    public int? Power { get => (int?)GetValue(PowerProperty); set => SetValue(PowerProperty, value); }
    public bool IsTransmit { get => (bool)GetValue(IsTransmitProperty); set => SetValue(IsTransmitProperty, value); }

    /// <summary>
    /// Maps a 0–1 fraction onto a shallow arch: x runs from 26 to ActualWidth − 18, and y rises up
    /// to 24 above the baseline at the midpoint; with width 244 and fraction 0.5, x = 26 + 0.5·200
    /// = 126 and y = baseline − 24.
    /// </summary>
    private Point ScalePoint(double fraction, double baseline) =>
        new(26 + fraction * (ActualWidth - 44), baseline - 24 * Math.Sin(Math.PI * fraction));

    /// <summary>
    /// Approximates the curve with 60 straight segments whose ends come from ScalePoint, so the arc
    /// passes through the same points as the ticks and needle tip.
    /// </summary>
    private void Arc(DrawingContext dc, double baseline, double start, double end, Pen pen)
    {
        var previous = ScalePoint(start, baseline);
        for (var segment = 1; segment <= 60; segment++)
        {
            var point = ScalePoint(start + (end - start) * segment / 60, baseline);
            dc.DrawLine(pen, previous, point);
            previous = point;
        }
    }

    /// <summary>
    /// Centres the text horizontally on the point and puts its bottom edge at the point's Y, so
    /// each label sits just above its position.
    /// </summary>
    private void Label(DrawingContext dc, string value, Point point, Brush brush, double dpi, int size = 12)
    {
        var text = new FormattedText(value, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            new Typeface("Segoe UI"), size, brush, dpi);
        dc.DrawText(text, new Point(point.X - text.Width / 2, point.Y - text.Height));
    }

    protected override void OnRender(DrawingContext dc)
    {
        var dpi = VisualTreeHelper.GetDpi(this);
        var pixelsPerDip = dpi.PixelsPerDip;
        // Below 60 in either dimension nothing is drawn, and the cached scale is left untouched.
        if (ActualWidth < 60 || ActualHeight < 60) return;
        if (_scale is null || _scaleSize != RenderSize || _scaleDpi != pixelsPerDip)
        {
            _scaleSize = RenderSize;
            _scaleDpi = pixelsPerDip;
            _scale = new DrawingGroup();
            using (var sc = _scale.Open())
            {
                // The S arc turns blue at 130/255, the position of the tick labelled 9, matching
                // the blue dB figures above it.
                Arc(sc, 45, 0, 130 / 255.0, White);
                Arc(sc, 45, 130 / 255.0, 1, Blue);
                Arc(sc, 78, 0, 1, White);
                Label(sc, "S", new Point(10, 43), WhiteText, pixelsPerDip, 15);
                Label(sc, "PO", new Point(11, 78), WhiteText, pixelsPerDip, 11);
                Label(sc, "dB", new Point(ActualWidth - 11, 36), BlueText, pixelsPerDip, 10);
                foreach (var (fraction, value) in new[]
                { (12 / 255.0, "1"), (40 / 255.0, "3"), (65 / 255.0, "5"), (95 / 255.0, "7"), (130 / 255.0, "9"),
                  (172 / 255.0, "+20"), (220 / 255.0, "+40") })
                {
                    var point = ScalePoint(fraction, 45);
                    // The comparison is strict, so the tick labelled 9 stays white and only +20
                    // and +40 are blue.
                    var pen = fraction > 130 / 255.0 ? Blue : White;
                    sc.DrawLine(pen, point, new Point(point.X, point.Y - 6));
                    Label(sc, value, new Point(point.X, point.Y - 8), fraction > 130 / 255.0 ? BlueText : WhiteText, pixelsPerDip);
                }
                // Fractions are of 150 W: 1/15 is 10 W, 5/15 is 50 W and 10/15 is 100 W.
                foreach (var (fraction, value) in new[] { (0.0, "0"), (1 / 15.0, "10"), (5 / 15.0, "50"), (10 / 15.0, "100"), (1.0, "150 W") })
                {
                    var point = ScalePoint(fraction, 78);
                    sc.DrawLine(White, point, new Point(point.X, point.Y - 5));
                    Label(sc, value, new Point(point.X, point.Y - 6), WhiteText, pixelsPerDip, 10);
                }
            }
            // Frozen so the recorded drawing can no longer change and can be reused across later
            // renders.
            _scale.Freeze();
        }
        dc.DrawDrawing(_scale);
        var reading = IsTransmit ? Power : Signal;
        // The pattern rejects null as well as values outside 0–255, so no needle appears for
        // either.
        if (reading is >= 0 and <= 255)
        {
            // Signal 130 gives 130/255 ≈ 0.51, landing on the tick labelled 9; a power reading
            // whose PowerWatts is 75 gives 0.5, and Clamp pins anything above 150 W to the arc's
            // end.
            var fraction = IsTransmit ? MeterCalibration.PowerWatts(reading.Value) / 150.0 : reading.Value / 255.0;
            // The needle pivots from 18% of the width, 2 above the bottom edge, to the point on
            // the active arc.
            dc.DrawLine(Needle, new Point(ActualWidth * .18, ActualHeight - 2),
                ScalePoint(Math.Clamp(fraction, 0, 1), IsTransmit ? 78 : 45));
        }
    }
}
