using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using FT710Remote.Cluster;
using FT710Remote.Scope.Direct3D;
using FT710Remote.Themes;

namespace FT710Remote.Scope;

/// <summary>
/// The scope: the spectrum above the seam and the waterfall below it, over the display window.
/// With Direct3D on, a <see cref="ScopeD3DHost"/> child draws it from <see cref="History"/> and the
/// render state built here; without it, or once the GPU fails, WPF draws it. Pointer gestures
/// become tune, pan, passband and seam requests; in demo mode the control feeds itself a
/// synthetic band.
/// </summary>
public sealed class WaterfallControl : FrameworkElement
{
    /// <summary>The split transmit frequency; dragging its passband writes it back (two-way by default).</summary>
    public static readonly DependencyProperty SplitTxHzProperty = DependencyProperty.Register(
        nameof(SplitTxHz), typeof(long), typeof(WaterfallControl),
        new FrameworkPropertyMetadata(0L, FrameworkPropertyMetadataOptions.AffectsRender
            | FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, _) => ((WaterfallControl)d).UpdateHost()));

    private const double SeamGripDip = 4, ClickSlopDip = 4;
    private const int WaterfallRows = 300;

    private enum Drag { None, Pending, Pan, Passband, SplitTx, Seam }

    private ScopeD3DHost? _host;
    private bool _demo;
    private int _presentationFps = RenderFrameRateSetting.DefaultFps;
    private long _wpfFrames;

    // The newest frame: its window and bins, the averaged trace and the trace's level range.
    private long _sourceLeftHz, _sourceSpanHz;
    private int _firstBin, _lastBin = ScopeSignalProcessor.BinCount - 1;
    private readonly float[] _trace = new float[ScopeSignalProcessor.BinCount];
    private readonly float[] _scratch = new float[ScopeSignalProcessor.BinCount];
    private bool _haveFrame;
    private float _levelLow, _levelHigh = 1f;
    private ScopeFrameData? _txFrame;

    // Receive passband and tuned frequency.
    private long _markerHz, _widthHz, _shiftHz;
    private bool _lowerSideband, _centered;

    // Pan not yet acknowledged by the radio, and the DX viewport latch.
    private long? _panLeftHz;
    private long _panFromHz;
    private ScopeFrequencyTransform? _latched;

    // Gesture and hover state, in DIPs.
    private Drag _drag;
    private double _dragStartX;
    private long _dragStartHz, _dragHz;
    private ScopeFrequencyTransform _dragWindow;
    private DxSpot? _pressedSpot;
    private bool _passbandPanned;
    private double? _hoverX, _hoverY;
    private IReadOnlyList<DxScopeSpotOverlay> _overlays = [];
    private uint _accent;

    // WPF path: the waterfall bitmap, rebuilt from History when the window changes.
    private WriteableBitmap? _waterfall;
    private int[] _pixels = [];
    private readonly float[] _row = new float[ScopeSignalProcessor.BinCount];
    private long _drawnSequence;
    private ScopeFrequencyTransform _drawnWindow;

    private DispatcherTimer? _demoTimer;
    private readonly Random _demoRandom = new();

    public WaterfallControl()
    {
        ClipToBounds = true;
        RefreshTheme();
        MouseLeftButtonDown += (_, e) =>
        {
            var p = e.GetPosition(this);
            CaptureMouse();
            PointerDown(p.X, p.Y);
            e.Handled = true;
        };
        MouseMove += (_, e) =>
        {
            var p = e.GetPosition(this);
            if (IsMouseCaptured && e.LeftButton == MouseButtonState.Pressed) PointerMove(p.X, p.Y);
            else HoverMove(p.X, p.Y);
        };
        MouseLeftButtonUp += (_, e) =>
        {
            var p = e.GetPosition(this);
            PointerUp(p.X, p.Y);
            ReleaseMouseCapture();
        };
        // Losing capture after PointerUp finds no drag left, so it only cancels a drag cut short.
        LostMouseCapture += (_, _) => PointerCancel();
        MouseLeave += (_, _) => HoverLeave();
        SizeChanged += (_, _) => UpdateHost();
        IsVisibleChanged += (_, _) => UpdateHost();
        Loaded += (_, _) =>
        {
            if (Window.GetWindow(this) is { } window) window.StateChanged += (_, _) => UpdateHost();
            if (_demo) _demoTimer?.Start();
        };
        Unloaded += (_, _) => _demoTimer?.Stop();
    }

    /// <summary>The waterfall's rows; the reader thread appends through <see cref="CaptureHistory"/>.</summary>
    public ScopeHistoryBuffer History { get; } = new();

    // ---- Display settings ----

    /// <summary>Feeds the control a synthetic band (the simulated radio has no scope).</summary>
    public bool Demo
    {
        get => _demo;
        set
        {
            _demo = value;
            if (!value) { _demoTimer?.Stop(); return; }
            _demoTimer ??= new DispatcherTimer(TimeSpan.FromMilliseconds(50), DispatcherPriority.Render,
                (_, _) => { var frame = DemoFrame(); CaptureHistory(frame); PushCaptured(frame); }, Dispatcher);
            _demoTimer.Start();
        }
    }

    /// <summary>Draws through the GPU host; reads false once the GPU has failed.</summary>
    public bool Direct3DEnabled
    {
        get => _host is not null;
        set
        {
            if (value && _host is null && GpuError is null)
            {
                _host = new ScopeD3DHost(this) { PresentationFps = _presentationFps };
                AddVisualChild(_host);
                InvalidateMeasure();
                UpdateHost();
            }
            else if (!value) RetireHost();
        }
    }

    public int PresentationFps
    {
        get => _presentationFps;
        set
        {
            _presentationFps = RenderFrameRateSetting.Normalize(value);
            if (_host is not null) _host.PresentationFps = _presentationFps;
        }
    }

    public bool LayeredRenderer { get => _layered; set => Change(ref _layered, value); }
    private bool _layered = true;
    public int Peak { get => _peak; set => Change(ref _peak, value); }
    private int _peak = 4;
    public int Averaging { get => _averaging; set => Change(ref _averaging, value); }
    private int _averaging = 4;
    public float Contrast { get => _contrast; set { _drawnSequence = -1; Change(ref _contrast, value); } }
    private float _contrast = 1f;
    public float LevelDb { get => _levelDb; set { _drawnSequence = -1; Change(ref _levelDb, value); } }
    private float _levelDb = -30f;
    public int WaterfallSpeed { get => _speed; set => Change(ref _speed, value); }
    private int _speed = 4;
    public bool ShowGrid { get => _grid; set => Change(ref _grid, value); }
    private bool _grid = true;
    public bool ShowAxis { get => _axis; set => Change(ref _axis, value); }
    private bool _axis = true;
    public bool ScaleAtSeam { get => _scaleAtSeam; set => Change(ref _scaleAtSeam, value); }
    private bool _scaleAtSeam;
    public bool ShowFill { get => _fill; set => Change(ref _fill, value); }
    private bool _fill = true;
    public bool ShowShadows { get => _shadows; set => Change(ref _shadows, value); }
    private bool _shadows = true;
    /// <summary>The spectrum/waterfall seam as a share of the height.</summary>
    public double SpectrumSeam { get => _seam; set => Change(ref _seam, value); }
    private double _seam = ScopeRenderState.DefaultSpectrumSeam;
    public bool CwZeroMarker { get => _cwZero; set => Change(ref _cwZero, value); }
    private bool _cwZero;
    public bool KeepTunedCentred { get => _keepCentred; set => Change(ref _keepCentred, value); }
    private bool _keepCentred;
    /// <summary>The radio's mode, named in the GPU log when the GPU scope fails.</summary>
    public string DiagnosticMode { get; set; } = "";

    // ---- The radio's window, pan and passband ----

    public bool CanPan { get; set; }
    public long WinLeftHz { get => _winLeft; set => Change(ref _winLeft, value); }
    private long _winLeft;
    public long WinRightHz { get; set; }
    public long CenterHz { get; set; }
    public long SpanHz { get => _span; set => Change(ref _span, value); }
    private long _span;
    /// <summary>Transmit filter edges in Hz from the dial; shown as the passband while transmitting.</summary>
    public int TxPassbandLowHz { get; set; }
    public int TxPassbandHighHz { get; set; }
    public long SplitTxHz { get => (long)GetValue(SplitTxHzProperty); set => SetValue(SplitTxHzProperty, value); }

    public bool Transmitting
    {
        get => _transmitting;
        set
        {
            if (!value) _txFrame = null;
            Change(ref _transmitting, value);
        }
    }
    private bool _transmitting;
    public float TxLevel { get => _txLevel; set => Change(ref _txLevel, value); }
    private float _txLevel;
    public float TxDrive { get => _txDrive; set => Change(ref _txDrive, value); }
    private float _txDrive;

    public IEnumerable<DxSpot>? DxSpots { get; set; }

    public bool IsPanning => _drag == Drag.Pan || _panLeftHz is not null;
    public bool IsFilterDragging => _drag == Drag.Passband;
    public bool IsSplitTxDragging => _drag == Drag.SplitTx;
    internal bool SeamDragging => _drag == Drag.Seam;
    /// <summary>The pointer rests on (or drags) the spectrum/waterfall divider.</summary>
    internal bool OverSeam => _drag == Drag.Seam || _hoverY is { } y && Math.Abs(y - SeamY) <= SeamGripDip;

    // ---- Read-outs ----

    public string? GpuError { get; private set; }
    public string? LayeredError => _host?.LayeredError;
    public long PresentedFrames => _host?.PresentedFrames ?? _wpfFrames;
    public double UploadLatencyMs => _host?.UploadLatencyMs ?? 0;

    // ---- Events ----

    public event Action<long>? FrequencyClicked;
    /// <summary>The tuned frequency a passband drag asks for; the flag marks the drag's end.</summary>
    public event Action<long, bool>? BandpassFrequencyDesired;
    /// <summary>The window's new left edge while the spectrum is dragged.</summary>
    public event Action<long>? WindowPanned;
    /// <summary>A passband drag that carried the window with it: the frequency and the window's left edge.</summary>
    public event Action<long, long>? FrequencyAndWindowCommitted;
    public event Action<float>? SeamDragged;
    public event Action<DxSpot>? DxSpotActivated;

    // ---- Frames ----

    /// <summary>Appends a frame to the waterfall history; any thread.</summary>
    public void CaptureHistory(ScopeFrameData frame) => History.Append(frame, DateTime.UtcNow);

    /// <summary>Takes the newest frame (already in History) as the live trace and the radio's window.</summary>
    public void PushCaptured(ScopeFrameData frame)
    {
        if (frame.SpanHz <= 0) return;
        int count = ScopeSignalProcessor.BinCount;
        int first = Math.Clamp(frame.FirstBin, 0, count - 2);
        int last = Math.Clamp(frame.LastBin, first + 1, count - 1);
        long left = frame.WindowLeftHz ?? frame.CenterHz - frame.SpanHz / 2;
        bool remapped = !_haveFrame || left != _sourceLeftHz || frame.SpanHz != _sourceSpanHz
            || first != _firstBin || last != _lastBin;
        (_sourceLeftHz, _sourceSpanHz, _firstBin, _lastBin) = (left, frame.SpanHz, first, last);
        _winLeft = left;
        WinRightHz = left + frame.SpanHz;
        CenterHz = frame.CenterHz;
        _span = frame.SpanHz;

        // The same averaging as the GPU trace: setting 1 follows each frame, 5 weighs it 2/3.
        float averaging = 1f + (Math.Max(1, Averaging) - 1) * 0.25f;
        float smoothing = remapped ? 1f : 2f / (averaging + 1f);
        for (int i = 0; i < count && i < frame.Bins.Length; i++)
            _trace[i] += (frame.Bins[i] - _trace[i]) * smoothing;

        // The trace runs from the 20th percentile to just above the strongest bin, as the receive
        // filter display's does.
        var statistics = ScopeCalibrationStatistics.Calculate(_scratch, _trace.AsSpan(first, last - first + 1));
        _levelLow = statistics.P20;
        _levelHigh = Math.Max(_levelLow + 0.1f,
            statistics.Maximum + Math.Max(0.015f, (statistics.Maximum - statistics.P97) * 0.2f));
        _haveFrame = true;
        UpdateHost();
        InvalidateVisual();
    }

    /// <summary>A frame taken while transmitting, drawn as the transmit trace.</summary>
    public void PushTransmitFrame(ScopeFrameData frame)
    {
        _txFrame = frame;
        UpdateHost();
    }

    /// <summary>The radio reports its window at <paramref name="leftHz"/>: a finished pan it has taken up is dropped.</summary>
    public void AcknowledgePan(long leftHz)
    {
        if (_drag != Drag.Pan && _panLeftHz is not null && leftHz != _panFromHz) _panLeftHz = null;
    }

    public void ResetPan()
    {
        _panLeftHz = null;
        UpdateHost();
    }

    /// <summary>Holds the display where it is while the radio tunes to a spot.</summary>
    public void LatchDxViewport() => _latched = DisplayWindow();

    public void ReleaseDxViewport()
    {
        _latched = null;
        UpdateHost();
    }

    public void UpdateRxPassbandGeometry(long hz, long widthHz, long shiftHz, bool lowerSideband, bool centered)
    {
        if (_drag != Drag.Passband) _markerHz = hz;
        (_widthHz, _shiftHz, _lowerSideband, _centered) = (widthHz, shiftHz, lowerSideband, centered);
        UpdateHost();
        InvalidateVisual();
    }

    /// <summary>The theme's accent for the callout and spot labels, and a fresh paint.</summary>
    public void RefreshTheme()
    {
        var c = ReceiveFilterDisplay.PassbandColor;
        _accent = (uint)(c.A << 24 | c.R << 16 | c.G << 8 | c.B);
        _drawnSequence = -1;
        UpdateHost();
        InvalidateVisual();
    }

    public bool TryGetPassbandPixels(out double low, out double high, out double marker)
    {
        var window = DisplayWindow();
        var (left, width, _) = Passband();
        low = window.X(left, ActualWidth);
        high = window.X(left + width, ActualWidth);
        marker = window.X(_markerHz, ActualWidth);
        return window.SpanHz > 0 && _markerHz > 0 && ActualWidth > 0;
    }

    public bool TryGetSplitPassbandPixels(out double low, out double high)
    {
        var window = DisplayWindow();
        long split = SplitTxHz;
        long left = _centered ? split - _widthHz / 2 : _lowerSideband ? split - _widthHz : split;
        low = window.X(left, ActualWidth);
        high = window.X(left + _widthHz, ActualWidth);
        return window.SpanHz > 0 && split > 0 && ActualWidth > 0;
    }

    /// <summary>The scope's pixels: from the GPU's back buffer, or WPF's drawing of the control.</summary>
    public Task<(int Width, int Height, byte[] Pixels)> CaptureGpuPixels()
    {
        if (_host is not null) return _host.Capture();
        var dpi = VisualTreeHelper.GetDpi(this);
        int width = Math.Max(1, (int)Math.Ceiling(ActualWidth * dpi.DpiScaleX));
        int height = Math.Max(1, (int)Math.Ceiling(ActualHeight * dpi.DpiScaleY));
        var bitmap = new RenderTargetBitmap(width, height, dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
        bitmap.Render(this);
        var pixels = new byte[width * height * 4];
        bitmap.CopyPixels(pixels, width * 4, 0);
        return Task.FromResult((width, height, pixels));
    }

    // ---- GPU host ----

    internal void GpuFailed(Exception error)
    {
        GpuError = error.Message;
        ScopeGpuLog.Write($"GPU scope failed ({DiagnosticMode}), drawing through WPF: {error}");
        RetireHost();
        InvalidateVisual();
    }

    private void RetireHost()
    {
        if (_host is null) return;
        RemoveVisualChild(_host);
        _host.Dispose();
        _host = null;
        _drawnSequence = -1;
        InvalidateMeasure();
    }

    protected override int VisualChildrenCount => _host is null ? 0 : 1;

    protected override Visual GetVisualChild(int index) =>
        index == 0 && _host is not null ? _host : throw new ArgumentOutOfRangeException(nameof(index));

    protected override Size ArrangeOverride(Size finalSize)
    {
        _host?.Arrange(new Rect(finalSize));
        return finalSize;
    }

    // ---- Pointer, in DIPs from the control's top-left ----

    internal void PointerDown(double x, double y)
    {
        _dragWindow = DisplayWindow();
        _dragStartX = x;
        _pressedSpot = null;
        _passbandPanned = false;
        var (left, width, _) = Passband();
        double lowX = _dragWindow.X(left, ActualWidth), highX = _dragWindow.X(left + width, ActualWidth);
        bool split = TryGetSplitPassbandPixels(out double splitLowX, out double splitHighX);
        if (Math.Abs(y - SeamY) <= SeamGripDip) _drag = Drag.Seam;
        else
        {
            _pressedSpot = _overlays.FirstOrDefault(o => x >= o.Left && x <= o.Left + o.Width
                && y >= o.Top && y <= o.Top + o.Height)?.Spot;
            // The receive passband wins where the two passbands overlap.
            if (_pressedSpot is null && _markerHz > 0 && x >= lowX - SeamGripDip && x <= highX + SeamGripDip)
                (_drag, _dragStartHz) = (Drag.Passband, _markerHz);
            else if (_pressedSpot is null && split && x >= splitLowX - SeamGripDip && x <= splitHighX + SeamGripDip)
                (_drag, _dragStartHz) = (Drag.SplitTx, SplitTxHz);
            else (_drag, _dragStartHz) = (Drag.Pending, _dragWindow.LeftHz);
        }
        _dragHz = _dragStartHz;
    }

    internal void PointerMove(double x, double y)
    {
        long delta = _dragWindow.HzAt(x, ActualWidth) - _dragWindow.HzAt(_dragStartX, ActualWidth);
        switch (_drag)
        {
            case Drag.Seam:
                SpectrumSeam = Math.Clamp(y / Math.Max(1, ActualHeight), ScopeLayoutSetting.MinSeam, ScopeLayoutSetting.MaxSeam);
                return;
            case Drag.Pending when CanPan && _pressedSpot is null && Math.Abs(x - _dragStartX) > ClickSlopDip:
                _drag = Drag.Pan;
                _panFromHz = WinLeftHz;
                goto case Drag.Pan;
            case Drag.Pan:
                // The spectrum follows the pointer: dragging right brings lower frequencies in.
                _dragHz = _dragStartHz - delta;
                _panLeftHz = _dragHz;
                WindowPanned?.Invoke(_dragHz);
                break;
            case Drag.Passband:
                _dragHz = _dragStartHz + delta;
                var window = _dragWindow;
                // Past an edge the window comes along when the radio can pan; otherwise the
                // passband stops at the edge.
                if (_dragHz < window.LeftHz || _dragHz > window.LeftHz + window.SpanHz)
                {
                    if (CanPan && !KeepTunedCentred)
                    {
                        long left = _dragHz < window.LeftHz ? _dragHz : _dragHz - window.SpanHz;
                        _panLeftHz = left;
                        _panFromHz = WinLeftHz;
                        _passbandPanned = true;
                    }
                    else _dragHz = Math.Clamp(_dragHz, window.LeftHz, window.LeftHz + window.SpanHz);
                }
                if (!KeepTunedCentred) _markerHz = _dragHz;
                BandpassFrequencyDesired?.Invoke(_dragHz, false);
                break;
            case Drag.SplitTx:
                _dragHz = _dragStartHz + delta;
                SplitTxHz = _dragHz;
                break;
            default:
                return;
        }
        UpdateHost();
        InvalidateVisual();
    }

    internal void PointerUp(double x, double y)
    {
        var drag = _drag;
        _drag = Drag.None;
        switch (drag)
        {
            case Drag.Seam:
                SeamDragged?.Invoke((float)SpectrumSeam);
                break;
            case Drag.Pending when _pressedSpot is { } spot:
                DxSpotActivated?.Invoke(spot);
                break;
            case Drag.Pending when Math.Abs(x - _dragStartX) <= ClickSlopDip:
                FrequencyClicked?.Invoke(_dragWindow.HzAt(x, ActualWidth));
                break;
            case Drag.Passband when _passbandPanned && _panLeftHz is { } left:
                FrequencyAndWindowCommitted?.Invoke(_dragHz, left);
                break;
            case Drag.Passband:
                BandpassFrequencyDesired?.Invoke(_dragHz, true);
                break;
        }
        UpdateHost();
    }

    /// <summary>A drag cut short (capture lost) ends where it got to, without a click.</summary>
    internal void PointerCancel()
    {
        if (_drag is Drag.Passband or Drag.Seam) PointerUp(_dragStartX, SeamY);
        _drag = Drag.None;
    }

    internal void HoverMove(double x, double y)
    {
        (_hoverX, _hoverY) = (x, y);
        if (_host is null) Cursor = OverSeam ? Cursors.SizeNS : ScopeCrosshairCursor.Cursor;
        UpdateHost();
        if (_host is null) InvalidateVisual();
    }

    internal void HoverLeave()
    {
        if (_hoverX is null) return;
        (_hoverX, _hoverY) = (null, null);
        UpdateHost();
        if (_host is null) InvalidateVisual();
    }

    // ---- Render state ----

    private double SeamY => ActualHeight * Seam;

    private double Seam => _seam is > 0 and < 1 ? _seam : ScopeRenderState.DefaultSpectrumSeam;

    /// <summary>
    /// What the panel shows: a latched DX viewport first, then the tuned frequency centred, then a
    /// pan the radio has not taken up yet, and otherwise the radio's own window.
    /// </summary>
    private ScopeFrequencyTransform DisplayWindow()
    {
        if (_latched is { } latched) return latched;
        long span = _span > 0 ? _span : _sourceSpanHz;
        long left = _winLeft > 0 ? _winLeft : _sourceLeftHz;
        if (KeepTunedCentred && _markerHz > 0) left = _markerHz - span / 2;
        else if (_panLeftHz is { } pan) left = pan;
        return new ScopeFrequencyTransform(left, span);
    }

    /// <summary>
    /// The passband's left edge, width and shift as the renderer draws them: centred modes put the
    /// marker mid-passband, lower sideband at its right edge, others at its left edge. While
    /// transmitting, the transmit filter edges stand in.
    /// </summary>
    private (long Left, long Width, long Shift) Passband()
    {
        if (Transmitting && TxPassbandHighHz > TxPassbandLowHz)
        {
            long txWidth = TxPassbandHighHz - TxPassbandLowHz;
            long txLeft = _lowerSideband ? _markerHz - txWidth - TxPassbandLowHz : _markerHz + TxPassbandLowHz;
            return (txLeft, txWidth, TxPassbandLowHz);
        }
        long left = _centered ? _markerHz - _widthHz / 2 : _lowerSideband ? _markerHz - _widthHz : _markerHz;
        return (left + (_lowerSideband ? -_shiftHz : _shiftHz), _widthHz, _shiftHz);
    }

    private void UpdateHost()
    {
        var window = DisplayWindow();
        _overlays = DxScopeOverlaySetting.Enabled && DxSpots is { } spots && ActualWidth > 0
            ? DxScopeOverlayLayout.Place(spots, window.LeftHz, window.SpanHz, ActualWidth, DateTime.UtcNow)
            : [];
        if (_host is null) return;
        var (_, width, shift) = Passband();
        bool tx = Transmitting && TxPassbandHighHz > TxPassbandLowHz;
        _host.Update(new ScopeRenderState(
            window.LeftHz, window.SpanHz, _sourceLeftHz, _sourceSpanHz, _firstBin, _lastBin,
            _markerHz, width, shift, _lowerSideband, !tx && _centered, _levelLow, _levelHigh,
            ShowGrid, ShowAxis, ShowFill, ShowShadows, Contrast, Averaging, Peak,
            (float)VisualTreeHelper.GetDpi(this).PixelsPerDip, WaterfallSpeed, LevelDb, LayeredRenderer, CwZeroMarker,
            TunedFrequencyCalloutSetting.Enabled, _accent, _overlays, _accent,
            _hoverX is { } hx ? window.HzAt(hx, ActualWidth) : null, (float)(_hoverX ?? 0), (float)(_hoverY ?? 0),
            TxLevel, TxDrive, Transmitting, (float)Seam,
            _overlays.Count > 0 ? (float)_overlays.Max(o => o.Top + o.Height) : 0f,
            SplitTxHz, ScaleAtSeam, _txFrame));
    }

    private void Change<T>(ref T field, T value)
    {
        field = value;
        UpdateHost();
        InvalidateVisual();
    }

    // ---- WPF drawing, when there is no GPU host ----

    protected override void OnRender(DrawingContext dc)
    {
        UpdateHost();
        double width = ActualWidth, height = ActualHeight;
        if (_host is not null || width < 2 || height < 2) return;
        _wpfFrames++;
        var palette = SpectrumPaletteSetting.Palette;
        var window = DisplayWindow();
        double seamY = SeamY;
        double axisTop = ShowAxis ? (ScaleAtSeam ? seamY : height - ScopeD3DRenderer.AxisStripDip) : height;
        double waterfallBottom = ShowAxis && !ScaleAtSeam ? axisTop : height;
        dc.DrawRectangle(Brushes.Black, null, new Rect(0, 0, width, height));

        if (window.SpanHz > 0)
        {
            UpdateWaterfall(window, palette);
            if (_waterfall is not null)
                dc.DrawImage(_waterfall, new Rect(0, seamY, width, Math.Max(0, waterfallBottom - seamY)));
            if (_haveFrame) DrawTrace(dc, window, palette, width, seamY);
        }

        var ticks = FrequencyScale.Ticks(window.LeftHz, window.SpanHz, width, 85);
        if (ShowGrid)
        {
            foreach (var (position, _) in ticks)
                dc.DrawLine(SdrPalette.GridPen, new Point(position * width, 0), new Point(position * width, seamY));
            for (int i = 1; i < 4; i++)
                dc.DrawLine(SdrPalette.GridPen, new Point(0, seamY * i / 4), new Point(width, seamY * i / 4));
        }

        var accent = Color.FromArgb(0xFF, (byte)(_accent >> 16), (byte)(_accent >> 8), (byte)_accent);
        var (left, passbandWidth, _) = Passband();
        if (_markerHz > 0 && passbandWidth > 0)
        {
            double low = window.X(left, width), high = window.X(left + passbandWidth, width);
            dc.DrawRectangle(SdrPalette.Solid(Color.FromArgb(0x38, accent.R, accent.G, accent.B)), null,
                new Rect(low, 0, Math.Max(1, high - low), waterfallBottom));
            double marker = window.X(_markerHz, width);
            dc.DrawLine(SdrPalette.Pen(accent, 1), new Point(marker, 0), new Point(marker, waterfallBottom));
        }
        if (TryGetSplitPassbandPixels(out double splitLow, out double splitHigh))
            dc.DrawRectangle(null, SdrPalette.Pen(Color.FromArgb(0xC0, 0xF0, 0x3E, 0x2D), 1),
                new Rect(splitLow, 0, Math.Max(1, splitHigh - splitLow), seamY));
        dc.DrawLine(SdrPalette.Pen(Color.FromArgb(0x80, 0x60, 0x70, 0x78), 1), new Point(0, seamY), new Point(width, seamY));

        double dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        if (ShowAxis)
        {
            dc.DrawRectangle(Brushes.Black, null, new Rect(0, axisTop, width, ScopeD3DRenderer.AxisStripDip));
            foreach (var (position, label) in ticks)
                dc.DrawText(Text(label, Brushes.LightSlateGray, dpi),
                    new Point(Math.Clamp(position * width - 29, 0, Math.Max(0, width - 65)), axisTop));
        }
        foreach (var overlay in _overlays)
        {
            var box = new Rect(overlay.Left, overlay.Top, overlay.Width, overlay.Height);
            dc.PushOpacity(overlay.Opacity);
            dc.DrawLine(SdrPalette.Pen(accent, 1), new Point(overlay.FrequencyX, box.Bottom), new Point(overlay.FrequencyX, seamY * 0.95));
            dc.DrawRoundedRectangle(Brushes.Black, SdrPalette.Pen(accent, 0.75), box, 2, 2);
            dc.DrawText(Text(overlay.Spot.DxCall, Brushes.White, dpi), new Point(box.Left + 4, box.Top - 1));
            dc.Pop();
        }
        if (TunedFrequencyCalloutSetting.Enabled && _markerHz > 0)
            dc.DrawText(Text(TunedFrequencyCallout.FormatText(_markerHz), new SolidColorBrush(accent), dpi),
                new Point(Math.Clamp(window.X(_markerHz, width) + 14, 0, Math.Max(0, width - 90)), Math.Max(0, seamY - 18)));
        if (_hoverX is { } hoverX && _hoverY is { } hoverY)
            dc.DrawText(Text(TunedFrequencyCallout.FormatDigits(window.HzAt(hoverX, width)), Brushes.White, dpi),
                new Point(Math.Min(hoverX + 12, Math.Max(0, width - 70)), Math.Max(0, hoverY - 26)));
    }

    private static FormattedText Text(string text, Brush brush, double dpi) =>
        new(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, new Typeface("Consolas"), 10, brush, dpi);

    /// <summary>The averaged trace across the display window, over the transmit trace while transmitting.</summary>
    private void DrawTrace(DrawingContext dc, ScopeFrequencyTransform window, SpectrumPalette palette, double width, double seamY)
    {
        var source = new ScopeFrequencyTransform(_sourceLeftHz, _sourceSpanHz);
        double binsPerHz = (_lastBin - _firstBin) / (double)_sourceSpanHz;
        double binWidth = window.SpanHz / Math.Max(1, width) * binsPerHz;
        float range = Math.Max(0.01f, _levelHigh - _levelLow);
        double Y(float level) => seamY - Math.Clamp((level - _levelLow) / range, 0, 1) * (seamY - 2);
        var line = new StreamGeometry();
        var area = new StreamGeometry();
        using (var lines = line.Open())
        using (var fill = area.Open())
        {
            bool open = false;
            for (int x = 0; x <= (int)width; x++)
            {
                double position = _firstBin + (window.HzAt(x, width) - source.LeftHz) * binsPerHz;
                var bins = Transmitting && _txFrame is { } tx ? tx.Bins : _trace;
                float level = ScopeFrequencyTransform.Sample(bins, position, binWidth);
                if (float.IsNaN(level)) continue;
                var point = new Point(x, Y(level));
                if (!open)
                {
                    lines.BeginFigure(point, false, false);
                    fill.BeginFigure(new Point(x, seamY), true, true);
                    open = true;
                }
                else lines.LineTo(point, true, false);
                fill.LineTo(point, true, false);
            }
            if (open) fill.LineTo(new Point(width, seamY), true, false);
        }
        line.Freeze();
        area.Freeze();
        if (ShowFill || ThemeManager.UsesTsScope) dc.DrawGeometry(palette.FillBrush, null, area);
        if (ShowShadows && !ThemeManager.UsesTsScope) dc.DrawGeometry(null, palette.TraceGlowPen, line);
        dc.DrawGeometry(null, palette.TraceCorePen, line);
    }

    /// <summary>
    /// Brings the waterfall bitmap up to date with History: new rows scroll in at the top, and a
    /// changed window (or palette, level or contrast) repaints it from the history.
    /// </summary>
    private void UpdateWaterfall(ScopeFrequencyTransform window, SpectrumPalette palette)
    {
        const int columns = ScopeSignalProcessor.BinCount;
        _waterfall ??= new WriteableBitmap(columns, WaterfallRows, 96, 96, PixelFormats.Bgra32, null);
        if (_pixels.Length == 0) _pixels = new int[columns * WaterfallRows];
        long newest = History.Sequence;
        // -1 marks the picture stale: a new palette, level or contrast repaints every row.
        if (_drawnSequence < 0 || window != _drawnWindow || _drawnSequence > newest || newest - _drawnSequence > WaterfallRows)
        {
            Array.Clear(_pixels);
            _drawnSequence = Math.Max(0, newest - WaterfallRows);
            _drawnWindow = window;
        }
        if (_drawnSequence == newest) return;
        var now = DateTime.UtcNow;
        for (long sequence = _drawnSequence + 1; sequence <= newest; sequence++)
        {
            Array.Copy(_pixels, 0, _pixels, columns, columns * (WaterfallRows - 1));
            Array.Clear(_pixels, 0, columns);
            if (!History.CopyRow(sequence, _row, out var row) || row.SpanHz <= 0
                || now - row.Timestamp >= ScopeHistoryBuffer.VisibleAge) continue;
            var transform = ScopeDisplayTransform.Create(row.Statistics, LevelDb, Contrast);
            double binsPerHz = (row.LastBin - row.FirstBin) / (double)row.SpanHz;
            double binWidth = window.SpanHz / (double)(columns - 1) * binsPerHz;
            for (int column = 0; column < columns; column++)
            {
                double position = row.FirstBin + (window.HzAt(column, columns - 1) - row.LeftHz) * binsPerHz;
                float level = ScopeFrequencyTransform.Sample(_row, position, binWidth);
                if (!float.IsNaN(level))
                    _pixels[column] = unchecked((int)palette.Lut[(int)(transform.Apply(level) * 255)]);
            }
        }
        _drawnSequence = newest;
        _waterfall.WritePixels(new Int32Rect(0, 0, columns, WaterfallRows), _pixels, columns * 4, 0);
    }

    // ---- Demo ----

    /// <summary>
    /// A synthetic frame over the radio's window (14.000-14.100 MHz until one is known): a noise
    /// floor and stations on fixed kilohertz slots, so they stay put as the window moves, each
    /// fading slowly in and out.
    /// </summary>
    private ScopeFrameData DemoFrame()
    {
        long span = _span > 0 ? _span : 100_000;
        long left = _winLeft > 0 ? _winLeft : 14_000_000;
        var bins = new float[ScopeSignalProcessor.BinCount];
        double hzPerBin = (double)span / (bins.Length - 1);
        double seconds = Environment.TickCount64 / 1000.0;
        for (int i = 0; i < bins.Length; i++)
        {
            double hz = left + i * hzPerBin;
            float level = 0.22f + (float)_demoRandom.NextDouble() * 0.05f;
            long slot = (long)Math.Round(hz / 1000);
            for (long k = slot - 2; k <= slot + 2; k++)
            {
                uint hash = (uint)(k * 2654435761L >> 7);
                if (hash % 11 != 0) continue;
                double wide = hash % 3 == 0 ? 1200 : 150;
                double peak = 0.5 + 0.2 * Math.Sin(seconds * (0.3 + hash % 7 * 0.1) + k);
                double distance = (hz - (k * 1000 + (long)(hash % 400))) / wide;
                level = Math.Max(level, (float)(peak * Math.Exp(-distance * distance)));
            }
            bins[i] = Math.Min(1f, level);
        }
        return new ScopeFrameData(left + span / 2, span, left, 0, bins.Length - 1, bins, Transmitting);
    }
}
