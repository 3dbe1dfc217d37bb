using System.Windows;
using System.Windows.Media;

namespace FT710Remote.Scope;

/// <summary>
/// The FT-710's own meter style: a horizontal bar of 34 small segments, the
/// lit run growing left to right, blue until it crosses to red — with the
/// units' tick labels along its bottom.
/// </summary>
public sealed class MeterBar : FrameworkElement
{
    /// <summary>
    /// Every segment covers 1/34 of the width, so each lit step is about 2.9% of full scale.
    /// </summary>
    const int Segments = 34;
    public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
        nameof(Value), typeof(double), typeof(MeterBar),
        new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty KindProperty = DependencyProperty.Register(
        nameof(Kind), typeof(MeterKind), typeof(MeterBar),
        new FrameworkPropertyMetadata(MeterKind.S,
                                      FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Brushes are frozen once and shared by every instance, which also lets them be used off the
    /// thread that built them.
    /// </summary>
    static readonly Brush Bg = Frozen(Color.FromRgb(40, 40, 40));
    static readonly Brush Blue = Frozen(Color.FromRgb(22, 198, 238));
    static readonly Brush Red = Frozen(Color.FromRgb(255, 32, 32));
    static readonly Brush Off = Frozen(Color.FromRgb(26, 26, 26));
    static readonly Brush Label = Frozen(Color.FromRgb(154, 154, 154));
    static readonly Brush LabelR = Frozen(Color.FromRgb(216, 80, 74));

    static readonly Typeface Face = new(
        new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);

    /// <summary>0..1 — the bar fills proportionally, exactly as the radio's does.</summary>
    public double Value
    {
        get => (double)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public MeterKind Kind
    {
        get => (MeterKind)GetValue(KindProperty);
        set => SetValue(KindProperty, value);
    }

    /// <summary>The unit's ticks as positions along the bar and their labels.</summary>
    (double Position, string Text, bool Red)[] Ticks() => Kind switch
    {
        MeterKind.S => new[]
        {
            (0.03, "1", false), (0.15, "3", false), (0.27, "5", false),
            (0.39, "7", false), (0.50, "9", false), (0.67, "+20", true),
            (0.83, "+40", true), (0.99, "+60", true),
        },
        MeterKind.PO => new[]
        {
            (0.000, "0", false), (0.20, "10", false), (0.40, "25", false),
            (0.60, "50", false), (0.82, "100", false), (0.99, "150", true),
        },
        MeterKind.SWR => new[]
        {
            (0.00, "1", false), (0.25, "1.5", false), (0.45, "2", false),
            (0.70, "3", true), (0.99, "∞", true),
        },
        _ => System.Array.Empty<(double, string, bool)>(),
    };

    /// <summary>The fraction where the bar turns red.</summary>
    double RedStart => Kind switch
    {
        MeterKind.S => 0.50,
        MeterKind.PO => 0.82,
        MeterKind.SWR => 0.50,
        _ => 0.65,
    };

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth;
        _ = ActualHeight;
        // Fixed at 7 dip no matter how tall the element is laid out; labels start 1 dip below
        // this.
        double barDip = 7;          // the bar's height; the tick labels sit below it
        // Passing PixelsPerDip keeps the label text crisp on high-DPI displays.
        double dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;

        dc.DrawRoundedRectangle(Bg, null, new Rect(0, 0, w, barDip), 1.5, 1.5);

        // All cells the same size, lit up to the value, red past RedStart.
        double cell = w / Segments;
        // Values outside 0..1 are clamped, so a negative reading shows an empty bar and anything
        // over 1 a full one.
        double filled01 = Math.Clamp(Value, 0, 1);
        for (int i = 0; i < Segments; i++)
        {
            // A segment is tested at its center, so segment 0 lights once the value reaches 0.5/34
            // ≈ 0.015.
            double x = (i + 0.5) / Segments;
            // On the S kind, segment 17 has center 17.5/34 ≈ 0.515, past 0.50, so segments 17 and
            // up light red.
            Brush brush = x <= filled01 ? (x >= RedStart ? Red : Blue) : Off;
            // The half-dip inset on each side leaves a 1-dip dark gap between neighbouring
            // segments.
            dc.DrawRectangle(brush, null, new Rect(i * cell + 0.5, 0.5, Math.Max(0, cell - 1), barDip - 1));
        }

        // Tick labels along the bar's bottom, nudged to keep inside it.
        foreach (var (position, text, red) in Ticks())
        {
            if (text.Length == 0) continue;
            var ft = new FormattedText(text, System.Globalization.CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight, Face, 8, red ? LabelR : Label, dpi);
            // The label is centered on its tick, then pushed right to stay at x ≥ 0 and left to
            // end at the bar's right edge; the right bound wins when the bar is narrower than the
            // text.
            double x = Math.Min(w - ft.Width, Math.Max(0, position * w - ft.Width / 2));
            dc.DrawText(ft, new Point(x, barDip + 1));
        }
    }

    static Brush Frozen(Color c)
    {
        var brush = new SolidColorBrush(c);
        brush.Freeze();
        return brush;
    }
}
