/*
 * Draws a stack of segmented horizontal meters (signal, forward power, SWR, ALC and compression)
 * from raw 0–255 readings supplied through nullable dependency properties. While the control is
 * loaded and visible, a per-frame rendering handler reads each property into its Row, eases the
 * bar toward the target with DigitalMeterControl.AnimateReading, updates the held peak and asks
 * for a redraw. OnRender lays out only the rows chosen by Rows, then draws each row's scale,
 * track, bloom, segments and readout from the state stored in _rows. When the handler is not
 * hooked, OnRender reads the properties itself so a static frame still shows current readouts. The
 * order of _rows, RowFlags, Animate's reads and OnRender's index switch must all stay the same.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace FT710Remote.Scope;

/// <summary>Meters stacked one per row, each calibrated with its own scale.</summary>
public sealed class StackedMeterControl : FrameworkElement
{
    /// <summary>
    /// The five readings share one registration: nullable int, default null, AffectsRender. Convert
    /// treats null differently from a non-null value outside 0–255.
    /// </summary>
    public static readonly DependencyProperty SValueProperty = Reading(nameof(SValue));
    public static readonly DependencyProperty PoValueProperty = Reading(nameof(PoValue));
    public static readonly DependencyProperty SwrValueProperty = Reading(nameof(SwrValue));
    public static readonly DependencyProperty AlcValueProperty = Reading(nameof(AlcValue));
    public static readonly DependencyProperty CompValueProperty = Reading(nameof(CompValue));
    public static readonly DependencyProperty IsTxProperty = DependencyProperty.Register(
        nameof(IsTx), typeof(bool), typeof(StackedMeterControl),
        new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty PeakHoldProperty = DependencyProperty.Register(
        nameof(PeakHold), typeof(bool), typeof(StackedMeterControl),
        new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty RowsProperty = DependencyProperty.Register(
        nameof(Rows), typeof(StackedMeterRows), typeof(StackedMeterControl),
        new FrameworkPropertyMetadata(StackedMeterRows.All, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty ValueFontFamilyProperty = DependencyProperty.Register(
        nameof(ValueFontFamily), typeof(FontFamily), typeof(StackedMeterControl),
        new FrameworkPropertyMetadata(new FontFamily("Consolas"), FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// A new high restarts this hold in NextPeak; once it runs out, the peak drops straight to the
    /// current reading.
    /// </summary>
    internal static readonly TimeSpan PeakHoldTime = TimeSpan.FromMilliseconds(2500);

    public int? SValue { get => (int?)GetValue(SValueProperty); set => SetValue(SValueProperty, value); }
    public int? PoValue { get => (int?)GetValue(PoValueProperty); set => SetValue(PoValueProperty, value); }
    public int? SwrValue { get => (int?)GetValue(SwrValueProperty); set => SetValue(SwrValueProperty, value); }
    public int? AlcValue { get => (int?)GetValue(AlcValueProperty); set => SetValue(AlcValueProperty, value); }
    public int? CompValue { get => (int?)GetValue(CompValueProperty); set => SetValue(CompValueProperty, value); }
    public bool IsTx { get => (bool)GetValue(IsTxProperty); set => SetValue(IsTxProperty, value); }
    public bool PeakHold { get => (bool)GetValue(PeakHoldProperty); set => SetValue(PeakHoldProperty, value); }
    public FontFamily ValueFontFamily { get => (FontFamily)GetValue(ValueFontFamilyProperty); set => SetValue(ValueFontFamilyProperty, value); }

    /// <summary>Which rows to show.</summary>
    public StackedMeterRows Rows { get => (StackedMeterRows)GetValue(RowsProperty); set => SetValue(RowsProperty, value); }

    /// <summary>Visible row indices in display order.</summary>
    internal static int[] VisibleRows(StackedMeterRows rows)
    {
        // Maps flags to row indices in RowFlags order, so S | SWR | COMP gives [0, 2, 4], and no
        // flags gives an empty array.
        var visible = new System.Collections.Generic.List<int>(RowFlags.Length);
        for (int i = 0; i < RowFlags.Length; i++)
            if ((rows & RowFlags[i]) != 0) visible.Add(i);
        return visible.ToArray();
    }

    private static DependencyProperty Reading(string name) => DependencyProperty.Register(
        name, typeof(int?), typeof(StackedMeterControl),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Index 0 S, 1 PO, 2 SWR, 3 ALC, 4 compression (ALC kind flagged Comp). Animate, OnRender's
    /// index switch and the `_rows[2]` lookup for the SWR readout all rely on this order.
    /// </summary>
    private readonly Row[] _rows = [new(MeterKind.S), new(MeterKind.PO), new(MeterKind.SWR), new(MeterKind.ALC), new(MeterKind.ALC, true)];
    /// <summary>
    /// Time of the previous frame, used to compute dt; it is reset on hook and on every minimised
    /// frame.
    /// </summary>
    private DateTime _lastFrame = DateTime.UtcNow;
    // Brushes the ramp consumes, keyed on what they were built from.
    private readonly Dictionary<(int, double, Color, Color, Color, Color), Brush[]> _ramps = new();
    /// <summary>
    /// Used only by the one-argument PeakSegment; OnRender computes its own segment count from the
    /// pixel pitch.
    /// </summary>
    private const int Segments = 42;
    /// <summary>
    /// Width and gap are in DIPs; OnRender rounds each to whole device pixels, with at least 1.
    /// </summary>
    private const double SegmentWidth = 2;
    private const double SegmentGap = 2;
    /// <summary>
    /// Stretches the compact PO bar so that 100 W fills it: Convert gives 100 W as 100/150, and
    /// 100/150 × 1.5 = 1.
    /// </summary>
    private const double CompactPoStretch = 1.5;
    /// <summary>
    /// Mark positions are raw readings over 255, the same axis as Convert's `r / 255.0` fraction
    /// for S.
    /// </summary>
    private static readonly ScaleMark[] SignalScale =
    [
        new(12.0 / 255, "1"), new(40.0 / 255, "3"), new(65.0 / 255, "5"), new(95.0 / 255, "7"), new(130.0 / 255, "9"),
        new(172.0 / 255, "+20"), new(220.0 / 255, "+40"), new(1, "+60")
    ];
    /// <summary>
    /// Marks are watts over 150, matching Convert's `watts / 150` for PO.
    /// </summary>
    private static readonly ScaleMark[] PowerScale =
    [
        new(0, "0"), new(10.0 / 150, "10"), new(50.0 / 150, "50"), new(100.0 / 150, "100"), new(1, "150")
    ];
    private static readonly ScaleMark[] PowerScale100 =
    [
        new(0, "0"), new(0.25, "25"), new(0.5, "50"), new(0.75, "75"), new(1, "100")
    ];
    private static readonly ScaleMark[] SwrScale =
    [
        new(0, "1"), new(52.0 / 255, "1.5"), new(89.0 / 255, "2"), new(126.0 / 255, "3"), new(236.0 / 255, "5"), new(1, "∞")
    ];
    private static readonly ScaleMark[] AlcScale = [new(0, "0"), new(0.5, "50"), new(1, "100")];
    /// <summary>
    /// The compression bar turns hot at 10/30 of full scale. RowGeometry also uses CompHotStartDb
    /// as a 10-DIP offset and height cap, so changing it also changes the non-compact layout.
    /// </summary>
    internal const double CompFullScaleDb = 30;
    internal const double CompHotStartDb = 10;
    private static readonly ScaleMark[] CompScale =
    [
        new(0, "0"), new(10.0 / CompFullScaleDb, "10"), new(20.0 / CompFullScaleDb, "20"), new(1, "30 dB")
    ];

    /// <summary>
    /// Must list the flags in the same order as _rows, because VisibleRows turns positions here
    /// into _rows indices.
    /// </summary>
    private static readonly StackedMeterRows[] RowFlags =
        [StackedMeterRows.S, StackedMeterRows.PO, StackedMeterRows.SWR, StackedMeterRows.ALC, StackedMeterRows.COMP];

    public StackedMeterControl()
    {
        // The control is display-only, so it takes no hit tests and no focus.
        IsHitTestVisible = false;
        Focusable = false;
        // Hook is idempotent, so both events can call it. It decides from IsLoaded and IsVisible
        // together.
        IsVisibleChanged += (_, _) => Hook();
        Loaded += (_, _) => Hook();
        Unloaded += (_, _) => CompositionTarget.Rendering -= Animate;
    }

    /// <summary>Hook while loaded and visible, unhook when it isn't, so a hidden strip doesn't animate.</summary>
    private bool _hooked;
    /// <summary>
    /// _hooked ensures Animate is added to Rendering at most once. Resetting _lastFrame on hook
    /// keeps the hidden interval from becoming the first dt.
    /// </summary>
    private void Hook()
    {
        bool hook = IsLoaded && IsVisible;
        if (hook == _hooked) return;
        _hooked = hook;
        if (hook) { _lastFrame = DateTime.UtcNow; CompositionTarget.Rendering += Animate; }
        else CompositionTarget.Rendering -= Animate;
    }

    /// <summary>
    /// Runs once per composition frame while hooked. It reads every row, including hidden ones, so
    /// the SWR readout shown beside PO stays current.
    /// </summary>
    private void Animate(object? sender, EventArgs e)
    {
        var now = DateTime.UtcNow;
        // While the window is minimised, frames are skipped but the clock advances, so restoring
        // the window does not apply a large dt.
        if (Window.GetWindow(this) is { WindowState: WindowState.Minimized })
        {
            _lastFrame = now; // open a minimised window's strip again and the peaks hold until they drain
            return;
        }
        // Clamping keeps a stalled frame or a clock step sane: a 0.5 s gap animates as 0.1 s, and
        // a backwards step gives 0.
        double dt = Math.Clamp((now - _lastFrame).TotalSeconds, 0, 0.1);
        _lastFrame = now;
        // Reading comes before Step so each bar eases toward the values set since the last frame.
        Read(_rows[0], SValue);
        Read(_rows[1], PoValue);
        Read(_rows[2], SwrValue);
        Read(_rows[3], AlcValue);
        Read(_rows[4], CompValue);
        foreach (var row in _rows) Step(row, now, dt);
        // AffectsRender only redraws on property changes, but easing and peak decay need a redraw
        // every frame.
        InvalidateVisual();
    }

    /// <summary>One meter's frame: the bar follows DigitalMeterControl's own rise/fall, and the peak holds for
    /// 2.5 s before falling back to the reading.</summary>
    private static void Step(Row row, DateTime now, double dt)
    {
        // Inactive rows ease toward 0, although Read has already zeroed them.
        double target = row.Active ? row.Target : 0;
        row.Animated = DigitalMeterControl.AnimateReading(row.Kind, row.Animated, target, dt);
        // The peak tracks the eased bar, not the raw target, so it never runs ahead of what is
        // drawn.
        row.Held = NextPeak(row.Held, row.Animated, now, ref row.HoldUntil, dt);
    }

    /// <summary>
    /// A reading at or above the held peak becomes the new peak and restarts the hold. Otherwise
    /// the old peak stands until holdUntil and then snaps to the reading. For example, with held
    /// 0.6 and reading 0.4, the result is 0.6 inside the hold and 0.4 after it.
    /// </summary>
    internal static double NextPeak(double held, double reading, DateTime now, ref DateTime holdUntil, double dt)
    {
        if (reading >= held)
        {
            holdUntil = now + PeakHoldTime;
            return reading;
        }
        return now < holdUntil ? held : reading;
    }

    /// <summary>Reading → (bar fraction, readout), each reusing its column's own mapping from DigitalMeterControl.</summary>
    internal static (bool Active, double Fraction, string Text, string Alert) Convert(MeterKind kind, int? value)
    {
        // Only 0–255 counts as a reading. Null gives a resting readout ("0 W" for PO, "0 %" for
        // ALC, "--" otherwise), while an out-of-range value gives "--"; both are inactive.
        if (value is not (>= 0 and <= 255))
            return (false, 0, value is not null ? "--" : kind == MeterKind.PO ? "0 W" : kind == MeterKind.ALC ? "0 %" : "--", "Normal");
        int r = value.Value;
        // Raw readings over 255 give the default bar fraction, which the PO and ALC cases replace.
        double fraction = r / 255.0;
        switch (kind)
        {
            case MeterKind.S:
                // At or below 0 dB, the readout shows S-units as (db + 54) / 6, rounded and
                // clamped to 0–9. So -18 dB gives S6, 0 dB gives S9, and 12.4 dB rounds to 12 and
                // gives "S9+12".
                double db = FT710Remote.Radio.MeterCalibration.SignalDb(r);
                int whole = (int)double.Round(db, MidpointRounding.AwayFromZero);
                return (true, fraction, whole <= 0 ? "S" + Math.Clamp((int)double.Round((db + 54) / 6, MidpointRounding.AwayFromZero), 0, 9).ToString(CultureInfo.InvariantCulture)
                    : "S9+" + whole.ToString(CultureInfo.InvariantCulture), "Normal");
            case MeterKind.PO:
                // The bar is watts over 150, capped at 1, and the readout is rounded watts (47.6
                // shows "48 W"). Power never raises an alert.
                double watts = FT710Remote.Radio.MeterCalibration.PowerWatts(r);
                return (true, Math.Min(1, watts / 150), double.Round(watts).ToString(CultureInfo.InvariantCulture) + " W", "Normal");
            case MeterKind.SWR:
                // The bar stays at raw/255 so it lines up with SwrScale. A ratio of 2.0–3.0 gives
                // Warning and anything above 3 gives Critical, so "3.0:1" is still Warning.
                double ratio = FT710Remote.Radio.MeterCalibration.SwrRatio(r);
                return (true, fraction, ratio.ToString("F1", CultureInfo.InvariantCulture) + ":1",
                    ratio > 3 ? "Critical" : ratio >= 2 ? "Warning" : "Normal");
            case MeterKind.ALC:
                // The bar uses the calibrated display fraction, and the readout is that fraction
                // as a percentage. For example, 0.8 shows "80 %" with Warning, and anything above
                // 0.9 is Critical.
                fraction = FT710Remote.Radio.MeterCalibration.AlcDisplayFraction(r);
                return (true, fraction, double.Round(fraction * 100).ToString(CultureInfo.InvariantCulture) + " %",
                    fraction > 0.9 ? "Critical" : fraction >= 0.75 ? "Warning" : "Normal");
            // Other kinds show raw/255 as a percentage with the same thresholds as ALC.
            default:
                return (true, fraction, double.Round(fraction * 100).ToString(CultureInfo.InvariantCulture) + " %",
                    fraction > 0.9 ? "Critical" : fraction >= 0.75 ? "Warning" : "Normal");
        }
    }

    /// <summary>Compression reading → (bar fraction, readout in dB over a 30 dB full scale).</summary>
    internal static (bool Active, double Fraction, string Text, string Alert) ConvertComp(int? value)
    {
        // Same range check as Convert, but null rests at "0 dB".
        if (value is not (>= 0 and <= 255))
            return (false, 0, value is not null ? "--" : "0 dB", "Normal");
        double fraction = value.Value / 255.0;
        // Raw 128 gives 0.502 × 30 = 15.06, shown as "15 dB". Compression never raises an alert;
        // its hot band is colour only.
        return (true, fraction, double.Round(fraction * CompFullScaleDb).ToString(CultureInfo.InvariantCulture) + " dB", "Normal");
    }

    /// <summary>One row's frame: the bar's target fraction, the readout and its alert level. An invalid
    /// reading clears the bar and its peak at once.</summary>
    private static void Read(Row row, int? value)
    {
        // The compression row has ALC as its kind, so the Comp flag must route it here first.
        var (active, fraction, text, alert) = row.Comp ? ConvertComp(value) : Convert(row.Kind, value);
        row.Active = active;
        row.Target = fraction;
        row.Text = text;
        row.Alert = alert;
        // Every reading is at least the zeroed peak, so the next valid reading restarts the hold
        // and the stale HoldUntil has no effect.
        if (!active) row.Animated = row.Held = 0;
    }

    /// <summary>The fraction at which the hot colour begins: S9 on the signal meter, 80 W on power,
    /// 2:1 on SWR and 75 % otherwise.</summary>
    private static double HotStart(MeterKind kind) => kind switch
    {
        MeterKind.S => 130.0 / 255,   // S9
        MeterKind.PO => 80.0 / 150,   // 80 W
        MeterKind.SWR => 89.0 / 255,  // 2:1
        _ => 0.75
    };

    /// <summary>Which segment a peak fraction falls into; -1 below the first one. The half-segment offset keeps a
    /// fraction sitting exactly on a boundary from tipping the wrong way.</summary>
    internal static int PeakSegment(double fraction) => PeakSegment(fraction, Segments);

    /// <summary>The same mapping over a given segment count.</summary>
    internal static int PeakSegment(double fraction, int segments) =>
        Math.Min(segments - 1, (int)Math.Ceiling(Math.Min(1, fraction) * segments - 0.5) - 1);

    /// <summary>
    /// ALC and any other kind use AlcScale. OnRender picks CompScale and PowerScale100 itself
    /// before falling back to this.
    /// </summary>
    private static ScaleMark[] Scale(MeterKind kind) => kind switch
    {
        MeterKind.S => SignalScale,
        MeterKind.PO => PowerScale,
        MeterKind.SWR => SwrScale,
        _ => AlcScale
    };

    /// <summary>Dense layout: tighter padding, narrower readouts and one-line rows.</summary>
    public bool Compact { get => (bool)GetValue(CompactProperty); set => SetValue(CompactProperty, value); }
    /// <summary>
    /// Takes effect only when Compact is set and a PO row is visible; the SWR readout is then drawn
    /// in the upper part of the PO row.
    /// </summary>
    public bool SwrBesidePo { get => (bool)GetValue(SwrBesidePoProperty); set => SetValue(SwrBesidePoProperty, value); }

    public static readonly DependencyProperty CompactProperty = DependencyProperty.Register(
        nameof(Compact), typeof(bool), typeof(StackedMeterControl),
        new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty SwrBesidePoProperty = DependencyProperty.Register(
        nameof(SwrBesidePo), typeof(bool), typeof(StackedMeterControl),
        new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Fraction runs from 0 to 1 along the bar and sets both the tick and the centre of its label.
    /// </summary>
    private readonly record struct ScaleMark(double Fraction, string Text);

    /// <summary>One meter per row, from top to bottom: signal, forward power, SWR, ALC, then compression.</summary>
    private sealed class Row
    {
        /// <summary>
        /// Kind selects the calibration, scale and hot start; Comp overrides all three for the
        /// compression row.
        /// </summary>
        internal readonly MeterKind Kind;
        internal readonly bool Comp;
        /// <summary>
        /// The enum name (for example "SWR") or "COMP". These lengths set the title column width in
        /// OnRender.
        /// </summary>
        internal string Title => Comp ? "COMP" : Kind.ToString();
        /// <summary>
        /// All three are fractions of full scale: Target comes from Read, Animated is the eased bar
        /// and Held is the peak.
        /// </summary>
        internal double Target, Animated, Held;
        internal DateTime HoldUntil;
        internal bool Active;
        /// <summary>
        /// Shown until the first Read.
        /// </summary>
        internal string Text = "--";
        internal string Alert = "Normal";
        internal Row(MeterKind kind, bool comp = false) { Kind = kind; Comp = comp; }
    }

    /// <summary>Vertical layout within a row: the scale text size, how far the bar sits below the row top,
    /// and the bar's height.</summary>
    internal static (double TitleLift, double ReadoutDrop, double Cap) RowGeometry(double rowHeight, bool compact)
    {
        // The title size is 18% of the row, clamped to 7.5–9. Compact with rowHeight 30 gives
        // title 7.5, drop 14.5 and cap 13.5. Non-compact with rowHeight 50 gives title 9, drop 19
        // and a cap of 14.5 clamped to 10.
        double title = Math.Clamp(rowHeight * 0.18, 7.5, 9);
        if (compact)
        {
            double drop = title + 7;
            return (title, drop, Math.Clamp(rowHeight - drop - 2, 4, 14));
        }
        return (title, title + CompHotStartDb, Math.Clamp((rowHeight - title - 12) * 0.5, 4, CompHotStartDb));
    }

    protected override void OnRender(DrawingContext dc)
    {
        var p = FT710Remote.Scope.Meters.MeterPalette.For(FT710Remote.Themes.ThemeManager.Index);
        var dpi = VisualTreeHelper.GetDpi(this);
        // One device pixel in DIPs, used for the rim stroke and half-pixel offsets.
        double px = 1.0 / dpi.PixelsPerDip;
        double width = ActualWidth, height = ActualHeight;
        int[] rows = VisibleRows(Rows);
        // Nothing is drawn without rows or with too little space. The minimum height scales with
        // the share of visible rows, so 3 of 5 rows need 36 DIPs.
        if (rows.Length == 0 || width < 120 || height < 60.0 * rows.Length / _rows.Length) return;

        // Frame and well.
        var rim = new Pen(p.GlowBorder.Brush, px); rim.Freeze();
        // Insetting by half a pixel centres the one-pixel rim on a pixel row.
        dc.DrawRoundedRectangle(p.GlowBg, rim, new Rect(px / 2, px / 2, width - px, height - px), 4, 4);

        // Theme resources override the palette. Missing resources give null, and later code treats
        // null as "use the fallback".
        var titleBrush = TryFindResource("BarTitle") as Brush ?? p.GlowTitle;
        var labelBrush = TryFindResource("BarScale") as Brush ?? p.GlowLabel;
        var readoutBrush = TryFindResource("BarReadout") as Brush;
        // Only SolidColorBrush resources yield a colour; other brush types count as absent.
        var litColor = (TryFindResource("BarLit") as SolidColorBrush)?.Color;
        var hotColor = (TryFindResource("BarHot") as SolidColorBrush)?.Color;
        var litLow = (TryFindResource("BarLitLow") as SolidColorBrush)?.Color;
        var hotHigh = (TryFindResource("BarHotHigh") as SolidColorBrush)?.Color;
        var bloomColor = (TryFindResource("BarBloom") as SolidColorBrush)?.Color;
        var peakBrush = TryFindResource("BarPeak") as Brush;
        var titleFont = TryFindResource("BarTitleFont") as FontFamily;

        bool compact = Compact;
        // On the compact strip the SWR readout can sit above the PO readout instead of on a row of its own.
        bool beside = compact && SwrBesidePo && rows.Any(i => _rows[i].Kind == MeterKind.PO);
        double pad = compact ? 4 : 10;
        double readoutWidth = compact ? 36 : 58;
        // The readout's inset from the right edge.
        double readoutRightInset = compact ? 5 : 16;
        double readoutLift = compact ? 0 : 2;
        double rowHeight = (height - pad * 2) / rows.Length;
        var baseFont = System.Windows.Documents.TextElement.GetFontFamily(this);
        // A themed title font is drawn at 85% size and normal weight, and the base font is used
        // otherwise.
        double titleSize = Math.Clamp(rowHeight * 0.2, 8, 9.5) * (titleFont is null ? 1 : 0.85);
        var titleWeight = titleFont is null ? FontWeights.SemiBold : FontWeights.Normal;
        titleFont ??= baseFont;
        // Every row's bar must end at the same x, or the meters stop stacking into columns the eye can trust.
        string widest = rows.Length == _rows.Length ? "COMP" : rows.Select(i => _rows[i].Title).OrderByDescending(t => t.Length).First();
        // The title column is the larger of a floor (10 compact, 28 with all rows, 18 otherwise)
        // and the widest title plus padding; the bar starts right after it.
        double titleWidth = Math.Max(compact ? 10 : rows.Length == _rows.Length ? 28 : 18, Text(widest, titleFont, titleSize, titleWeight, p.GlowTitle, dpi.PixelsPerDip).Width + (compact ? 6 : 10));        double barLeft = pad + titleWidth;
        double barRight = width - pad - readoutWidth;
        double barWidth = barRight - barLeft;
        // If the bar is too narrow, only the frame stays drawn.
        if (barWidth < 40) return;

        // Segments of a fixed pixel pitch rather than a fixed count; the bar is trimmed to a whole number of them.
        int ticks = Math.Max(1, (int)double.Round(SegmentWidth * dpi.PixelsPerDip));
        int gap = Math.Max(1, (int)double.Round(SegmentGap * dpi.PixelsPerDip));
        int stride = ticks + gap;
        barLeft = Snap(barLeft, dpi.PixelsPerDip);
        // At scale 1.0 with a 200 DIP bar, ticks 2 and gap 2 give stride 4, so (200 + 2) / 4 = 50
        // segments and a 198 DIP bar. The minimum of 10 segments can make the bar wider than the
        // space measured.
        int segments = Math.Max(10, (int)Math.Floor((barWidth * dpi.PixelsPerDip + gap) / stride));
        barWidth = (stride * segments - gap) / dpi.PixelsPerDip;
        barRight = barLeft + barWidth;
        // Gives the unlit fallback a colour when the tick brush is not solid.
        var tickColor = (p.GlowTick.Brush as SolidColorBrush)?.Color ?? Color.FromRgb(90, 100, 110);
        // Without BarUnlit, unlit segments use the tick colour at alpha 150.
        var unlit = TryFindResource("BarUnlit") as Brush ?? SdrPalette.Solid(Color.FromArgb(150, tickColor.R, tickColor.G, tickColor.B));

        for (int slot = 0; slot < rows.Length; slot++)
        {
            int index = rows[slot];
            var row = _rows[index];
            // With no Animate running, the reading is refreshed here. Only Target, text and alert
            // change; the bar keeps its last eased value unless the reading is invalid.
            if (!_hooked) Read(row, index switch { 0 => SValue, 1 => PoValue, 2 => SwrValue, 3 => AlcValue, _ => CompValue });
            // The S-meter is live on receive, the other meters on transmit.
            bool driven = row.Kind == MeterKind.S ? !IsTx : IsTx;
            double y = pad + slot * rowHeight;
            // Paired with the Pop at the end of the loop body.
            dc.PushOpacity(driven ? 1 : p.BarInactiveOpacity);

            (double titleLift, double readoutDrop, double cap) = RowGeometry(rowHeight, compact);
            double barY0 = y + readoutDrop;
            // The compact S row has no title.
            if (!compact || row.Kind != MeterKind.S)
            {
                var titleText = Text(row.Title, titleFont, titleSize, titleWeight, titleBrush, dpi.PixelsPerDip);
                dc.DrawText(titleText, SnapPoint(pad, barY0 + (cap - titleText.Height) / 2, dpi.PixelsPerDip));
            }
            // On the compact strip PO reads on a 100 W scale, with the bar stretched to match.
            bool poCompact = compact && !row.Comp && row.Kind == MeterKind.PO;
            // Compact PO uses the 100 W marks, the compression row uses its dB marks, and every
            // other row uses its kind's scale.
            var marks = poCompact ? PowerScale100 : row.Comp ? CompScale : Scale(row.Kind);
            foreach (var mark in marks)
            {
                var text = Text(mark.Text, baseFont, titleLift, FontWeights.SemiBold, labelBrush, dpi.PixelsPerDip);
                // Labels are centred on their tick but clamped so they overhang each bar end by at
                // most 2 DIPs.
                double mx = Math.Clamp(barLeft + barWidth * mark.Fraction - text.Width / 2, barLeft - 2, barRight - text.Width + 2);
                dc.DrawText(text, SnapPoint(mx, y + 1, dpi.PixelsPerDip));
            }

            // The Matrix theme ignores alert colours.
            var alert = Themes.ThemeManager.IsMatrix ? p.NormalInk
                : row.Alert switch { "Critical" => p.RedInk, "Warning" => p.AmberInk, _ => p.NormalInk };
            // Lit colour precedence is BarLit, then SliderFill, then the alert accent. An alert or
            // the Matrix theme forces the accent.
            var lit = !Themes.ThemeManager.IsMatrix && row.Alert == "Normal"
                ? (litColor ?? (Color?)SliderColour()) ?? alert.AccentColor : alert.AccentColor;
            // Under Matrix, hot segments match lit ones; otherwise BarHot is used, falling back to
            // the passband colour.
            var hot = Themes.ThemeManager.IsMatrix ? lit : hotColor ?? ReceiveFilterDisplay.PassbandColor;
            // Compact PO turns hot at 0.8 of the stretched bar (80 W on the 100 W scale), and
            // compression at 10/30.
            double hotStart = poCompact ? 0.8 : row.Comp ? CompHotStartDb / CompFullScaleDb : HotStart(row.Kind);
            // On compact PO, 60 W (0.4) is stretched to 0.6.
            double value = row.Active ? Math.Min(1, row.Animated * (poCompact ? CompactPoStretch : 1)) : 0;
            // PeakSegment rounds to the nearest segment end, minus one. With 40 segments, held 0.5
            // gives ceil(19.5) − 1 = 19, while held 0.01 gives ceil(−0.1) − 1 = −1, so no peak
            // mark is drawn.
            int peak = PeakHold && row.Active ? PeakSegment(Math.Min(1, row.Held * (poCompact ? CompactPoStretch : 1)), segments) : -1;
            var litFill = SdrPalette.Solid(lit);
            var hotFill = SdrPalette.Solid(hot);
            // The track sits 4 DIPs above the bar, snapped with a half-pixel offset so its
            // one-pixel stroke fills a single row.
            double barY = Snap(barY0 - 4, dpi.PixelsPerDip) + 0.5 / dpi.PixelsPerDip;
            double stroke = 1.0 / dpi.PixelsPerDip;
            // Non-compact PO colours the track from 100 W (100/150), while its segments turn hot
            // at HotStart's 80 W.
            double hotFrac = poCompact ? hotStart
                : !row.Comp && row.Kind == MeterKind.PO ? 100.0 / 150 : hotStart;
            double hotX = barLeft + barWidth * hotFrac;
            var track = new Pen(p.GlowTick.Brush, stroke); track.Freeze();
            var hotTrack = new Pen(hotFill, stroke); hotTrack.Freeze();
            dc.DrawLine(track, new Point(barLeft, barY), new Point(hotX, barY));
            dc.DrawLine(hotTrack, new Point(hotX, barY), new Point(barRight, barY));
            foreach (var mark in marks)
            {
                double x = Snap(barLeft + barWidth * mark.Fraction, dpi.PixelsPerDip) + 0.5 / dpi.PixelsPerDip;
                // Only marks strictly past hotFrac are drawn hot, so a mark exactly at the
                // boundary stays in the track colour.
                bool hotMark = mark.Fraction > hotFrac;
                dc.DrawLine(hotMark ? hotTrack : track, new Point(x, barY - 3), new Point(x, barY));
            }
            // Bloom behind the lit part of the bar.
            double y0 = Snap(barY0, dpi.PixelsPerDip);
            // Keeps segments at least one device pixel tall.
            double y1 = Math.Max(y0 + 1 / dpi.PixelsPerDip, Snap(barY0 + cap, dpi.PixelsPerDip));
            // With value 0.5 and 50 segments, floor(25.5) gives 25, matching the segment loop
            // below.
            int litSegments = (int)Math.Clamp(Math.Floor(value * segments + 0.5), 0, segments);
            if (bloomColor is { } bloom && litSegments > 0)
            {
                var bloomStroke = row.Alert == "Normal" ? bloom : alert.AccentColor;
                // The glow covers the lit segments, minus the trailing gap after the last one.
                var lead = new Rect(barLeft, y0, litSegments * stride / dpi.PixelsPerDip - gap / dpi.PixelsPerDip, y1 - y0);
                // Each layer takes BarBloom's alpha scaled by its opacity and the bloom colour's
                // RGB, or the alert accent's RGB during an alert.
                foreach ((double size, double opacity) in BloomLayers)
                {
                    var glow = lead; glow.Inflate(size, size);
                    dc.DrawRoundedRectangle(
                        SdrPalette.Solid(Color.FromArgb((byte)(bloom.A * opacity), bloomStroke.R, bloomStroke.G, bloomStroke.B)),
                        null, glow, size, size);
                }
            }
            // One pass, colour banded by the meter's own scale: low to lit below `hotStart`, hot to high above it.
            // Without the ramp colours, or on an alert, the bar stays in its flat lit and hot shades.
            Brush[]? band = row.Alert == "Normal" && litLow is { } lo && hotHigh is { } hi ? Ramp(segments, hotStart, lo, lit, hot, hi) : null;
            // Segments are placed on the device-pixel stride computed above, with each segment
            // ticks wide.
            for (int s = 0; s < segments; s++)
            {
                double fraction = (double)s / segments;
                // A segment lights when the value passes its midpoint. With value 0.5 and 50
                // segments, s = 0 to 24 light, which is 25 segments.
                bool on = value > fraction + 0.5 / segments || s == peak;
                var fill = (on, band) switch
                {
                    (true, _) when s == peak && peakBrush is not null
                        && value <= fraction + 0.5 / segments => peakBrush,  // held value above the reading
                    (true, { } b) => b[s],
                    (true, _) when fraction >= hotStart && row.Alert == "Normal" => hotFill,
                    (true, _) => litFill,
                    _ => unlit,
                };
                double x = barLeft + s * stride / dpi.PixelsPerDip;
                dc.DrawRectangle(fill, null, new Rect(x, y0, ticks / dpi.PixelsPerDip, y1 - y0));
            }
            // Compact readouts scale with the bar height (9–12); otherwise they are 30% of the
            // row, at most 12.
            var value2 = Text(row.Text, ValueFontFamily, compact ? Math.Clamp(cap + 1, 9, 12) : Math.Min(12, rowHeight * 0.3), FontWeights.Normal,
                row.Active ? (row.Alert == "Normal" && readoutBrush is not null ? readoutBrush : alert.Text) : p.InactiveReadout, dpi.PixelsPerDip);
            dc.DrawText(value2, SnapPoint(Right(value2.Width), barY0 + (cap - value2.Height) / 2 - readoutLift, dpi.PixelsPerDip));
            // The SWR readout is drawn above the PO readout at size 9, never higher than the row
            // top.
            if (beside && row.Kind == MeterKind.PO)
            {
                var swr = _rows[2];
                // Needed when unhooked because the SWR row may be hidden and so skipped by the
                // loop.
                if (!_hooked) Read(swr, SwrValue);
                var alert2 = swr.Alert switch { "Critical" => p.RedInk, "Warning" => p.AmberInk, _ => p.NormalInk };
                var text = Text(swr.Text, ValueFontFamily, 9, FontWeights.Normal,
                    swr.Active ? alert2.Text : p.InactiveReadout, dpi.PixelsPerDip);
                dc.DrawText(text, SnapPoint(Right(text.Width), Math.Max(y, barY0 - text.Height - 1), dpi.PixelsPerDip));
            }
            // Matches the PushOpacity above.
            dc.Pop();
        }

        // x for a readout `textWidth` wide: centred in the space right of the bar when compact,
        // right-aligned against the inset otherwise.
        double Right(double textWidth) =>
            compact ? barRight + Math.Max(0, (width - pad - barRight - textWidth) / 2) : width - readoutRightInset - textWidth;
    }

    /// <summary>
    /// Null when SliderFill is missing or not a SolidColorBrush.
    /// </summary>
    private Color? SliderColour() => TryFindResource("SliderFill") is SolidColorBrush s ? s.Color : null;

    /// <summary>Low→lit→hot→high across one bar, cut at `hotStart`. Cached on its inputs; the table is
    /// cleared once it grows past 24 entries.</summary>
    private Brush[] Ramp(int segments, double hotStart, Color low, Color lit, Color hot, Color high)
    {
        // The key also holds segments and hotStart, because both change which colour each index
        // gets.
        var key = (segments, hotStart, low, lit, hot, high);
        if (_ramps.TryGetValue(key, out var ramp)) return ramp;
        // Clearing at more than 24 entries limits the table to 25.
        if (_ramps.Count > 24) _ramps.Clear();
        ramp = new Brush[segments];
        for (int s = 0; s < segments; s++)
        {
            double fraction = (double)s / segments;
            // With hotStart 0.75 and 40 segments, s = 15 blends low and lit halfway, s = 30 is
            // pure hot, and s = 39 is 90% of the way to high. The guards avoid dividing by zero
            // when hotStart is 0 or 1.
            ramp[s] = fraction >= hotStart
                ? SdrPalette.Solid(Mix(hot, high, hotStart >= 1 ? 0 : (fraction - hotStart) / (1 - hotStart)))
                : SdrPalette.Solid(Mix(low, lit, hotStart <= 0 ? 1 : fraction / hotStart));
        }
        return _ramps[key] = ramp;
    }

    /// <summary>
    /// Linear blend per channel, truncated to a byte; t is expected to be between 0 and 1.
    /// </summary>
    private static Color Mix(Color a, Color b, double t) => Color.FromArgb(
        (byte)(a.A + (b.A - a.A) * t), (byte)(a.R + (b.R - a.R) * t), (byte)(a.G + (b.G - a.G) * t), (byte)(a.B + (b.B - a.B) * t));

    /// <summary>Outer halo first, so the brighter inner one sits on top.</summary>
    private static readonly (double Size, double Opacity)[] BloomLayers = [(4.5, 0.16), (2.2, 0.3)];

    // Whole-pixel origins at the control's DPI.
    private static double Snap(double value, double dpi) => Math.Round(value * dpi) / dpi;
    /// <summary>
    /// Snap rounds in device pixels, so at scale 1.25, 10.3 DIPs becomes round(12.875) / 1.25 =
    /// 10.4.
    /// </summary>
    private static Point SnapPoint(double x, double y, double dpi) => new(Snap(x, dpi), Snap(y, dpi));

    /// <summary>
    /// Uses invariant culture, left-to-right flow and Display formatting, measured at the control's
    /// pixels per DIP.
    /// </summary>
    private FormattedText Text(string text, FontFamily font, double size, FontWeight weight, Brush brush, double dpi) => new(
        text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, new Typeface(font, FontStyles.Normal, weight, FontStretches.Normal),
        size, brush, null, TextFormattingMode.Display, dpi);
}
