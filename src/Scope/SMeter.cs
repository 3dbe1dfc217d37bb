/*
 * Draws a horizontal meter gauge made of a label column, a tick scale with figures, a rounded
 * track filled cyan up to Value and red past the kind's shoulder, and a peak hairline. Setting
 * Value re-renders the control, and through OnValueChanged it can raise the held peak. A 50 ms
 * timer, running only while the control is loaded, counts down the hold and then lowers the peak
 * step by step. Kind selects the ticks, label text and shoulder through lookups that OnRender
 * reads.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace FT710Remote.Scope;

/// <summary>
/// Radio meter bar gauge. It draws the meter label on the left and a scale of ticks and figures above a rounded track.
/// The bar is filled cyan up to the reading and red beyond a per-meter shoulder. A peak hairline is held for about
/// 1.2 s and then falls back.
/// </summary>
public sealed class SMeter : FrameworkElement
{
    /// <summary>
    /// AffectsRender redraws the control on every change; OnValueChanged only updates the peak
    /// state that the render reads.
    /// </summary>
    public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
        nameof(Value), typeof(double), typeof(SMeter),
        new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender, OnValueChanged));

    public static readonly DependencyProperty KindProperty = DependencyProperty.Register(
        nameof(Kind), typeof(string), typeof(SMeter),
        new FrameworkPropertyMetadata("S", FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>Bar fill, 0‥1 of the meter's full swing.</summary>
    public double Value { get => (double)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }

    /// <summary>Which meter: S | Po | SWR | ALC | COMP — the scale glyphs and the shoulder colour.</summary>
    public string Kind { get => (string)GetValue(KindProperty); set => SetValue(KindProperty, value); }

    /// <summary>
    /// Same 0‥1 units as a clamped Value.
    /// </summary>
    private double _peak;          // held peak fill
    private int _holdTicks;        // 50-ms ticks before the peak hairline starts to fall (~1.2 s)
    private readonly DispatcherTimer _timer;

    public SMeter()
    {
        _timer = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(50) };
        // Each tick first uses up the hold; only then does the peak fall by 0.012. A peak at 1.0
        // therefore takes 1.2 s of hold plus about 84 ticks (4.2 s) to reach zero.
        _timer.Tick += (_, _) =>
        {
            if (_holdTicks > 0) _holdTicks--;
            else if (_peak > 0) { _peak = Math.Max(0, _peak - 0.012); InvalidateVisual(); }
        };
        // Ticking stops while the control is out of the visual tree.
        Loaded += (_, _) => _timer.Start();
        Unloaded += (_, _) => _timer.Stop();
    }

    private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var m = (SMeter)d;
        var v = Math.Clamp((double)e.NewValue, 0, 1);
        // A reading at or above the held peak replaces it and restarts the 24-tick hold; lower
        // readings leave the peak to the timer.
        if (v >= m._peak) { m._peak = v; m._holdTicks = 24; }
    }

    // Bar scales (glyph positions as F=0..1 across the track span).
    private readonly record struct Tick(double F, string Label, bool Major);

    /// <summary>
    /// Kinds other than S, Po and SWR get no ticks. Major ticks are drawn 1.4 px thick and minor
    /// ones 1 px.
    /// </summary>
    private static IReadOnlyList<Tick> Scale(string kind) => kind switch
    {
        // The S bar's glyphs are 1 3 5 7 9 20 40 60 — the shoulder is after S9, so the S9 pip is also the
        // segment-red boundary.
        "S"   => [new(0.056, "1", true), new(0.167, "3", true), new(0.278, "5", true), new(0.389, "7", true), new(0.500, "9", true),
                  new(0.667, "+20", false), new(0.833, "+40", false), new(1.00, "+60", false)],
        "Po"  => [new(0.00, "0", true), new(0.25, "10", true), new(0.60, "50", true), new(0.82, "100", true), new(1.00, "150", false)],
        "SWR" => [new(0.00, "1", true), new(0.20, "1.5", true), new(0.35, "2", true), new(0.55, "3", true), new(0.72, "5", true), new(1.00, "∞", true)],
        _     => [],
    };

    private static string LabelText(string kind) => kind switch
    {
        "S"   => "S",
        "Po"  => "Po",
        "SWR" => "SWR",
        "ALC"  => "ALC",
        _      => kind,
    };

    /// <summary>
    /// Fraction of the track where red begins; for S, 0.50 lands on the S9 pip.
    /// </summary>
    private static double RedFrom(string kind) => kind switch { "S" => 0.50, "SWR" => 0.55, "ALC" => 0.85, _ => 2 };
    // no shoulder: the cyan fill runs the whole scale, so no red sweep (RedFrom 2 is the unreachable default).

    protected override void OnRender(DrawingContext dc)
    {
        var w = ActualWidth;
        var h = ActualHeight;
        if (w <= 0 || h <= 0) return;
        // The device-pixel scale is passed to FormattedText so that text is measured for the
        // monitor's DPI.
        var ppd = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var kind = Kind ?? "S";

        // Label column: about 11% of the width, 30‥52 px.
        var labelW = Math.Round(w * 0.11);
        // For example, w = 300 gives 33, and w = 200 gives 22, which is raised to 30.
        labelW = Math.Clamp(labelW, 30, 52);
        var label = new FormattedText(LabelText(kind), CultureInfo.InvariantCulture, FlowDirection.LeftToRight, LabelFace, Math.Max(11, h * 0.46), LabelBrush, ppd);
        dc.DrawText(label, new Point(2, (h - label.Height) / 2));

        // innerW stays at least 1 so the scale and fill maths never uses a zero or negative width.
        var x0 = labelW + 4;
        var x1 = w - 8;
        var innerW = Math.Max(1, x1 - x0);
        // For example, h = 30 gives 7.2 px; a radius of half that height gives round ends.
        var barH = Math.Clamp(h * 0.24, 5, 9);
        var yBar = h - barH - 2;
        var r = new Rect(x0, yBar, innerW, barH);
        var radius = barH / 2;
        dc.DrawRoundedRectangle(TrackBrush, TrackPen, r, radius, radius);

        var numSize = Math.Max(8.5, h * 0.3);
        var tickTop = yBar - Math.Max(3, h * 0.14);
        foreach (var t in Scale(kind))
        {
            var tx = x0 + innerW * t.F;
            dc.DrawLine(new Pen(TickBrush, t.Major ? 1.4 : 1), new Point(tx, tickTop), new Point(tx, yBar - 1));
            var num = new FormattedText(t.Label, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, NumFace, numSize, NumberBrush, ppd);
            var nx = tx - num.Width / 2;
            // Keeps each figure between the track start and the right edge. The Math.Max stops the
            // upper bound from dropping below x0, which Math.Clamp would reject with an exception.
            nx = Math.Clamp(nx, x0, Math.Max(x0, w - num.Width - 1));
            dc.DrawText(num, new Point(nx, tickTop - num.Height - 1));
        }

        var fill = Math.Clamp(Value, 0, 1);
        if (fill > 0)
        {
            var red = RedFrom(kind);
            // The rounded clip, fill × track width wide, alone sets the visible length and the
            // rounded right end, so the rectangles below may span the whole track.
            var clip = new Rect(r.X, yBar, innerW * fill, barH);
            dc.PushClip(new RectangleGeometry(clip, radius, radius));
            if (fill <= red)
                dc.DrawRectangle(CyanFill(r), null, r);
            else
            {
                // For example, S with innerW 200 and fill 0.7 puts the shoulder 100 px in and the
                // clip at 140 px, so 100 px of cyan and 40 px of red show.
                var shoulder = x0 + innerW * red;
                dc.DrawRectangle(CyanFill(r), null, new Rect(r.X, yBar, Math.Max(0, shoulder - r.X), barH));
                dc.DrawRectangle(RedFill(r), null, new Rect(shoulder, yBar, r.Right - shoulder, barH));
            }
            // Pop the clip before drawing the peak hairline so that the hairline is not clipped to
            // the fill.
            dc.Pop();
        }

        // Hides the hairline once the decay has brought the peak almost to zero.
        if (_peak > 0.001)
        {
            var px = x0 + innerW * Math.Clamp(_peak, 0, 1);
            dc.DrawLine(PeakPen, new Point(px, yBar - 1), new Point(px, yBar + barH + 1));
        }
    }

    private static LinearGradientBrush CyanFill(Rect r)
    {
        // Gradients run top to bottom in the filled rectangle's relative units, and a new frozen
        // brush is built on each call.
        var b = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(0, 1) };
        b.GradientStops.Add(new GradientStop(Color.FromRgb(0x3D, 0xF0, 0xF0), 0));
        b.GradientStops.Add(new GradientStop(Color.FromRgb(0x14, 0xB8, 0xB8), 1));
        b.Freeze();
        return b;
    }

    private static LinearGradientBrush RedFill(Rect r)
    {
        var b = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(0, 1) };
        b.GradientStops.Add(new GradientStop(Color.FromRgb(0xFF, 0x4A, 0x4A), 0));
        b.GradientStops.Add(new GradientStop(Color.FromRgb(0xD8, 0x14, 0x14), 1));
        b.Freeze();
        return b;
    }

    /// <summary>
    /// Frozen brushes and pens can be shared as statics by every instance.
    /// </summary>
    private static Brush Frozen(Color c)
    {
        var b = new SolidColorBrush(c);
        b.Freeze();
        return b;
    }

    private static Pen FrozenPen(Color c, double th)
    {
        var p = new Pen(new SolidColorBrush(c), th);
        p.Freeze();
        return p;
    }

    private static readonly Brush LabelBrush = Frozen(Color.FromRgb(0x19, 0xD8, 0xD8));
    private static readonly Brush NumberBrush = Frozen(Color.FromRgb(0x9A, 0xA0, 0xA6));
    private static readonly Brush TickBrush = Frozen(Color.FromArgb(0x88, 0x9A, 0xA0, 0xA6));
    private static readonly Brush TrackBrush = Frozen(Color.FromRgb(0x1B, 0x1B, 0x1B));
    private static readonly Pen TrackPen = FrozenPen(Color.FromRgb(0x33, 0x33, 0x33), 1);
    private static readonly Pen PeakPen = FrozenPen(Color.FromRgb(0xFF, 0xF3, 0x9A), 1.5);
    private static readonly Typeface LabelFace = new(new FontFamily("Segoe UI"), FontStyles.Italic, FontWeights.Bold, FontStretches.Normal);
    private static readonly Typeface NumFace = new(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);
}
