/*
 * Draws a receive-filter panel: a bezel, a hertz scale centered on zero, the latest scope spectrum
 * shaped by the passband envelope, the passband outline, and optional notch, contour and DNF
 * markers. Callers set width, shift, sideband and filter flags through dependency properties, and
 * each change triggers a re-render. Spectrum frames arrive through PushSpectrum, which copies the
 * bins and derives the floor and ceiling levels. OnRender maps hertz to pixels through
 * DisplayExtent. When the layered-renderer setting is on, a per-frame hook keeps repainting while
 * each column springs toward its target height. With InteractionEnabled, pointer drags are snapped
 * and reported through the three events rather than written back to the properties.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using FT710Remote.Themes;

namespace FT710Remote.Scope;

public sealed class ReceiveFilterDisplay : FrameworkElement
{
    /// <summary>
    /// Every property is registered with AffectsRender, so setting any of them schedules OnRender
    /// without further code.
    /// </summary>
    public static readonly DependencyProperty WidthHzProperty =
        Register<long>(nameof(WidthHz), 0);
    public static readonly DependencyProperty ShiftHzProperty =
        Register<long>(nameof(ShiftHz), 0);
    public static readonly DependencyProperty CenteredProperty =
        Register<bool>(nameof(Centered), false);
    public static readonly DependencyProperty LowerSidebandProperty =
        Register<bool>(nameof(LowerSideband), false);
    public static readonly DependencyProperty NotchEnabledProperty =
        Register<bool>(nameof(NotchEnabled), false);
    /// <summary>
    /// Notch and contour values are audio hertz on a 0..3000 scale, where 1500 is the passband
    /// center (see FilterFrequency), so the default 1500 places both markers mid-passband.
    /// </summary>
    public static readonly DependencyProperty NotchHzProperty =
        Register<double>(nameof(NotchHz), 1500.0);
    public static readonly DependencyProperty ContourEnabledProperty =
        Register<bool>(nameof(ContourEnabled), false);
    public static readonly DependencyProperty ContourHzProperty =
        Register<double>(nameof(ContourHz), 1500.0);
    public static readonly DependencyProperty DnfEnabledProperty =
        Register<bool>(nameof(DnfEnabled), false);
    public static readonly DependencyProperty InteractionEnabledProperty =
        Register<bool>(nameof(InteractionEnabled), false);

    private static readonly Brush Background = CreateFaceBrush();
    private static readonly Brush Bezel = SdrPalette.Solid(Color.FromRgb(0x1a, 0x1f, 0x21));
    private static readonly Brush Recess = SdrPalette.Solid(Color.FromRgb(0x05, 0x08, 0x09));
    private static readonly Pen OuterRim = SdrPalette.Pen(Color.FromRgb(0x37, 0x40, 0x43), 1);
    private static readonly Pen BezelShadow = SdrPalette.Pen(Color.FromRgb(0x0b, 0x0e, 0x0f), 1);
    private static readonly Pen GlassRim = SdrPalette.Pen(Color.FromArgb(0x96, 0x33, 0x3b, 0x3d), 1);
    private static readonly Pen InnerHighlight = SdrPalette.Pen(Color.FromArgb(0x48, 0x5a, 0x62, 0x63), 1);
    private static readonly Pen Baseline = SdrPalette.Pen(Color.FromArgb(0x96, 0x43, 0x4c, 0x4e), 0.9);
    private static readonly Pen MinorTick = SdrPalette.Pen(Color.FromArgb(0x69, 0x6c, 0x76, 0x78), 1);

    // The spectrum reads as a warm-white fill with its core at the top edge.
    private static readonly Brush SpectrumFill = CreateSpectrumBrush();
    private static readonly Pen SpectrumCore = SdrPalette.Pen(Color.FromArgb(0xcd, 0xe8, 0xeb, 0xe7), 0.7);
    private static readonly Color ScuPassbandColor = Color.FromRgb(0xf0, 0x3e, 0x2d);
    private static readonly Color MonoPassbandColor = Color.FromRgb(0x2f, 0xe0, 0xe8);
    private static readonly Pen ScuPassband = SdrPalette.Pen(ScuPassbandColor, 1.65);
    private static readonly Pen ScuRoofingFilter = SdrPalette.Pen(Color.FromArgb(0xcd, 0x34, 0x80, 0xe7), 1.15);
    private static readonly Pen MonoPassband = SdrPalette.Pen(MonoPassbandColor, 1.65);
    private static readonly Pen MonoRoofingFilter = SdrPalette.Pen(Color.FromArgb(0xcd, 0x4e, 0xa8, 0xb0), 1.15);
    private static readonly Color MatrixPassbandColor = SdrPalette.MatrixGreen;
    private static readonly Pen MatrixPassband = SdrPalette.Pen(MatrixPassbandColor, 1.65);
    private static readonly Pen MatrixRoofingFilter = SdrPalette.Pen(Color.FromArgb(0xcd, 0x4e, 0xb0, 0x78), 1.15);
    private static readonly Color InstrumentPassbandColor = Color.FromRgb(0x4a, 0x9d, 0xff);
    private static readonly Pen InstrumentPassband = SdrPalette.Pen(InstrumentPassbandColor, 1.65);
    private static readonly Color TsPassbandColor = TsAnalogMeterControl.NeedleRed;
    private static readonly Pen TsPassband = SdrPalette.Pen(TsPassbandColor, 1.65);
    private static readonly Color ObsidianPassbandColor = Color.FromRgb(0x6a, 0xaa, 0xff);
    private static readonly Pen ObsidianPassband = SdrPalette.Pen(ObsidianPassbandColor, 1.65);
    private static readonly Pen ObsidianPassbandGlow = SdrPalette.Pen(Color.FromArgb(0x48, 0x3d, 0x8b, 0xff), 5);
    private static readonly Brush ObsidianPassbandFill = SdrPalette.Solid(Color.FromArgb(0x24, 0x3d, 0x8b, 0xff));
    private static readonly Pen ScuCenter = SdrPalette.Pen(Color.FromArgb(0x69, 0x2d, 0xb7, 0xd3), 1);
    private static readonly Pen ScuNotch = SdrPalette.Pen(Color.FromRgb(0xf5, 0xb2, 0x2b), 1.25);
    private static readonly Pen ScuContour = SdrPalette.Pen(Color.FromRgb(0xe8, 0xc6, 0x55), 1.15);
    private static readonly Brush ScuActiveAccent = SdrPalette.Solid(Color.FromRgb(0xf5, 0xb2, 0x2b));
    private static readonly Pen MatrixCenter = SdrPalette.Pen(Color.FromArgb(0x69, 0x2d, 0xd3, 0x74), 1);
    private static readonly Pen MatrixNotch = SdrPalette.Pen(Color.FromRgb(0x4b, 0xf3, 0xa4), 1.25);
    private static readonly Pen MatrixContour = SdrPalette.Pen(Color.FromRgb(0xa8, 0xf0, 0xca), 1.15);
    private static readonly Brush MatrixActiveAccent = SdrPalette.Solid(Color.FromRgb(0x4b, 0xf3, 0xa4));
    private static readonly Brush InstrumentBezel = SdrPalette.Solid(Color.FromRgb(0x17, 0x1e, 0x2b));
    private static readonly Pen InstrumentOuterRim = SdrPalette.Pen(Color.FromRgb(0x2c, 0x36, 0x46), 1);
    private static readonly Brush InstrumentRecess = SdrPalette.Solid(Color.FromRgb(0x06, 0x09, 0x10));
    private static readonly Pen InstrumentBezelShadow = SdrPalette.Pen(Color.FromRgb(0x05, 0x07, 0x0c), 1);
    private static readonly Brush InstrumentFace = CreateFaceBrush(
        Color.FromRgb(0x0c, 0x11, 0x1a), Color.FromRgb(0x04, 0x06, 0x0b));
    private static readonly Pen InstrumentGlassRim = SdrPalette.Pen(Color.FromArgb(0x96, 0x2c, 0x36, 0x46), 1);
    private static readonly Pen InstrumentInnerHighlight = SdrPalette.Pen(Color.FromArgb(0x12, 0xff, 0xff, 0xff), 1);
    private static readonly Pen InstrumentBaseline = SdrPalette.Pen(Color.FromArgb(0x96, 0x3a, 0x46, 0x58), 0.9);
    private static readonly Pen InstrumentMinorTick = SdrPalette.Pen(Color.FromArgb(0x96, 0x5f, 0x6f, 0x84), 1);
    private static readonly Pen InstrumentCenter = SdrPalette.Pen(Color.FromArgb(0x96, 0x4a, 0x9d, 0xff), 1);
    private static readonly Brush TsBezel = SdrPalette.Solid(Color.FromRgb(0x14, 0x14, 0x14));
    private static readonly Pen TsOuterRim = SdrPalette.Pen(Color.FromRgb(0x30, 0x30, 0x30), 1);
    private static readonly Brush TsRecess = SdrPalette.Solid(Color.FromRgb(0x00, 0x00, 0x00));
    private static readonly Pen TsBezelShadow = SdrPalette.Pen(Color.FromRgb(0x00, 0x00, 0x00), 1);
    private static readonly Brush TsFace = SdrPalette.Solid(Color.FromRgb(0x00, 0x00, 0x00));
    private static readonly Pen TsGlassRim = SdrPalette.Pen(Color.FromArgb(0x96, 0x40, 0x40, 0x40), 1);
    private static readonly Pen TsInnerHighlight = SdrPalette.Pen(Color.FromArgb(0x0e, 0xff, 0xff, 0xff), 1);
    private static readonly Pen TsBaseline = SdrPalette.Pen(Color.FromArgb(0xaa, 0x5a, 0x5a, 0x5a), 0.9);
    private static readonly Pen TsMinorTick = SdrPalette.Pen(Color.FromArgb(0xaa, 0x8c, 0x8c, 0x8c), 1);
    private static readonly Pen TsCenter = SdrPalette.Pen(Color.FromArgb(0xaa, 0xff, 0xff, 0xff), 1);
    private static readonly Typeface Mono = new("Consolas");

    /// <summary>
    /// Fixed capacity for spectrum bins; longer frames are truncated to 850 and shorter ones leave
    /// the remainder zeroed.
    /// </summary>
    private readonly float[] _bins = new float[850];
    /// <summary>
    /// Working buffer handed to ScopeCalibrationStatistics.Calculate so that no array is allocated
    /// per frame.
    /// </summary>
    private readonly float[] _levelScratch = new float[850];
    /// <summary>
    /// Normalization range for bin levels: a bin at _spectrumFloor maps to 0 and one at
    /// _spectrumCeiling maps to 1. Both are recomputed on each pushed frame.
    /// </summary>
    private float _spectrumCeiling = 0.1f;
    private long _frameLeft;
    private long _frameSpan;
    private long _centerHz;
    private int _firstBin;
    private int _lastBin;
    private float _spectrumFloor;
    private bool _haveFrame;
    /// <summary>
    /// Stopwatch timestamp of the last spring step; zero means the next step should snap the
    /// display to its targets instead of animating from stale values.
    /// </summary>
    private long _springStamp;
    /// <summary>
    /// Environment.TickCount64 value of the last repaint requested by Animate, used to throttle it.
    /// </summary>
    private long _lastAnimated;

    public ReceiveFilterDisplay()
    {
        // Clipping keeps the spectrum, passband and markers inside the control when the passband
        // lies partly outside the displayed extent.
        ClipToBounds = true;
        Focusable = false;
        MouseLeftButtonDown += OnPointerDown;
        MouseMove += OnPointerMove;
        MouseLeftButtonUp += OnPointerUp;
        // Leaving the control ends any drag and releases capture, so a later move without a fresh
        // press reports nothing.
        MouseLeave += (_, _) => { if (_drag != DragPart.None) ReleaseMouseCapture(); _drag = DragPart.None; };
        // Removing before adding keeps a single subscription when Loaded fires more than once, for
        // example after the control is re-parented.
        Loaded += (_, _) => { CompositionTarget.Rendering -= Animate; CompositionTarget.Rendering += Animate; };
        Unloaded += (_, _) => CompositionTarget.Rendering -= Animate;
    }

    private static bool SpringMotion => RenderFrameRateSetting.LayeredRenderer;

    private void Animate(object? sender, EventArgs e)
    {
        // Only the spring path needs continuous repaints; without a frame, or while hidden, the
        // rendering hook does nothing.
        if (!SpringMotion || !_haveFrame || !IsVisible) return;
        var now = Environment.TickCount64;
        // Caps repaint requests at one per 15 ms, roughly 66 per second, even when the rendering
        // hook fires faster.
        if (now - _lastAnimated < 15) return;
        _lastAnimated = now;
        InvalidateVisual();
    }

    // `_display` chases `_target` as a critically damped spring.
    private double[] _target = Array.Empty<double>();
    private double[] _display = Array.Empty<double>();
    private double[] _velocity = Array.Empty<double>();

    public long WidthHz
    {
        get => (long)GetValue(WidthHzProperty);
        set => SetValue(WidthHzProperty, value);
    }

    public long ShiftHz
    {
        get => (long)GetValue(ShiftHzProperty);
        set => SetValue(ShiftHzProperty, value);
    }

    public bool Centered
    {
        get => (bool)GetValue(CenteredProperty);
        set => SetValue(CenteredProperty, value);
    }

    public bool LowerSideband
    {
        get => (bool)GetValue(LowerSidebandProperty);
        set => SetValue(LowerSidebandProperty, value);
    }

    public bool NotchEnabled
    {
        get => (bool)GetValue(NotchEnabledProperty);
        set => SetValue(NotchEnabledProperty, value);
    }

    public double NotchHz
    {
        get => (double)GetValue(NotchHzProperty);
        set => SetValue(NotchHzProperty, value);
    }

    public bool ContourEnabled
    {
        get => (bool)GetValue(ContourEnabledProperty);
        set => SetValue(ContourEnabledProperty, value);
    }

    public double ContourHz
    {
        get => (double)GetValue(ContourHzProperty);
        set => SetValue(ContourHzProperty, value);
    }

    public bool DnfEnabled
    {
        get => (bool)GetValue(DnfEnabledProperty);
        set => SetValue(DnfEnabledProperty, value);
    }

    public bool InteractionEnabled
    {
        get => (bool)GetValue(InteractionEnabledProperty);
        set => SetValue(InteractionEnabledProperty, value);
    }

    /// <summary>
    /// Reports (width, shift) in hertz; width is 300..4000 on edge drags and shift is a multiple of
    /// 20 within ±1200.
    /// </summary>
    public event Action<int, int>? PassbandChanged;

    /// <summary>
    /// Reports audio hertz snapped to 10 Hz within 10..3200 from a notch drag.
    /// </summary>
    public event Action<int>? NotchFrequencyChanged;

    public event Action<int>? ContourFrequencyChanged;

    private static DependencyProperty Register<T>(string name, T value) =>
        DependencyProperty.Register(name, typeof(T), typeof(ReceiveFilterDisplay),
            new FrameworkPropertyMetadata(value, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// The first matching theme flag wins, in the order shown; a theme with no flag set falls back
    /// to ScuPassband.
    /// </summary>
    private static Pen Passband => ThemeManager.IsMono ? MonoPassband
        : ThemeManager.IsMatrix ? MatrixPassband
        : ThemeManager.IsInstrumentBlue ? InstrumentPassband
        : ThemeManager.IsObsidian ? ObsidianPassband
        : ThemeManager.UsesTsScope ? TsPassband : ScuPassband;
    internal static Color PassbandColor => PassbandColorForTheme(ThemeManager.Index);
    /// <summary>
    /// Maps a theme index to the passband color; indices 8 and 9 share one color and any other
    /// index gets ScuPassbandColor.
    /// </summary>
    internal static Color PassbandColorForTheme(int themeIndex) => themeIndex switch
    {
        4 => MonoPassbandColor,
        5 => MatrixPassbandColor,
        7 => InstrumentPassbandColor,
        10 => ObsidianPassbandColor,
        8 or 9 => TsPassbandColor,
        _ => ScuPassbandColor,
    };
    /// <summary>
    /// Only the mono and matrix flags have their own roofing pen; every other theme uses
    /// ScuRoofingFilter.
    /// </summary>
    private static Pen RoofingFilter => ThemeManager.IsMono ? MonoRoofingFilter
        : ThemeManager.IsMatrix ? MatrixRoofingFilter
        : ScuRoofingFilter;
    private static Pen Center => ThemeManager.IsMatrix ? MatrixCenter : ScuCenter;
    private static Pen Notch => ThemeManager.IsMatrix ? MatrixNotch : ScuNotch;
    private static Pen Contour => ThemeManager.IsMatrix ? MatrixContour : ScuContour;
    private static Brush ActiveAccent => ThemeManager.IsMatrix
        ? MatrixActiveAccent
        : ScuActiveAccent;
    private static bool Instrument => ThemeManager.IsInstrumentBlue;
    private static bool TsSet => ThemeManager.UsesTsScope;

    public void PushSpectrum(ScopeFrameData frame, long centerHz)
    {
        // A frame with no span or no left-edge frequency is ignored, and the previous frame stays
        // on screen.
        if (frame.SpanHz <= 0 || !frame.WindowLeftHz.HasValue) return;
        // Clearing first means bins past the end of a short frame read as zero instead of keeping
        // values from an earlier, longer frame.
        Array.Clear(_bins);
        frame.Bins.AsSpan(0, Math.Min(frame.Bins.Length, _bins.Length)).CopyTo(_bins);
        _frameLeft = frame.WindowLeftHz.Value;
        _frameSpan = frame.SpanHz;
        _centerHz = centerHz;
        // First bin is limited to 0..848 and last bin to firstBin+1..849, so the range always
        // holds at least two bins and the divisions by (_lastBin - _firstBin) in the geometry
        // builders never divide by zero.
        _firstBin = Math.Clamp(frame.FirstBin, 0, _bins.Length - 2);
        _lastBin = Math.Clamp(frame.LastBin, _firstBin + 1, _bins.Length - 1);
        var statistics = ScopeCalibrationStatistics.Calculate(_levelScratch, _bins.AsSpan(_firstBin, _lastBin - _firstBin + 1));
        _spectrumFloor = statistics.P20;
        // The headroom above the peak is a fifth of the gap between the maximum and the 97th
        // percentile, at least 0.015. Example: P20 0.2, P97 0.6, max 0.8 gives headroom 0.04 and
        // ceiling max(0.3, 0.84) = 0.84. The +0.1 floor gap keeps the normalization divisor
        // positive on flat frames.
        var ceilingHeadroom = Math.Max(0.015f, (statistics.Maximum - statistics.P97) * 0.2f);
        _spectrumCeiling = Math.Max(_spectrumFloor + 0.1f, statistics.Maximum + ceilingHeadroom);
        _haveFrame = true;
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        double width = ActualWidth;
        double height = ActualHeight;
        // Below 8 by 24 pixels the inset rectangles and plot margins would collapse or invert, so
        // nothing is drawn.
        if (width < 8 || height < 24) return;

        // Three nested rounded rectangles are drawn back to front at 0.5-pixel offsets so that
        // one-pixel pens land on whole pixels.
        var bezel = new Rect(0.5, 0.5, width - 1, height - 1);
        var recess = new Rect(2.5, 2.5, width - 5, height - 5);
        var face = new Rect(5.5, 5.5, Math.Max(0, width - 11), height - 11);
        var obsidian = ThemeManager.IsObsidian;
        var instrument = Instrument || obsidian;
        // The obsidian theme overrides the other two choices: it uses the instrument frame set and
        // suppresses the other set even when its flag is on.
        var ts = TsSet && !obsidian;
        dc.DrawRoundedRectangle(ts ? TsBezel : (instrument ? InstrumentBezel : Bezel), ts ? TsOuterRim : (instrument ? InstrumentOuterRim : OuterRim), bezel, 3, 3);
        dc.DrawRoundedRectangle(ts ? TsRecess : (instrument ? InstrumentRecess : Recess), ts ? TsBezelShadow : (instrument ? InstrumentBezelShadow : BezelShadow), recess, 2.5, 2.5);
        dc.DrawRoundedRectangle(ts ? TsFace : (instrument ? InstrumentFace : Background), ts ? TsGlassRim : (instrument ? InstrumentGlassRim : GlassRim), face, 1.5, 1.5);
        dc.DrawLine(ts ? TsInnerHighlight : (instrument ? InstrumentInnerHighlight : InnerHighlight), new Point(7, 7), new Point(width - 7, 7));

        double plotTop = 10;
        double baseline = height - 12;
        double majorExtent = DisplayExtent;
        // Maps hertz to pixels with -extent at x=8 and +extent at width-8. Example: width 416 and
        // extent 2500 put 0 Hz at 208 and 1250 Hz at 308.
        double X(double hz) => 8 + (hz + majorExtent) / (majorExtent * 2) * (width - 16);
        dc.DrawLine(ts ? TsBaseline : (instrument ? InstrumentBaseline : Baseline), new Point(8, baseline), new Point(width - 8, baseline));
        // Nine ticks at quarter-extent steps; the center tick is 5 pixels long, even steps 3 and
        // odd steps 2.
        for (int tick = -4; tick <= 4; tick++)
        {
            double x = X(tick * majorExtent / 4);
            double length = tick == 0 ? 5 : (tick % 2 == 0 ? 3 : 2);
            var pen = tick == 0 ? (ts ? TsCenter : (instrument ? InstrumentCenter : Center))
                : (ts ? TsMinorTick : (instrument ? InstrumentMinorTick : MinorTick));
            dc.DrawLine(pen, new Point(x, baseline), new Point(x, baseline + length));
        }

        // The spectrum envelope and the passband outline both use these edges, so the spectrum is
        // shaped by the same trapezoid that is drawn over it.
        var (start, finish) = PassbandEdges;
        if (_haveFrame)
        {
            StreamGeometry spectrum;
            // The spring path smooths per-column heights between frames; the other path builds the
            // geometry directly from the current bins and adds per-column dither.
            if (SpringMotion)
            {
                ComputeSpectrumTargets(width, plotTop, baseline, majorExtent, start, finish);
                spectrum = BuildAreaGeometry(_display, width, baseline);
            }
            else spectrum = BuildSpectrumAreaGeometry(width, plotTop, baseline, majorExtent, start, finish);
            dc.DrawGeometry(SpectrumFill, SpectrumCore, spectrum);
        }
        double left = X(start);
        double right = X(finish);
        // Skips the outline when the passband has no positive pixel width or lies entirely outside
        // the plot.
        if (right > left && right >= 2 && left <= width - 2)
        {
            // The passband is a plateau whose footprint remains `Start..Finish`.
            var topology = BuildPassbandGeometry(X, start, finish, plotTop, baseline);
            if (obsidian) dc.DrawGeometry(ObsidianPassbandFill, ObsidianPassbandGlow, topology);
            dc.DrawGeometry(null, Passband, topology);
            // The roofing line sits 4 pixels under the baseline, among the tick marks, and is
            // inset 2 pixels from each passband edge.
            double roofY = baseline + 4;
            dc.DrawLine(RoofingFilter, new Point(left + 2, roofY), new Point(right - 2, roofY));
        }

        // Marker positions are converted from audio hertz to offset hertz by FilterFrequency and
        // then to pixels, so the markers move with the passband when width or shift changes.
        if (NotchEnabled) DrawNotchOverlay(dc, X(FilterFrequency(NotchHz)), plotTop, baseline);
        if (ContourEnabled) DrawContourOverlay(dc, X(FilterFrequency(ContourHz)), plotTop, baseline);
        // The label is placed 23 pixels from the right edge at y=4, inside the top margin above
        // the plot.
        if (DnfEnabled) DrawText(dc, "DNF", width - 23, 4, ActiveAccent, 7.2);
    }

    private void DrawNotchOverlay(DrawingContext dc, double x, double plotTop, double baseline)
    {
        // Draws a vertical stem that ends in a small diamond whose lowest point sits 4 pixels
        // above the baseline.
        double top = plotTop + 5, bottom = baseline - 4;
        var geometry = new StreamGeometry();
        using (var sg = geometry.Open())
        {
            sg.BeginFigure(new Point(x, top), false, false);
            sg.LineTo(new Point(x, bottom - 6), true, false);
            sg.LineTo(new Point(x - 3.5, bottom - 1), true, false);
            sg.LineTo(new Point(x, bottom), true, false);
            sg.LineTo(new Point(x + 3.5, bottom - 1), true, false);
            sg.LineTo(new Point(x, bottom - 6), true, false);
        }
        geometry.Freeze();
        dc.DrawGeometry(null, Notch, geometry);
    }

    private void DrawContourOverlay(DrawingContext dc, double x, double plotTop, double baseline)
    {
        double top = plotTop + 12;
        // The dip is at most 20 pixels deep, or 42% of the space below its top when that is
        // smaller.
        double depth = Math.Min(20, (baseline - top) * 0.42);
        var geometry = new StreamGeometry();
        using (var sg = geometry.Open())
        {
            for (int px = -14; px <= 14; px++)
            {
                // Gaussian falloff across 29 columns: at px=±5 the depth is about 61% of the peak,
                // and at ±14 it is about 2%, so the ends are nearly flat.
                var point = new Point(x + px, top + depth * Math.Exp(-(px * px) / 50.0));
                if (px == -14) sg.BeginFigure(point, false, false);
                else sg.LineTo(point, true, false);
            }
        }
        geometry.Freeze();
        dc.DrawGeometry(null, Contour, geometry);
    }

    private StreamGeometry BuildSpectrumAreaGeometry(double width, double plotTop, double baseline, double extent,
        double passbandStart, double passbandFinish)
    {
        var geometry = new StreamGeometry();
        const int left = 8;
        int right = (int)width - 8;
        double plotWidth = Math.Max(1, width - 16);
        // Bins covered by one pixel column, passed to the sampler as its averaging width. Example:
        // extent 2500, plot width 400, span 100000 and 800 bins in range give 5000/400/100000*800
        // = 0.1 bins per pixel.
        double resampleWidth = extent * 2 / plotWidth / _frameSpan * (_lastBin - _firstBin);
        using (var sg = geometry.Open())
        {
            // The figure starts and ends on the baseline and is closed, so filling it produces a
            // solid area under the trace.
            sg.BeginFigure(new Point(left, baseline), true, true);
            for (int x = left; x < right; x++)
            {
                double offset = (x - left) / plotWidth * extent * 2 - extent;
                // Converts the column's absolute frequency (_centerHz + offset) into a fractional
                // bin index by its position inside the frame window. Columns outside the window
                // give positions outside the bin range.
                double binPosition = _firstBin + (_centerHz + offset - _frameLeft) / _frameSpan * (_lastBin - _firstBin);
                float bin = ScopeFrequencyTransform.Sample(_bins, binPosition, resampleWidth);
                // A NaN sample counts as zero level rather than breaking the path.
                double level = float.IsNaN(bin) ? 0
                    : Math.Clamp((bin - _spectrumFloor) / (_spectrumCeiling - _spectrumFloor), 0, 1);
                // Column-seeded pseudo-random value in -0.5..0.5, so the same column always gets
                // the same jitter. Its amplitude scales from about ±0.0096 at level 0 to ±0.0275
                // at level 1.
                double noise = Math.Sin(x * 12.9898) * 43758.5453;
                double dither = noise - Math.Floor(noise) - 0.5;
                level = Math.Clamp(level + dither * 0.055 * (0.35 + level * 0.65), 0, 1);
                // Outside the passband the roof equals the baseline, which makes SpectrumY return
                // the baseline, so the spectrum is visible only under the passband.
                double roof = EnvelopeTop(offset, passbandStart, passbandFinish, plotTop, baseline);
                sg.LineTo(new Point(x, SpectrumY(level, roof, baseline)), true, false);
            }
            sg.LineTo(new Point(width - 8, baseline), true, false);
        }
        geometry.Freeze();
        return geometry;
    }

    private void ComputeSpectrumTargets(double width, double plotTop, double baseline, double extent,
        double passbandStart, double passbandFinish)
    {
        const int left = 8;
        int right = (int)width - 8;
        // At least two columns are kept so the arrays and the area figure never degenerate on very
        // narrow controls.
        int count = Math.Max(2, right - left);
        // A width change reallocates all three arrays and clears the stamp, so the next step
        // copies targets into the display instead of animating from zeros.
        if (_target.Length != count)
        {
            _target = new double[count];
            _display = new double[count];
            _velocity = new double[count];
            _springStamp = 0;
        }
        double plotWidth = Math.Max(1, width - 16);
        double resampleWidth = extent * 2 / plotWidth / _frameSpan * (_lastBin - _firstBin);
        for (int i = 0; i < count; i++)
        {
            // Same column-to-offset mapping as the non-spring path, with i as the column index
            // from the left margin; this path adds no dither.
            double offset = (left + i - left) / plotWidth * extent * 2 - extent;
            double binPosition = _firstBin + (_centerHz + offset - _frameLeft) / _frameSpan
                * (_lastBin - _firstBin);
            float bin = ScopeFrequencyTransform.Sample(_bins, binPosition, resampleWidth);
            double level = float.IsNaN(bin) ? 0
                : Math.Clamp((bin - _spectrumFloor) / (_spectrumCeiling - _spectrumFloor), 0, 1);
            double roof = EnvelopeTop(offset, passbandStart, passbandFinish, plotTop, baseline);
            _target[i] = SpectrumY(level, roof, baseline);
        }
        var now = System.Diagnostics.Stopwatch.GetTimestamp();
        // The time step is clamped to 2..100 ms, so a long pause between frames cannot make one
        // spring step jump too far. The first step after a reset uses 1/60 s.
        double deltaSeconds = _springStamp == 0
            ? 1.0 / 60 : Math.Clamp((double)(now - _springStamp)
                / System.Diagnostics.Stopwatch.Frequency, 1.0 / 500, 0.1);
        if (_springStamp == 0) Array.Copy(_target, _display, count);
        _springStamp = now;
        for (int i = 0; i < count; i++) SpringMath.Spring(
            ref _display[i], ref _velocity[i], _target[i], deltaSeconds, 2.2, 6.5);
    }

    private static StreamGeometry BuildAreaGeometry(double[] ys, double width, double baseline)
    {
        const double left = 8;
        var geometry = new StreamGeometry();
        using (var sg = geometry.Open())
        {
            sg.BeginFigure(new Point(left, baseline), true, true);
            for (int i = 0; i < ys.Length; i++)
                sg.LineTo(new Point(left + i, ys[i]), true, false);
            sg.LineTo(new Point(width - left, baseline), true, false);
        }
        geometry.Freeze();
        return geometry;
    }

    private static double SpectrumY(double normalized, double roof, double baseline)
    {
        // Zero roof space, as outside the passband, gives zero height.
        double maximum = Math.Max(0, baseline - roof);
        // Height runs from 3% of the available space at level 0 to 72% at level 1, with a 1.5
        // power that flattens low levels. Example: space 73 and level 1 give 52.56 pixels.
        double height = (0.03 + Math.Pow(normalized, 1.5) * 0.69) * maximum;
        return baseline - height;
    }

    // Linear entry and exit shoulders, flat top spanning the middle of the baseband.
    private double EnvelopeTop(double frequency, double start, double finish, double plotTop, double baseline)
    {
        // Each shoulder is 22% of the passband width, with at least 1 Hz of width, so the flat top
        // covers the middle 56%.
        double shoulder = Math.Max(1, finish - start) * 0.22;
        // Example: edges -1500..900 give a 528 Hz shoulder; at -1236 Hz the factor is 264/528 =
        // 0.5, so the roof sits halfway between the baseline and 5 pixels under plotTop.
        double factor = frequency < start + shoulder
            ? Math.Clamp((frequency - start) / shoulder, 0, 1)
            : frequency > finish - shoulder
                ? Math.Clamp((finish - frequency) / shoulder, 0, 1)
                : 1;
        return baseline - (baseline - plotTop - 5) * factor;
    }

    /// <summary>
    /// Takes the hertz-to-pixel mapping as a delegate, so the same trapezoid can be drawn on any
    /// axis. It uses the same 22% shoulders as EnvelopeTop so the outline matches the spectrum
    /// envelope.
    /// </summary>
    internal static StreamGeometry BuildPassbandGeometry(Func<double, double> xForHz, double start, double finish,
        double plotTop, double baseline)
    {
        double span = Math.Max(1, finish - start);
        double shoulder = span * 0.22;
        double left = start + shoulder, right = finish - shoulder;
        var geometry = new StreamGeometry();
        using (var sg = geometry.Open())
        {
            sg.BeginFigure(new Point(xForHz(start), baseline), true, false);
            const int sampleCount = 56;
            // The loop runs 57 samples inclusive of both ends, so the first and last points lie
            // exactly on the start and finish edges.
            for (int sample = 0; sample <= sampleCount; sample++)
            {
                double frequency = start + span * sample / sampleCount;
                double factor = frequency < left ? Math.Clamp((frequency - start) / shoulder, 0, 1)
                    : frequency > right ? Math.Clamp((finish - frequency) / shoulder, 0, 1) : 1;
                double top = baseline - (baseline - plotTop - 5) * factor;
                // Math.Min keeps every point at or above the baseline in screen terms.
                sg.LineTo(new Point(xForHz(frequency), Math.Min(baseline, top)), true, false);
            }
            sg.LineTo(new Point(xForHz(finish), baseline), true, false);
        }
        geometry.Freeze();
        return geometry;
    }

    private void DrawText(DrawingContext dc, string text, double x, double y, Brush brush, double size = 8.5)
    {
        var formatted = new FormattedText(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            Mono, size, brush, VisualTreeHelper.GetDpi(this).PixelsPerDip);
        dc.DrawText(formatted, new Point(x, y));
    }

    private static Brush CreateFaceBrush() =>
        CreateFaceBrush(Color.FromRgb(0x11, 0x16, 0x18), Color.FromRgb(0x02, 0x04, 0x05));
    private static Brush CreateFaceBrush(Color top, Color bottom)
    {
        // A 90-degree angle runs the gradient from the top color at the top edge to the bottom
        // color at the bottom edge.
        var brush = new LinearGradientBrush(top, bottom, 90);
        brush.Freeze();
        return brush;
    }

    private static Brush CreateSpectrumBrush()
    {
        var brush = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0),
            EndPoint = new Point(0, 1),
            GradientStops =
            {
                new (Color.FromArgb(0xe1, 0xf2, 0xf4, 0xf0), 0),
                new (Color.FromArgb(0xb4, 0xbf, 0xc5, 0xc2), 0.42),
                new (Color.FromArgb(0x73, 0x63, 0x6c, 0x6d), 1)
            }
        };
        // Freezing the shared static brushes makes them immutable and lets every instance reuse
        // them across renders.
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Half-width of the view in hertz: 80% of WidthHz (at least 2200) plus the absolute shift,
    /// held within 2500..7500. Example: width 2400 and shift 300 give 2500; width 6000 and shift 0
    /// give 4800.
    /// </summary>
    private double DisplayExtent => Math.Max(2500, Math.Min(7500, Math.Max(WidthHz * 0.8, 2200) + Math.Abs(ShiftHz)));
    private (double Start, double Finish) PassbandEdges
    {
        get
        {
            // Lower sideband mirrors the shift around zero. Example: width 2400, shift 300 and LSB
            // give edges -1500..900.
            double offset = LowerSideband ? -ShiftHz : ShiftHz;
            double width = WidthHz;
            return (offset - width / 2, offset + width / 2);
        }
    }
    /// <summary>
    /// Maps audio 0..3000 linearly onto the passband, with 1500 at its center; values outside that
    /// range pin to an edge. Example: edges -1500..900 and 2250 Hz give -300 + 0.5*1200 = 300.
    /// </summary>
    private double FilterFrequency(double audioHz)
    {
        var (start, finish) = PassbandEdges;
        double carrier = (start + finish) / 2;
        double normalized = Math.Clamp((audioHz - 1500) / 1500, -1, 1);
        return carrier + normalized * (finish - start) / 2;
    }
    /// <summary>
    /// Inverse of FilterFrequency: 300 Hz with edges -1500..900 returns 2250. Positions beyond an
    /// edge return 0 or 3000, and a half-width of at least 1 avoids division by zero.
    /// </summary>
    private double AudioFrequencyAt(double filterFrequency)
    {
        var (start, finish) = PassbandEdges;
        double halfWidth = Math.Max(1, (finish - start) / 2);
        double normalized = Math.Clamp((filterFrequency - (start + finish) / 2) / halfWidth, -1, 1);
        return 1500 + normalized * 1500;
    }
    /// <summary>
    /// Inverse of XFor, computed from the live ActualWidth rather than the render-time width.
    /// </summary>
    private double FrequencyAt(double x) => ((x - 8) / Math.Max(1, ActualWidth - 16) * 2 - 1) * DisplayExtent;
    private double XFor(double hz) => 8 + (hz + DisplayExtent) / (DisplayExtent * 2) * (ActualWidth - 16);

    private DragPart _drag;
    /// <summary>
    /// Holds the fixed opposite edge, captured at press time, while one edge is dragged.
    /// </summary>
    private double _dragFinish;
    private void OnPointerDown(object sender, MouseButtonEventArgs e)
    {
        if (!InteractionEnabled) return;
        var point = e.GetPosition(this);
        var (start, finish) = PassbandEdges;
        double notchX = XFor(FilterFrequency(NotchHz));
        double contourX = XFor(FilterFrequency(ContourHz));
        // Hit tests run in priority order (notch, contour, left edge, right edge, interior), each
        // edge within 7 pixels, so a marker sitting on an edge takes the press.
        if (NotchEnabled && Math.Abs(point.X - notchX) <= 7) _drag = DragPart.Notch;
        else if (ContourEnabled && Math.Abs(point.X - contourX) <= 7) _drag = DragPart.Contour;
        else if (Math.Abs(point.X - XFor(start)) <= 7) { _drag = DragPart.LeftEdge; _dragFinish = finish; }
        else if (Math.Abs(point.X - XFor(finish)) <= 7) { _drag = DragPart.RightEdge; _dragFinish = start; }
        else if (point.X >= XFor(start) && point.X <= XFor(finish)) _drag = DragPart.Passband;
        if (_drag != DragPart.None)
        {
            // Capture keeps move and up events coming while the pointer is outside the control
            // during the drag.
            CaptureMouse();
            e.Handled = true;
        }
    }

    private void OnPointerMove(object sender, MouseEventArgs e)
    {
        // Ignores moves that arrive without the left button held, such as after the button was
        // released outside the window.
        if (_drag == DragPart.None || e.LeftButton != MouseButtonState.Pressed) return;
        double frequency = FrequencyAt(e.GetPosition(this).X);
        switch (_drag)
        {
            case DragPart.Notch:
                NotchFrequencyChanged?.Invoke(SnapAudio(AudioFrequencyAt(frequency)));
                break;
            case DragPart.Contour:
                ContourFrequencyChanged?.Invoke(SnapAudio(AudioFrequencyAt(frequency)));
                break;
            case DragPart.Passband:
                // The pointer frequency becomes the new passband center; the grab offset inside
                // the passband is not preserved. Lower sideband negates it back into shift terms.
                int shift = SnapShift(LowerSideband ? -frequency : frequency);
                PassbandChanged?.Invoke((int)WidthHz, shift);
                break;
            case DragPart.LeftEdge:
                ApplyEdge(frequency, _dragFinish);
                break;
            case DragPart.RightEdge:
                ApplyEdge(_dragFinish, frequency);
                break;
        }
        e.Handled = true;
    }

    private void ApplyEdge(double left, double right)
    {
        // Taking the absolute distance lets the dragged edge cross the fixed one. Example: edges
        // -1800 and 900 give width 2700 and center -450; with LSB the shift is 450, which snaps to
        // 440 because Math.Round rounds 22.5 to even.
        int width = (int)Math.Clamp(Math.Round(Math.Abs(right - left)), 300, 4000);
        double center = (left + right) / 2;
        int shift = SnapShift(LowerSideband ? -center : center);
        PassbandChanged?.Invoke(width, shift);
    }

    /// <summary>
    /// Rounds the absolute value to 10 Hz within 10..3200. Example: 2254 becomes 2250.
    /// </summary>
    private int SnapAudio(double frequency) => Math.Clamp((int)Math.Round(Math.Abs(frequency) / 10) * 10, 10, 3200);
    /// <summary>
    /// Rounds to 20 Hz steps within ±1200. Example: 347 becomes 340, and 1300 is clamped to 1200.
    /// </summary>
    private static int SnapShift(double shift) => Math.Clamp((int)Math.Round(shift / 20) * 20, -1200, 1200);

    private void OnPointerUp(object sender, MouseButtonEventArgs e)
    {
        if (_drag == DragPart.None) return;
        _drag = DragPart.None;
        ReleaseMouseCapture();
        e.Handled = true;
    }

    /// <summary>
    /// None means no drag is active; every handler checks it before acting.
    /// </summary>
    private enum DragPart { None, Passband, LeftEdge, RightEdge, Notch, Contour }
}
