/*
 * A TS-style analog meter drawn as a WPF element. Five nullable readings and IsTx are dependency
 * properties that redraw on change. While the control is loaded, Animate runs on every WPF render
 * frame and springs the needle position from Target() towards the current reading. OnRender scales
 * the fixed 784x370 face frame into the control and draws the arc, both scales and the needle. A
 * click steps MeterFaceSetting.TsTx, and a face-setting change queues a redraw.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using FT710Remote.Radio;

namespace FT710Remote.Scope;

/// <summary>
/// The TS-style analog meter: one needle over an S scale on the arc and the chosen transmit scale
/// (PO, SWR, COMP or ALC) under it, on a cream or black face (<see cref="MeterFaceSetting"/>).
/// Receiving it reads S, transmitting the transmit meter; a click steps to the next transmit
/// meter, as the radio's METER key does. Drawn in the radio's 784x370 face frame
/// (<see cref="MeterFaceLayout"/>).
/// </summary>
public sealed class TsAnalogMeterControl : FrameworkElement
{
    /// <summary>The needle's red, which the TS themes also give the receive passband.</summary>
    internal static readonly Color NeedleRed = Color.FromRgb(0xE0, 0x2A, 0x1E);

    /// <summary>
    /// Each reading defaults to null, and Target treats null as no reading, so the needle rests at
    /// the left end (0).
    /// </summary>
    public static readonly DependencyProperty SValueProperty = Reading(nameof(SValue));
    public static readonly DependencyProperty PoValueProperty = Reading(nameof(PoValue));
    public static readonly DependencyProperty SwrValueProperty = Reading(nameof(SwrValue));
    public static readonly DependencyProperty AlcValueProperty = Reading(nameof(AlcValue));
    public static readonly DependencyProperty CompValueProperty = Reading(nameof(CompValue));
    public static readonly DependencyProperty IsTxProperty = DependencyProperty.Register(
        nameof(IsTx), typeof(bool), typeof(TsAnalogMeterControl),
        new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Zip pairs fractions with labels in order and stops at the shorter list. The slice skips the
    /// input table's first entry, so label "1" pairs with its second.
    /// </summary>
    private static readonly (double Fraction, string Text)[] SignalMarks =
        Marks(MeterFaceLayout.SignalInput[1..], "1", "3", "5", "7", "9", "+20", "+40", "+60");
    private static readonly (double Fraction, string Text)[] PowerMarks =
        Marks(MeterFaceLayout.PowerInput, "0", "10", "50", "100", "150");
    private static readonly (double Fraction, string Text)[] SwrMarks =
        Marks(MeterFaceLayout.SwrInput, "1", "1.5", "2", "3", "5", "∞");
    /// <summary>
    /// Used for the ALC scale, the default branch in OnRender.
    /// </summary>
    private static readonly (double Fraction, string Text)[] PercentMarks =
        Marks([0, 0.25, 0.5, 0.75, 1], "0", "25", "50", "75", "100");
    /// <summary>
    /// COMP reads linearly, so a reading of 85 gives 85/255 = 1/3, the "10" mark.
    /// </summary>
    private static readonly (double Fraction, string Text)[] CompMarks =
        Marks([0, 1 / 3.0, 2 / 3.0, 1], "0", "10", "20", "30");

    /// <summary>
    /// Frozen once and shared by every instance.
    /// </summary>
    private static readonly Pen NeedlePen = NewPen(NeedleRed, 5);
    private double _needle;
    /// <summary>
    /// Starts at construction, so the first Animate call's dt is clamped to 0.1 s and the needle
    /// does not jump.
    /// </summary>
    private DateTime _lastFrame = DateTime.UtcNow;

    public TsAnalogMeterControl()
    {
        Focusable = false;
        Cursor = Cursors.Hand;
        MouseLeftButtonUp += (_, e) =>
        {
            // Adds one to the enum value modulo 4, so repeated clicks wrap round the four transmit
            // meters. Handled stops the click from reaching parent elements.
            MeterFaceSetting.TsTx = (TsTxMeter)(((int)MeterFaceSetting.TsTx + 1) % 4);
            e.Handled = true;
        };
        Loaded += (_, _) =>
        {
            // Hooked on Loaded and unhooked on Unloaded. The static Changed event and the
            // Rendering event then stop holding and driving a control that has left the tree.
            MeterFaceSetting.Changed += OnFaceChanged;
            CompositionTarget.Rendering += Animate;
        };
        Unloaded += (_, _) =>
        {
            MeterFaceSetting.Changed -= OnFaceChanged;
            CompositionTarget.Rendering -= Animate;
        };
    }

    public int? SValue { get => (int?)GetValue(SValueProperty); set => SetValue(SValueProperty, value); }
    public int? PoValue { get => (int?)GetValue(PoValueProperty); set => SetValue(PoValueProperty, value); }
    public int? SwrValue { get => (int?)GetValue(SwrValueProperty); set => SetValue(SwrValueProperty, value); }
    public int? AlcValue { get => (int?)GetValue(AlcValueProperty); set => SetValue(AlcValueProperty, value); }
    public int? CompValue { get => (int?)GetValue(CompValueProperty); set => SetValue(CompValueProperty, value); }
    public bool IsTx { get => (bool)GetValue(IsTxProperty); set => SetValue(IsTxProperty, value); }

    private static DependencyProperty Reading(string name) => DependencyProperty.Register(
        name, typeof(int?), typeof(TsAnalogMeterControl),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    private static (double, string)[] Marks(double[] fractions, params string[] labels) =>
        fractions.Zip(labels, (fraction, label) => (fraction, label)).ToArray();

    private static Pen NewPen(Color color, double width)
    {
        var pen = new Pen(SdrPalette.Solid(color), width) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        pen.Freeze();
        return pen;
    }

    /// <summary>
    /// Queues the redraw on the control's dispatcher rather than drawing inside the event handler.
    /// </summary>
    private void OnFaceChanged() => Dispatcher.BeginInvoke(InvalidateVisual);

    /// <summary>
    /// Where the needle points along the arc (0..1) for the reading shown: S on receive, the chosen
    /// transmit meter on transmit, each through its own scale; rest when there is no reading.
    /// </summary>
    private double Target()
    {
        // The S value is clamped to 0..255, then mapped by the S scale. For example, 255 gives
        // Position(S, 1.0).
        if (!IsTx) return SValue is { } s ? MeterFaceLayout.Position(MeterKind.S, Math.Clamp(s, 0, 255) / 255.0) : 0;
        // PO is watts as a share of 150 W, matching the top PO label. ALC goes through its
        // calibration helper. COMP maps linearly. A meter without a reading gives 0.
        return MeterFaceSetting.TsTx switch
        {
            TsTxMeter.PO when PoValue is { } po => MeterFaceLayout.Position(MeterKind.PO, MeterCalibration.PowerWatts(po) / 150),
            TsTxMeter.SWR when SwrValue is { } swr => MeterFaceLayout.Position(MeterKind.SWR, Math.Clamp(swr, 0, 255) / 255.0),
            TsTxMeter.ALC when AlcValue is { } alc => MeterCalibration.AlcDisplayFraction(alc),
            TsTxMeter.COMP when CompValue is { } comp => Math.Clamp(comp, 0, 255) / 255.0,
            _ => 0,
        };
    }

    private void Animate(object? sender, EventArgs e)
    {
        var now = DateTime.UtcNow;
        // _lastFrame advances even when the method returns early below, so dt covers one frame.
        // The 0.1 s cap stops a long gap from producing a single large step.
        double dt = Math.Clamp((now - _lastFrame).TotalSeconds, 0, 0.1);
        _lastFrame = now;
        double target = Target();
        // Once the needle is within 0.0005 of the target, or the control is hidden, no more
        // redraws are requested.
        if (!IsVisible || Math.Abs(target - _needle) < 0.0005) return;
        // On transmit the PO motion is used whichever transmit meter is chosen, and on receive the
        // S motion.
        _needle = DigitalMeterControl.AnimateReading(IsTx ? MeterKind.PO : MeterKind.S, _needle, target, dt);
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        // Below 40x20 nothing is drawn.
        if (ActualWidth < 40 || ActualHeight < 20) return;
        bool cream = MeterFaceSetting.TsDial == TsDialFace.Cream;
        var face = cream ? Color.FromRgb(0xEE, 0xE4, 0xC6) : Color.FromRgb(0x10, 0x10, 0x10);
        var ink = cream ? Color.FromRgb(0x2A, 0x22, 0x18) : Color.FromRgb(0xDD, 0xDD, 0xD6);
        var inkBrush = SdrPalette.Solid(ink);
        var inkPen = NewPen(ink, 3);
        double dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        // Everything until the Pop below is drawn in face-frame units, which this transform scales
        // and offsets into the control.
        var (scale, x, y) = MeterFaceLayout.Fit(ActualWidth, ActualHeight);
        dc.PushTransform(new MatrixTransform(scale, 0, 0, scale, x, y));
        dc.DrawRoundedRectangle(SdrPalette.Solid(face), NewPen(Color.FromRgb(0x30, 0x30, 0x30), 4),
            new Rect(2, 2, MeterFaceLayout.Width - 4, MeterFaceLayout.Height - 4), 12, 12);

        // The arc, with the S scale above it and the transmit scale below.
        var arc = new StreamGeometry();
        using (var context = arc.Open())
        {
            context.BeginFigure(MeterFaceLayout.PointAt(0), false, false);
            // The arc is 100 straight segments from arc position 0 to 1.
            for (int i = 1; i <= 100; i++) context.LineTo(MeterFaceLayout.PointAt(i / 100.0), true, false);
        }
        arc.Freeze();
        dc.DrawGeometry(null, inkPen, arc);
        foreach (var (fraction, text) in SignalMarks)
        {
            double position = MeterFaceLayout.Position(MeterKind.S, fraction);
            // S ticks run 18 units outward from the arc, and their labels sit at 40. Marks past
            // 130/255 of the input range are drawn red.
            dc.DrawLine(inkPen, MeterFaceLayout.PointAt(position), MeterFaceLayout.PointAt(position, 18));
            Label(dc, text, MeterFaceLayout.PointAt(position, 40), fraction > 130 / 255.0 ? SdrPalette.Solid(NeedleRed) : inkBrush, 30, dpi);
        }
        var tx = MeterFaceSetting.TsTx;
        // COMP uses MeterKind.ALC so its marks, like ALC's, go straight along the arc. Only PO and
        // SWR pass through Position.
        var (kind, marks) = tx switch
        {
            TsTxMeter.PO => (MeterKind.PO, PowerMarks),
            TsTxMeter.SWR => (MeterKind.SWR, SwrMarks),
            TsTxMeter.COMP => (MeterKind.ALC, CompMarks),
            _ => (MeterKind.ALC, PercentMarks),
        };
        foreach (var (fraction, text) in marks)
        {
            // ALC and COMP read straight along the arc; PO and SWR through their own scales.
            double position = kind == MeterKind.ALC ? fraction : MeterFaceLayout.Position(kind, fraction);
            // Negative offsets put the transmit ticks and labels inside the arc, under the S
            // scale.
            dc.DrawLine(inkPen, MeterFaceLayout.PointAt(position), MeterFaceLayout.PointAt(position, -14));
            Label(dc, text, MeterFaceLayout.PointAt(position, -36), inkBrush, 24, dpi);
        }
        Label(dc, "S", new Point(60, 60), inkBrush, 34, dpi);
        Label(dc, tx == TsTxMeter.COMP ? "COMP dB" : tx.ToString(), new Point(392, 205), inkBrush, 26, dpi);

        var pivot = MeterFaceLayout.Pivot;
        // The needle runs 24 units past the arc point. The pivot disc is drawn after it, so the
        // disc covers the needle's base.
        dc.DrawLine(NeedlePen, pivot, MeterFaceLayout.PointAt(_needle, 24));
        dc.DrawEllipse(inkBrush, null, pivot, MeterFaceLayout.PivotRadius, MeterFaceLayout.PivotRadius);
        // Matches the PushTransform above.
        dc.Pop();
    }

    private static void Label(DrawingContext dc, string text, Point centre, Brush brush, double size, double dpi)
    {
        var formatted = new FormattedText(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            new Typeface("Arial"), size, brush, dpi);
        // Centres the text on the given point using its measured width and height.
        dc.DrawText(formatted, new Point(centre.X - formatted.Width / 2, centre.Y - formatted.Height / 2));
    }
}
