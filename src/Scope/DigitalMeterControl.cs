/*
 * Turns a raw 0–255 meter reading into a readout string, a fill fraction and an alert level, then
 * paints them as a horizontal bar or as an arc dial. Setting Value or Kind runs UpdateReading,
 * which sets DisplayValue, FillFraction, Alert and the ink colours that OnRender and the face
 * painters read. In bar mode OnRender draws directly, over cached static layers. In arc mode it
 * hands the face to a resolved skin, and RenderNeedleFace and RenderGlowFace are the internal
 * painters for dial faces. A per-frame Rendering handler eases the needle toward the fill, keeps a
 * decaying peak hold, and either pushes frames to a Direct2D host child or invalidates the visual.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Windows;
using System.Windows.Media;
using FT710Remote.Radio;
using FT710Remote.Scope.Direct3D;
using FT710Remote.Scope.Meters;
using FT710Remote.Themes;

namespace FT710Remote.Scope;

/// <summary>
/// Arc and PreferGpu are plain properties, so changing them does not trigger a repaint. Arc is read
/// in the Loaded handler to decide whether to hook the animation tick, so it has to be set before
/// the control loads.
/// </summary>
public sealed class DigitalMeterControl : System.Windows.Controls.Control
{
    // ---- Dependency properties ----

    public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
        nameof(Value), typeof(int?), typeof(DigitalMeterControl),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender, ReadingChanged));

    /// <summary>
    /// Like Value, Kind reruns UpdateReading on change, because the calibration, the scale and the
    /// display text all depend on it.
    /// </summary>
    public static readonly DependencyProperty KindProperty = DependencyProperty.Register(
        nameof(Kind), typeof(MeterKind), typeof(DigitalMeterControl),
        new FrameworkPropertyMetadata(MeterKind.S, FrameworkPropertyMetadataOptions.AffectsRender, ReadingChanged));

    /// <summary>
    /// The font and scale-visibility properties only affect rendering; they do not change the
    /// computed reading.
    /// </summary>
    public static readonly DependencyProperty ValueFontFamilyProperty = DependencyProperty.Register(
        nameof(ValueFontFamily), typeof(FontFamily), typeof(DigitalMeterControl),
        new FrameworkPropertyMetadata(new FontFamily("Consolas"), FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty ShowScaleLabelsProperty = DependencyProperty.Register(
        nameof(ShowScaleLabels), typeof(bool), typeof(DigitalMeterControl),
        new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty ShowTicksProperty = DependencyProperty.Register(
        nameof(ShowTicks), typeof(bool), typeof(DigitalMeterControl),
        new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.AffectsRender));

    // ---- Public API ----

    private MeterD2DHost? _gpu;
    /// <summary>
    /// Checked both on Loaded and in OnRender before a GPU host is created.
    /// </summary>
    public bool PreferGpu { get; set; } = true;
    /// <summary>
    /// True only while a host exists and reports Ready; otherwise the WPF drawing path paints the
    /// face.
    /// </summary>
    public bool IsGpuActive => _gpu?.Ready == true;
    /// <summary>
    /// Set only by MeterGpuFailed. Once it is non-null, neither Loaded nor OnRender creates another
    /// host for this instance.
    /// </summary>
    public string? GpuError { get; private set; }
    /// <summary>
    /// Reads 0 whenever no GPU host exists.
    /// </summary>
    public long GpuFrames => _gpu?.Frames ?? 0;

    public int? Value { get => (int?)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }
    public MeterKind Kind { get => (MeterKind)GetValue(KindProperty); set => SetValue(KindProperty, value); }
    public FontFamily ValueFontFamily { get => (FontFamily)GetValue(ValueFontFamilyProperty); set => SetValue(ValueFontFamilyProperty, value); }
    public bool ShowScaleLabels { get => (bool)GetValue(ShowScaleLabelsProperty); set => SetValue(ShowScaleLabelsProperty, value); }
    public bool ShowTicks { get => (bool)GetValue(ShowTicksProperty); set => SetValue(ShowTicksProperty, value); }
    /// <summary>
    /// Selects the dial (true) or the horizontal bar (false).
    /// </summary>
    public bool Arc { get; set; }

    /// <summary>
    /// These three are outputs of UpdateReading; "--" and 0 are what shows before any reading
    /// arrives.
    /// </summary>
    public string DisplayValue { get; private set; } = "--";
    public string Alert { get; private set; } = "Normal";
    public double FillFraction { get; private set; } = 0;

    /// <summary>
    /// Exposes the current theme palette to skin renderers, which work outside this class.
    /// </summary>
    internal MeterPalette Palette => _palette;

    // ---- Private state ----

    private double _animated;
    /// <summary>
    /// Peak-hold needle position, in the same 0..1 units as _animated.
    /// </summary>
    private double _held;
    /// <summary>
    /// Until this moment the peak hold stays put; after it, the hold decays.
    /// </summary>
    private DateTime _holdUntil;
    /// <summary>
    /// The _arc* fields are the keys the cached needle face was built with; any mismatch rebuilds
    /// it.
    /// </summary>
    private DrawingGroup? _arcBackground;
    private Size _arcSize;
    private MeterKind _arcKind;
    /// <summary>
    /// Starts at -1 so the first needle paint always builds the face.
    /// </summary>
    private int _arcTheme = -1;
    private bool _arcLabels;
    private bool _arcTicks;
    private bool _arcGlow;
    /// <summary>
    /// The bar layout cache and the keys it was built with; CacheLayout refills all of them
    /// together.
    /// </summary>
    private DrawingGroup? _staticDrawing;
    private DrawingGroup? _ticks;
    private Size _cachedSize;
    private MeterKind _cachedKind;
    private FontFamily? _cachedFont;
    private double _cachedFontSize;
    private double _cachedDpi;
    /// <summary>
    /// Bar track rectangle, shared by the static layer, the value bar and the readout placement.
    /// </summary>
    private Rect _track;
    /// <summary>
    /// The readout text is shared by the bar and needle paths; rebuilding either layout clears it
    /// so its size is recomputed.
    /// </summary>
    private FormattedText? _readout;
    private string? _cachedReading;
    private Brush? _cachedReadingBrush;
    private FontFamily? _cachedValueFont;
    /// <summary>
    /// True only when Value is in 0..255; inactive meters draw no bar and pull the needle to zero.
    /// </summary>
    private bool _active;

    /// <summary>
    /// Colour set for the current alert level: normal, amber or red.
    /// </summary>
    private MeterInk _ink;
    /// <summary>
    /// Taken from the current theme index here and refreshed at the start of every OnRender.
    /// </summary>
    private MeterPalette _palette = MeterPalette.For(ThemeManager.Index);

    public DigitalMeterControl()
    {
        _ink = _palette.NormalInk;
        // The meter is display-only, so it takes no mouse input or focus.
        IsHitTestVisible = false;
        Focusable = false;
        Loaded += (_, _) =>
        {
            // Subscribed on every load and removed on unload, so the handler pairs up across
            // repeated load/unload cycles.
            MeterFaceSetting.Changed += OnMeterFaceChanged;
            // Bar meters need no animation tick and no GPU host.
            if (!Arc) return;
            // The GPU host is only tried for the default face style and only if it has not failed
            // before.
            if (PreferGpu && GpuError is null && MeterFaceSetting.Style == default)
            {
                _gpu = new MeterD2DHost(this);
                // Registering it as a visual child makes it this control's single child, and
                // InvalidateMeasure re-lays it out.
                AddVisualChild(_gpu);
                InvalidateMeasure();
            }
            // Rendering fires once per composed frame, which drives the easing and peak-hold
            // timers.
            CompositionTarget.Rendering += Animate;
        };
        Unloaded += (_, _) =>
        {
            MeterFaceSetting.Changed -= OnMeterFaceChanged;
            CompositionTarget.Rendering -= Animate;
            // The host is removed from the visual tree and disposed so an unloaded meter holds no
            // GPU resources.
            if (_gpu is not null) { RemoveVisualChild(_gpu); _gpu.Dispose(); _gpu = null; }
        };
    }

    private void OnMeterFaceChanged()
    {
        _arcBackground = null; // the cached needle face is theme-tinted; rebuild on next paint
        InvalidateVisual();
    }

    // The GPU host, when present, is the control's only visual child.
    protected override int VisualChildrenCount => _gpu is null ? 0 : 1;
    protected override System.Windows.Media.Visual GetVisualChild(int index)
    {
        // Index 0 is the only valid slot, and only while the host exists.
        if (index != 0 || _gpu is null) throw new ArgumentOutOfRangeException(nameof(index));
        return _gpu;
    }

    protected override Size ArrangeOverride(Size bounds)
    {
        // The GPU host always fills the control's full arranged bounds.
        _gpu?.Arrange(new Rect(bounds));
        return base.ArrangeOverride(bounds);
    }

    // Called from the D2D host's render callback (message pump) when the GPU path
    // fails at runtime: retire the host and fall back to the WPF drawing path.
    internal void MeterGpuFailed(Exception error)
    {
        // The message is kept for diagnostics; being non-null also stops the host from being
        // rebuilt.
        GpuError = error.Message;
        if (_gpu is not null) { RemoveVisualChild(_gpu); _gpu.Dispose(); _gpu = null; }
        InvalidateMeasure();   // the face no longer reserves the labelled margin
        InvalidateVisual();
    }

    // Scale marks as arc position/text pairs, resolved at render time.
    internal (double Fraction, string Text)[] ArcScale => (Kind switch
    {
        MeterKind.S => SignalScale,
        MeterKind.PO => PowerScale,
        MeterKind.SWR => SwrScale,
        _ => new ScaleMark[] { new(0d, "0"), new(.25, "25"), new(.5, "50"), new(.75, "75"), new(1.0, "100") },
    }).Select(mark => (mark.Fraction, mark.Text.Replace("S", ""))).ToArray();

    // Where a meter's "hot" zone begins — by analogy with the classic analog faces.
    internal double HotRangeStart => Kind switch
    {
        MeterKind.S => 0.5098039215686274,
        MeterKind.PO => 0.5333333333333333,
        _ => double.NaN,
    };

    // Where a meter's near-peak "blue" zone begins.
    internal double BlueRangeStart => Kind switch
    {
        MeterKind.S => 0.5098039215686274,
        MeterKind.PO => 0.5466666666666666,
        MeterKind.SWR => 0.5882352941176471,
        MeterKind.ALC => 0.75,
        _ => 0.62,
    };

    /// <summary>
    /// Minor tick counts per kind: 14 for S, 8 for PO and SWR, and none for the others.
    /// </summary>
    internal int MinorTickCount => Kind switch
    {
        MeterKind.S => 14,
        MeterKind.PO or MeterKind.SWR => 8,
        _ => 0,
    };

    // Compositor-clock animation tick for the arc faces.
    private DateTime _lastAnimation = DateTime.UtcNow;
    /// <summary>
    /// The per-frame tick: advances the eased needle and the peak hold, then repaints through the
    /// GPU host or WPF.
    /// </summary>
    private void Animate(object? sender, EventArgs args)
    {
        // Freeze when not being seen (destructive-raise pause, minimized UI).
        var now = DateTime.UtcNow;
        // While hidden or minimized, the clock is advanced without animating, so the first visible
        // frame does not see a huge time step.
        if (!IsVisible || System.Windows.Window.GetWindow(this)?.WindowState == WindowState.Minimized)
        {
            _lastAnimation = now;
            return;
        }
        // Clamping to 0..0.1 s bounds each step. After a 2-second stall the needle moves as if 100
        // ms had passed, and a backward clock step gives zero.
        var dt = Math.Clamp((now - _lastAnimation).TotalSeconds, 0, 0.1);
        _lastAnimation = now;

        // An inactive meter eases back toward zero instead of snapping.
        var target = _active ? FillFraction : 0;
        _animated = AnimateReading(Kind, _animated, target, dt);
        // A rising needle pushes the hold up and restarts a 650 ms hold. After that, the hold
        // falls by 0.18 per second but not below the live needle; for example, 0.8 with dt 0.016
        // becomes about 0.797.
        if (_animated > _held) { _held = _animated; _holdUntil = now.AddMilliseconds(650); }
        else if (now > _holdUntil) _held = Math.Max(_animated, _held - dt * 0.18);

        // GPU when prepared; the Invalidate keeps us alive so the critical
        // pulse and peak hold stays live without an external data heartbeat.
        if (_gpu?.Ready == true)
        {
            // A GPU failure retires the host inside MeterGpuFailed; from the next tick, painting
            // goes through InvalidateVisual.
            try { _gpu.Render(_animated, _held, _active, DisplayValue, Alert); }
            catch (Exception error) { MeterGpuFailed(error); }
        }
        else InvalidateVisual();
    }

    // Time-based exponential easing, analog-classic rates: signal meters
    // snap up / ease down; the numeric meters 5x slower to settle.
    internal static double AnimateReading(MeterKind kind, double current, double target, double dt)
    {
        // PO, SWR and ALC use the shorter time constants; S and any other kind use the longer
        // ones.
        bool snappy = kind is MeterKind.PO or MeterKind.SWR or MeterKind.ALC;
        // Rising is always faster than falling: 20 ms against 200 ms for the snappy kinds, 40 ms
        // against 320 ms otherwise.
        var tau = target > current ? (snappy ? 0.020 : 0.040) : (snappy ? 0.20 : 0.32);
        // Exponential easing independent of frame rate: from 0 toward 1 with dt 0.016 and tau
        // 0.02, the step covers 1 − e^−0.8 ≈ 0.551 of the gap.
        return current + (target - current) * (1 - Math.Exp(-dt / tau));
    }

    // ---- Arc dial ----

    // Dial face aperture frame — every coordinate below lives in this frame.
    private Point ArcPoint(double fraction, double offset = 0) =>
        MeterFaceLayout.PointAt(MeterFaceLayout.Position(Kind, fraction), offset);

    /// <summary>
    /// Strokes the dial arc between two fill fractions. It converts them to layout positions and
    /// interpolates linearly between those positions in 100 segments, as an open, unfilled figure.
    /// </summary>
    private void ArcTrack(DrawingContext dc, double from, double to, Pen pen)
    {
        var start = MeterFaceLayout.Position(Kind, from);
        var end = MeterFaceLayout.Position(Kind, to);
        const int segments = 100;
        var geometry = new StreamGeometry();
        using (var ctx = geometry.Open())
        {
            ctx.BeginFigure(MeterFaceLayout.PointAt(start, 0), false, false);
            for (var i = 1; i <= segments; i++)
                ctx.LineTo(MeterFaceLayout.PointAt(start + (end - start) * i / segments, 0), true, false);
        }
        // Freezing lets the geometry be embedded in the cached face drawing.
        geometry.Freeze();
        dc.DrawGeometry(null, pen, geometry);
    }

    internal void RenderNeedleFace(DrawingContext dc)
    {
        var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        // Fit maps the fixed face frame (a 784 by 370 panel, judging by the rectangle and the
        // readout centring below) onto the control's actual size.
        var (scale, originX, originY) = MeterFaceLayout.Fit(ActualWidth, ActualHeight);
        dc.PushTransform(new MatrixTransform(scale, 0, 0, scale, originX, originY));
        // The face is rebuilt when size, kind, theme, label or tick visibility changes, or when
        // the face setting event cleared it.
        if (_arcBackground is null || _arcSize != RenderSize || _arcKind != Kind || _arcGlow ||
            _arcTheme != ThemeManager.Index || _arcLabels != ShowScaleLabels || _arcTicks != ShowTicks)
        {
            // The face (panel, track, scale, title) is composited once and cached;
            // per frame only the needle and the mechanical settling animation run.
            _arcTheme = ThemeManager.Index;
            _arcGlow = false;
            _arcLabels = ShowScaleLabels;
            _arcTicks = ShowTicks;
            _arcSize = RenderSize;
            _arcKind = Kind;
            _arcBackground = new DrawingGroup();
            // Cleared so the readout is re-measured inside the new face.
            _readout = null;
            using (var q = _arcBackground.Open())
            {
                q.DrawRoundedRectangle(_palette.NeedleFaceFill, _palette.NeedleFaceRim,
                    new Rect(2, 2, 780, 366), 12, 12);

                var white = _palette.NeedleArcWhite;
                var blue = _palette.NeedleArcBlue;
                // The white track spans the whole arc; the blue segment from BlueRangeStart is
                // painted over it.
                ArcTrack(q, 0, 1, white);
                ArcTrack(q, BlueRangeStart, 1, blue);

                // ArcScale strips the "S" prefix, and for ALC it uses its own 0–100 list rather
                // than AlcScale.
                var marks = ArcScale;
                if (ShowTicks)
                {
                    // One minor tick sits midway, in layout position, between each pair of
                    // adjacent marks, so n marks give n − 1 minor ticks, 12 units long against 20
                    // for major ticks.
                    for (var i = 1; i < marks.Length; i++)
                    {
                        var minor = (MeterFaceLayout.Position(Kind, marks[i - 1].Fraction) +
                            MeterFaceLayout.Position(Kind, marks[i].Fraction)) / 2;
                        q.DrawLine(minor > MeterFaceLayout.Position(Kind, BlueRangeStart) ? _palette.NeedleMinorTickBlue : _palette.NeedleMinorTickWhite,
                            MeterFaceLayout.PointAt(minor, 0), MeterFaceLayout.PointAt(minor, 12));
                    }
                    // The comparison is strict, so a mark exactly at BlueRangeStart stays white;
                    // on the S face, that is the "9" mark.
                    foreach (var mark in marks)
                        q.DrawLine(mark.Fraction > BlueRangeStart ? blue : white,
                            ArcPoint(mark.Fraction), ArcPoint(mark.Fraction, 20));
                }
                if (ShowScaleLabels)
                {
                    foreach (var mark in marks)
                    {
                        // Labels sit 42 units off the arc and are centred on that point.
                        var p = ArcPoint(mark.Fraction, 42);
                        // Blue label text is used only on the S meter.
                        var label = Text(mark.Text, new FontFamily("Segoe UI"), 30,
                            FontWeights.SemiBold, Kind == MeterKind.S && mark.Fraction > BlueRangeStart ? _palette.NeedleScaleTextBlue : _palette.NeedleScaleText, dpi);
                        q.DrawText(label, new Point(p.X - label.Width / 2, p.Y - label.Height / 2));
                    }
                }
                var title = Text(Kind.ToString(), new FontFamily("Segoe UI"), 46, FontWeights.Bold, _palette.NeedleTitle, dpi);
                q.DrawText(title, new Point(24, 14));
            }
            _arcBackground.Freeze();
        }
        dc.DrawDrawing(_arcBackground);

        var pivot = MeterFaceLayout.Pivot;
        // The needle runs from the pivot to a point 10 units off the arc; an inactive meter parks
        // it at 0.
        dc.DrawLine(Kind == MeterKind.S ? _palette.SignalNeedlePen : _palette.NeedlePen, pivot, ArcPoint(_active ? _animated : 0, 10));
        dc.DrawEllipse(_palette.NeedlePivotFill, _palette.NeedlePivotRim, pivot, 11, 11);

        // The readout is the only text that changes per frame.
        var brush = _active ? _ink.Text : _palette.InactiveReadout;
        // The readout is re-created only when its text, brush or font changes; the brush is
        // compared by reference.
        if (_readout is null || _cachedReading != DisplayValue
            || _cachedReadingBrush != brush || !Equals(_cachedValueFont, ValueFontFamily))
        {
            _readout = Text(DisplayValue, ValueFontFamily, 58, FontWeights.Normal, brush, dpi);
            _cachedReading = DisplayValue;
            _cachedReadingBrush = brush;
            _cachedValueFont = ValueFontFamily;
        }
        // Centred horizontally in the 784-wide frame, with its vertical centre at 324.
        dc.DrawText(_readout, new Point((784 - _readout.Width) / 2, 324 - _readout.Height / 2));
        // Undoes the fit transform pushed at the start.
        dc.Pop();
    }

    /// <summary>
    /// Builds a fresh frozen pen with round caps and joins in the given colour at the given alpha
    /// on every call.
    /// </summary>
    private static Pen GlowPen(Color color, byte alpha, double width)
    {
        var pen = new Pen(SdrPalette.Solid(Color.FromArgb(alpha, color.R, color.G, color.B)), width)
        { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
        pen.Freeze();
        return pen;
    }

    /// <summary>
    /// Fixed colours for the bar layout, shared by every instance.
    /// </summary>
    private static readonly Brush TrackBrush = SdrPalette.Solid(Color.FromRgb(3, 4, 5));
    private static readonly Brush ScaleBrush = SdrPalette.Solid(Color.FromRgb(99, 116, 122));
    private static readonly Pen OutlinePen = SdrPalette.Pen(Color.FromRgb(29, 37, 41), 1);

    private static void ReadingChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        => ((DigitalMeterControl)sender).UpdateReading();

    /// <summary>
    /// Derives every reading-dependent output from Value and Kind. Defaults are reset first, so an
    /// earlier alert or ink colour does not carry over.
    /// </summary>
    private void UpdateReading()
    {
        FillFraction = 0; Alert = "Normal"; _ink = _palette.NormalInk;
        // Anything outside 0..255, including null, counts as no reading.
        _active = Value is >= 0 and <= 255;
        if (!_active)
        {
            _animated = _held = 0;
            // A null PO shows "0 W", a null ALC shows "0 %", and other null kinds show "--". Any
            // out-of-range value, such as 300, shows "--".
            DisplayValue = Value is null ? Kind == MeterKind.PO ? "0 W" : Kind == MeterKind.ALC ? "0 %" : "--" : "--";
            return;
        }
        int value = Value!.Value;
        // Raw linear fill; the PO and ALC branches replace it with calibrated fractions.
        FillFraction = value / 255.0;

        switch (Kind)
        {
            case MeterKind.S:
            {
                // At or below 0 dB over, the S unit is round((db + 54) / 6) clamped to 0–9, so −12
                // dB gives "S7". Above 0, the whole dB are appended, so 13.4 dB gives "S9+13" and
                // 0.4 dB rounds to 0 and shows "S9".
                var db = MeterCalibration.SignalDb(value);
                var over = (int)Math.Round(db, MidpointRounding.AwayFromZero);
                DisplayValue = over <= 0
                    ? "S" + Math.Clamp((int)Math.Round((db + 54) / 6, MidpointRounding.AwayFromZero), 0, 9).ToString(CultureInfo.InvariantCulture)
                    : "S9+" + over.ToString(CultureInfo.InvariantCulture);
                break;
            }
            case MeterKind.PO:
            {
                var watts = MeterCalibration.PowerWatts(value);
                // The fill is watts over 150; it is not clamped here, so readings above 150 W give
                // a fraction above 1.
                FillFraction = watts / 150.0;
                DisplayValue = Math.Round(watts).ToString(CultureInfo.InvariantCulture) + " W";
                break;
            }
            case MeterKind.SWR:
            {
                var ratio = MeterCalibration.SwrRatio(value);
                // Above 3:1 is Critical and 2:1 up to 3:1 is Warning, so a ratio of exactly 3.0
                // shows "3.0:1" in amber.
                DisplayValue = ratio.ToString("F1", CultureInfo.InvariantCulture) + ":1";
                if (ratio > 3) { Alert = "Critical"; _ink = _palette.RedInk; }
                else if (ratio >= 2) { Alert = "Warning"; _ink = _palette.AmberInk; }
                break;
            }
            case MeterKind.ALC:
            {
                // The calibrated fraction drives both the bar and the percentage. Above 0.9 is
                // Critical and 0.75 to 0.9 is Warning, so 0.9 shows "90 %" as a warning.
                FillFraction = MeterCalibration.AlcDisplayFraction(value);
                DisplayValue = Math.Round(FillFraction * 100).ToString(CultureInfo.InvariantCulture) + " %";
                if (FillFraction > 0.9) { Alert = "Critical"; _ink = _palette.RedInk; }
                else if (FillFraction >= 0.75) { Alert = "Warning"; _ink = _palette.AmberInk; }
                break;
            }
        }
    }

    /// <summary>
    /// A scale mark: its position as a 0..1 fill fraction and its label text.
    /// </summary>
    private readonly record struct ScaleMark(double Fraction, string Text);

    private static readonly ScaleMark[] SignalScale =
    {
        new(0.047058823529411764, "1"), new(0.1568627450980392, "3"), new(0.2549019607843137, "5"),
        new(0.37254901960784315, "7"), new(0.5098039215686274, "9"),
        new(0.6745098039215687, "+20"), new(0.8627450980392157, "+40"), new(1.0, "+60"),
    };

    /// <summary>
    /// The positions are watts over 150, matching the PO fill fraction; 10 W sits at 1/15.
    /// </summary>
    private static readonly ScaleMark[] PowerScale =
    {
        new(0.0, "0"), new(1.0 / 15, "10"), new(5.0 / 15, "50"), new(10.0 / 15, "100"), new(1.0, "150"),
    };

    private static readonly ScaleMark[] SwrScale =
    {
        new(0.0, "1"), new(0.20392156862745098, "1.5"), new(0.34901960784313724, "2"), new(0.49411764705882355, "3"), new(0.9254901960784314, "5"), new(1.0, "∞"),
    };

    /// <summary>
    /// Used only by the bar layout; the arc faces take ALC marks from ArcScale.
    /// </summary>
    private static readonly ScaleMark[] AlcScale =
    {
        new(0.0, "0"), new(0.5, "50"), new(1.0, "100%"),
    };

    /// <summary>
    /// Refreshes the palette, reconciles the GPU host with the resolved skin, then paints either
    /// the arc face or the bar.
    /// </summary>
    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        _palette = MeterPalette.For(ThemeManager.Index);

        // The GPU host follows the resolved skin's rendering path.
        var skin = MeterSkinCatalog.Resolve(ThemeManager.Index, MeterFaceSetting.Style);
        // A skin without a GPU needle drops any existing host.
        if (!skin.UsesGpuNeedle && _gpu is not null)
        {
            RemoveVisualChild(_gpu); _gpu.Dispose(); _gpu = null;
            InvalidateMeasure();
        }
        // IsLoaded keeps the host from being created before the Loaded handler has run.
        if (skin.UsesGpuNeedle && Arc && PreferGpu && GpuError is null && _gpu is null && IsLoaded)
        {
            _gpu = new MeterD2DHost(this);
            AddVisualChild(_gpu);
            InvalidateMeasure();
        }
        // A Normal reading picks up the refreshed palette's ink; amber and red inks stay until the
        // next UpdateReading.
        if (Alert == "Normal") _ink = _palette.NormalInk;

        // The resolved skin paints its own face, unless the GPU host is drawing it.
        if (Arc)
        {
            // The arc needs at least 90×70 and the bar at least 110×20; smaller controls paint
            // nothing.
            if (ActualWidth < 90 || ActualHeight < 70) return;
            // The skin paints unless the GPU host is actively drawing its needle face.
            if (!skin.UsesGpuNeedle || !IsGpuActive)
                skin.Render(this, dc);
            return;
        }
        if (ActualWidth < 110 || ActualHeight < 20) return;

        var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        // The static layers are rebuilt when size, kind, font, font size or DPI changes.
        if (_staticDrawing is null || _cachedSize != RenderSize || _cachedKind != Kind ||
            !Equals(_cachedFont, FontFamily) || _cachedFontSize != FontSize || _cachedDpi != dpi)
            CacheLayout(dpi);

        // Label, translucent track, scale — composited once and reused.
        dc.DrawDrawing(_staticDrawing);

        // Value bar — the only per-frame geometry.
        var fill = _track.Width * FillFraction;
        // Fills under half a pixel are skipped.
        if (_active && fill > .5)
        {
            dc.DrawRectangle(SdrPalette.Solid(_ink.AccentColor), null, new Rect(_track.X, _track.Y, fill, _track.Height));
            var hot = HotRangeStart;
            // The hot overlay appears only for S and PO and only in the Normal state, and it
            // stands 1 px proud on each side. With a 200 px track and S at 0.8, it spans from
            // about 102 px to 160 px.
            if (!double.IsNaN(hot) && FillFraction > hot && Alert == "Normal")
            {
                var start = _track.X + _track.Width * hot;
                var hotColor = Kind == MeterKind.S ? _palette.SignalHot : _palette.PeakInk.AccentColor;
                dc.DrawRectangle(SdrPalette.Solid(hotColor), null,
                    new Rect(start, _track.Y - 1, (_track.X + fill) - start, _track.Height + 2));
            }
        }
        // Ticks are drawn after the bar so they stay visible on top of it.
        dc.DrawDrawing(_ticks!);

        var color = _active ? _ink.Text : _palette.InactiveReadout;
        if (_readout is null || _cachedReading != DisplayValue
            || _cachedReadingBrush != color || !Equals(_cachedValueFont, ValueFontFamily))
        {
            // Sized at FontSize + 0.5 and right-aligned with a 1 px margin, vertically centred on
            // the track.
            _readout = Text(DisplayValue, ValueFontFamily, FontSize + 0.5, FontWeights.Normal, color, dpi);
            _cachedReading = DisplayValue;
            _cachedReadingBrush = color;
            _cachedValueFont = ValueFontFamily;
        }
        dc.DrawText(_readout, new Point(ActualWidth - _readout.Width - 1, _track.Y + (_track.Height - _readout.Height) / 2));
    }

    /// <summary>
    /// Builds the two frozen bar layers: _staticDrawing (title, track, labels) goes under the value
    /// bar and _ticks goes over it.
    /// </summary>
    private void CacheLayout(double dpi)
    {
        _cachedSize = RenderSize;
        _cachedKind = Kind;
        _cachedFont = FontFamily;
        _cachedFontSize = FontSize;
        _cachedDpi = dpi;
        _readout = null;

        // The track leaves 36.5 px on the left for the title and 63.5 px on the right for the
        // readout. The half-pixel offsets let the 1 px outline land on device pixels.
        _track = new Rect(36.5, 6.5, ActualWidth - 100, 8);

        _staticDrawing = new DrawingGroup();
        _ticks = new DrawingGroup();
        using (var ctx = _ticks.Open())
        using (var dc = _staticDrawing.Open())
        {
            var title = Text(Kind.ToString(), FontFamily, FontSize, FontWeights.SemiBold, SdrPalette.AccentBrush, dpi);
            dc.DrawText(title, new Point(1, _track.Y + (_track.Height - title.Height) / 2));
            dc.DrawRectangle(TrackBrush, OutlinePen, _track);

            var marks = Kind switch
            {
                MeterKind.S => SignalScale,
                MeterKind.PO => PowerScale,
                MeterKind.SWR => SwrScale,
                _ => AlcScale,
            };
            // Starting 3 px left of the track means the first label always passes the gap test.
            var previousLabelEnd = _track.Left - 3;
            foreach (var (fraction, text) in marks)
            {
                var x = _track.Left + _track.Width * fraction;
                ctx.DrawLine(SdrPalette.GridPen, new Point(x, _track.Bottom - 3), new Point(x, _track.Bottom));
                var label = Text(text, FontFamily, 8, FontWeights.Normal, ScaleBrush, dpi);
                // A label wider than the whole track is dropped, but its tick is still drawn.
                if (label.Width > _track.Width) continue;
                // Labels are clamped inside the track so end labels do not overhang.
                var labelX = Math.Clamp(x - label.Width / 2, _track.Left, _track.Right - label.Width);
                // A label needs a 3 px gap after the previous drawn label, otherwise it is
                // skipped; with the previous label ending at 40, the next must start at 43 or
                // later.
                if (labelX >= previousLabelEnd + 3)
                {
                    dc.DrawText(label, new Point(labelX, _track.Bottom + 3));
                    previousLabelEnd = labelX + label.Width;
                }
            }
        }
        _staticDrawing.Freeze();
        _ticks!.Freeze();
    }

    /// <summary>
    /// Paints the glow-style dial straight into the context on every call, without caching; its
    /// geometry scales with the control's actual size.
    /// </summary>
    internal void RenderGlowFace(DrawingContext dc)
    {
        var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        // Light faces use the ink colour for the lit arc and plain label colours elsewhere.
        var glass = _palette.IsLightFace;
        dc.DrawRoundedRectangle(_palette.GlowBg, _palette.GlowBorder, new Rect(.5, .5, ActualWidth - 1, ActualHeight - 1), 3, 3);
        // Dial aperture geometry, keyed to the visible control: the arc is top-aligned
        // with room below the pivot for the numeric readout.
        var arcTop = Math.Max(10, ActualHeight * .17);
        var arcLeft = ActualWidth * .15;
        var arcRight = ActualWidth * .85;
        var arcBottom = ActualHeight * .66;
        // The ellipse is centred on the rectangle's bottom-middle, which is why the height is
        // stretched by 1.25 and kept at least 20.
        var arcRect = new Rect(arcLeft, arcTop, arcRight - arcLeft, Math.Max(20, (arcBottom - arcTop) * 1.25));
        // Maps a clamped fraction to 205°–335° on that ellipse; with y pointing down, 0 lands left
        // and up and 0.5 at 270°, the top centre.
        Point P(double fraction)
        {
            // 130-degree arc across the top of the dial, starting at 205 degrees.
            var angle = (205 + Math.Clamp(fraction, 0.0, 1.0) * 130) * Math.PI / 180;
            return new Point(arcRect.X + arcRect.Width / 2 + Math.Cos(angle) * arcRect.Width / 2,
                arcRect.Y + arcRect.Height + Math.Sin(angle) * arcRect.Height);
        }
        // Uses about 160 segments per full arc and at least one segment; a span of 0.1 uses 16.
        void Seg(double from, double to, Pen pen)
        {
            var segments = Math.Max(1, (int)Math.Ceiling((to - from) * 160));
            var g = new StreamGeometry();
            using (var ctx = g.Open())
            {
                ctx.BeginFigure(P(from), false, false);
                for (var i = 1; i <= segments; i++) ctx.LineTo(P(from + (to - from) * i / segments), true, true);
            }
            g.Freeze();
            dc.DrawGeometry(null, pen, g);
        }

        // The depth sheen and recessed track are drawn only with the layered renderer on a dark
        // face.
        if (RenderFrameRateSetting.LayeredRenderer && !glass)
        {
            dc.DrawRoundedRectangle(_palette.GlowDepthSheen, null,
                new Rect(1, 1, ActualWidth - 2, Math.Max(1, ActualHeight * .45)), 3, 3);
            Seg(0, 1, _palette.GlowRecessedTrack);
        }
        Seg(0, 1, _palette.GlowBaseTrack);
        // On dark faces, ALC marks its range from BlueRangeStart to the end of the arc.
        if (Kind == MeterKind.ALC && !glass) Seg(BlueRangeStart, 1, _palette.GlowAlcMarker);

        // Whether to draw is decided by the target fill, but the arc is drawn at the eased,
        // clamped needle value.
        if (_active && FillFraction > 0.005)
        {
            var value = Math.Clamp(_animated, 0.0, 1.0);
            var hot = HotRangeStart;
            var neon = Alert == "Normal";
            var hotColor = Kind == MeterKind.S ? _palette.SignalHot : _palette.GlowHot;
            // Light faces follow the alert ink; dark faces use neon when Normal and the hot colour
            // when alerted.
            var lit = glass ? _ink.AccentColor : neon ? _palette.GlowNeon : _palette.GlowHot;
            // The arc splits into a hot tail only for S and PO, in the Normal state, once the
            // needle passes the hot start.
            var split = !double.IsNaN(hot) && value > hot && neon;
            var to = split ? hot : value;
            Seg(0, to, GlowPen(lit, 255, 3));
            if (split) Seg(hot, value, GlowPen(hotColor, 255, 3));
        }

        var title = Text(Kind.ToString(), FontFamily, 10.5, FontWeights.Bold, _palette.GlowTitle, dpi);
        var titleRect = new Rect(8, 4, title.Width, title.Height);
        if (ShowTicks || ShowScaleLabels)
        {
            foreach (var (fraction, text) in ArcScale)
            {
                // Collision-cull what sits at the arc's upper-left corner — the S / SWR /
                // ALC / Po title: skip tick marks and labels that would run into it.
                var p = P(fraction);
                var label = ShowScaleLabels ? Text(text, FontFamily, 6.6, FontWeights.Normal, _palette.GlowLabel, dpi) : null;
                var labelRect = label is null ? Rect.Empty
                    : new Rect(p.X - label.Width / 2, p.Y - label.Height - 3, label.Width, label.Height);
                // A 2×4 tick box or a label overlapping the title skips that mark's tick and label
                // together.
                if (titleRect.IntersectsWith(new Rect(p.X - 1, p.Y, 2, 4))) continue;
                if (label is not null && titleRect.IntersectsWith(labelRect)) continue;
                if (ShowTicks) dc.DrawLine(_palette.GlowTick, p, new Point(p.X, p.Y + 4));
                if (label is not null) dc.DrawText(label, labelRect.TopLeft);
            }
        }
        dc.DrawText(title, titleRect.TopLeft);

        // Light faces use the label colour; otherwise inactive, Normal, Warning (the amber ink
        // text) and Critical each get their own brush.
        var valueBrush = glass ? _palette.GlowLabel : !_active ? _palette.InactiveReadout : Alert == "Normal" ? _palette.GlowValueNormal : Alert == "Warning" ? _ink.Text : _palette.GlowValueRed;
        var readout = Text(DisplayValue, ValueFontFamily, 13.5, FontWeights.Normal, valueBrush, dpi);
        // Centred horizontally, 7 px above the bottom edge.
        dc.DrawText(readout, new Point((ActualWidth - readout.Width) / 2, ActualHeight - readout.Height - 7));
    }

    /// <summary>
    /// Shapes text with invariant culture, left-to-right flow and normal style and stretch, at the
    /// given DPI scale.
    /// </summary>
    private static FormattedText Text(string text, FontFamily family, double size, FontWeight weight, Brush brush, double dpi) =>
        new(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            new Typeface(family, FontStyles.Normal, weight, FontStretches.Normal), size, brush, dpi);
}
