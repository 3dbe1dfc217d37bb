/*
 * Draws a live audio view in a WPF element, either an oscilloscope trace or a segmented AF
 * spectrum, from samples read out of an AudioVisualSource. While the element is loaded, the
 * per-frame Rendering event drives Refresh, which asks for a redraw at most once every 15 ms;
 * OnRender then picks a mode from Spectrum. Both modes read the newest audio into the shared
 * _samples buffer. The oscilloscope keeps an auto-range envelope in _range, and the spectrum keeps
 * smoothed FFT powers and per-column bar levels. Assigning a different Source clears that history
 * so the new source starts from silence.
 */
using System.Diagnostics;
using System.Globalization;
using NAudio.Dsp;
using FT710Remote.Audio;
using FT710Remote.Scope.Meters;
using FT710Remote.Themes;
using Media = System.Windows.Media;

namespace FT710Remote.Scope;

using Windows = System.Windows;

public sealed class AudioDisplay : Windows.FrameworkElement
{
    private AudioVisualSource? _source;
    /// <summary>
    /// The default is stored directly; only values assigned through TimeMs pass through
    /// ClampTimeMs.
    /// </summary>
    private double _timeMs = 20;
    private double _verticalSensitivity = 1;
    /// <summary>
    /// Environment.TickCount64 value of the last redraw that Refresh requested.
    /// </summary>
    private long _lastFrame;
    /// <summary>
    /// Both renderers read from the tail of this buffer, so the newest sample is taken to be the
    /// last element.
    /// </summary>
    private readonly float[] _samples = new float[131_072];
    /// <summary>
    /// _range is the tracked signal envelope; a _rangeStamp of 0 means the next frame restarts
    /// tracking from zero.
    /// </summary>
    private double _range;
    private long _rangeStamp;
    /// <summary>
    /// 2048 points is 2^11, which matches the exponent passed to FastFourierTransform.FFT.
    /// </summary>
    private readonly Complex[] _fft = new Complex[2048];
    /// <summary>
    /// Half the FFT length: only bins up to the Nyquist frequency are kept and smoothed.
    /// </summary>
    private readonly float[] _powers = new float[1024];
    /// <summary>
    /// Per-column bar state, rebuilt whenever the column count changes; a _barStamp of 0 makes the
    /// next frame snap the bars to the current levels.
    /// </summary>
    private double[] _barLevel = [];
    private int[] _barLit = [];
    private long _barStamp;
    private Media.Effects.Effect? _darkEffect;

    public AudioVisualSource? Source
    {
        get => _source;
        set
        {
            // Assigning the same source again keeps the buffers, so the trace and range history
            // are not wiped.
            if (ReferenceEquals(_source, value)) return;
            _source = value;
            Array.Clear(_samples);
            Array.Clear(_powers);
            _range = 0;
            _rangeStamp = 0;
            InvalidateVisual();
        }
    }
    public bool Transmitting { get; set; }
    public bool Spectrum { get; set; }

    public double RangeHz { get; set; } = 4_000;

    public double TimeMs
    {
        get => _timeMs;
        set
        {
            _timeMs = OscilloscopeDisplayMath.ClampTimeMs(value);
            InvalidateVisual();
        }
    }

    public double VerticalSensitivity
    {
        get => _verticalSensitivity;
        set
        {
            _verticalSensitivity = OscilloscopeDisplayMath.ClampSensitivity(value);
            InvalidateVisual();
        }
    }

    public AudioDisplay()
    {
        Loaded += (_, _) =>
        {
            // Removing the handler before adding it keeps a repeated Loaded event from subscribing
            // twice.
            Media.CompositionTarget.Rendering -= Refresh;
            Media.CompositionTarget.Rendering += Refresh;
        };
        // CompositionTarget.Rendering is a static event, so the handler must be removed to stop
        // redrawing and let the element be released.
        Unloaded += (_, _) => Media.CompositionTarget.Rendering -= Refresh;
        SizeChanged += (_, _) => UpdateEffect();
        // If the shader effect cannot be created, the display runs without it.
        try { Effect = new AudioGlowEffect(); }
        catch { Effect = null; }
        MinHeight = 100;
    }

    private void Refresh(object? sender, EventArgs e)
    {
        long now = Environment.TickCount64;
        // Hidden elements skip redraws, and any frame within 15 ms of the last one is dropped.
        if (!IsVisible || now - _lastFrame < 15) return;
        _lastFrame = now;
        InvalidateVisual();
    }

    private void UpdateEffect()
    {
        if (Effect is AudioGlowEffect glow && ActualWidth > 50 && ActualHeight > 45)
        {
            // Step is one pixel in 0..1 effect coordinates; Start and End convert the plot margins
            // (8 left, 25 top, 10 right, 20 bottom) into the same space.
            glow.Step = new Windows.Point(1 / ActualWidth, 1 / ActualHeight);
            glow.Spectrum = Spectrum ? 1 : 0;
            glow.Start = new Windows.Point(8 / ActualWidth, 25 / ActualHeight);
            glow.End = new Windows.Point((ActualWidth - 10) / ActualWidth, (ActualHeight - 20) / ActualHeight);
        }
    }

    private void Text(Media.DrawingContext context, string text, Windows.Point point, Media.Brush brush) =>
        context.DrawText(new Media.FormattedText(
            text,
            CultureInfo.InvariantCulture,
            Windows.FlowDirection.LeftToRight,
            new Media.Typeface("Segoe UI"),
            10,
            brush,
            Media.VisualTreeHelper.GetDpi(this).PixelsPerDip), point);

    protected override void OnRender(Media.DrawingContext dc)
    {
        _source?.RecordDisplayFrame(Spectrum);
        bool light = ThemeManager.IsLight;
        if (Effect is not null)
        {
            _darkEffect = Effect;
            Effect = null;
        }
        var meter = MeterPalette.For(ThemeManager.Index);
        // The half-pixel inset puts the 1-pixel border on pixel centres, and Math.Max stops a tiny
        // element from giving a negative size.
        dc.DrawRoundedRectangle(meter.GlowBg, meter.GlowBorder, new Windows.Rect(.5, .5, Math.Max(0, ActualWidth - 1), Math.Max(0, ActualHeight - 1)), 3, 3);
        // The sheen covers the top 45% of the panel and is drawn only with the layered renderer on
        // non-light themes.
        if (RenderFrameRateSetting.LayeredRenderer && !light)
            dc.DrawRoundedRectangle(meter.GlowDepthSheen, null, new Windows.Rect(1, 1, Math.Max(0, ActualWidth - 2), Math.Max(1, ActualHeight * .45)), 3, 3);
        if (Spectrum)
            RenderSpectrum(dc, light);
        else
            RenderOscilloscope(dc, light);
    }

    private void RenderOscilloscope(Media.DrawingContext dc, bool light)
    {
        // Plot margins: the height leaves 25 above for the title and 20 below for the labels.
        double left = 8, top = 25;
        double width = Math.Max(1, ActualWidth - 18);
        double height = Math.Max(1, ActualHeight - 45);
        var amber = (Media.Brush)(TryFindResource("Cyan") ?? Media.Brushes.Cyan);
        var muted = (Media.Brush)(TryFindResource("Muted") ?? Media.Brushes.Gray);
        double fullScale;
        double half;
        double scale = Media.VisualTreeHelper.GetDpi(this).PixelsPerDip;
        if (scale <= 0) scale = 1;
        // The centre line is snapped so it lands on a single device pixel.
        double midY = Snap(top + height / 2);
        // Round to a device-pixel boundary without changing the centre scale line.
        double Snap(double value) => (Math.Floor(value * scale) + .5) / scale;
        // The local Y reads fullScale and half, which are assigned further down; it must not be
        // called before both have values.
        double Y(double sample) => midY - sample / fullScale * half;

        Text(dc, "OSCILLOSCOPE", new Windows.Point(8, 5), amber);
        Text(dc, Transmitting ? "PC TX" : "USB RX", new Windows.Point(Math.Max(8, ActualWidth - 52), 5), muted);
        Text(dc, OscilloscopeDisplayMath.TimePerDivisionLabel(TimeMs), new Windows.Point(left, top + height + 3), muted);
        // The request is sized for the time base; 48 kHz is assumed when there is no source.
        int available = Source?.ReadLatest(_samples,
            OscilloscopeDisplayMath.RequiredHistorySamples(Source?.SampleRate ?? 48_000, TimeMs)) ?? 0;
        if (available == 0)
        {
            // Clearing the stamp makes the range restart from zero once audio resumes.
            _rangeStamp = 0;
            Text(dc, Transmitting ? "NO TX AUDIO" : "NO RX AUDIO", new Windows.Point(left + 8, top + 8), muted);
            return;
        }
        // Capping the window at half the buffer keeps searchStart non-negative. For example,
        // window 960 gives searchStart 129152 and anchorStart 130112.
        int window = OscilloscopeDisplayMath.WindowSamples(available, TimeMs, _samples.Length / 2);
        int searchStart = _samples.Length - 2 * window;
        int anchorStart = _samples.Length - window;

        // The peak covers the whole trigger search region, which is twice the window.
        double peak = 0;
        for (int i = searchStart; i < _samples.Length; i++)
        {
            double level = Math.Abs(_samples[i]);
            if (level > peak) peak = level;
        }

        long stamp = Stopwatch.GetTimestamp();
        // The first frame after a reset assumes 1/60 s; later frames use the real elapsed time,
        // clamped to 1–250 ms so a stall cannot make the envelope jump.
        double elapsed = _rangeStamp == 0
            ? 1d / 60
            : Math.Clamp((stamp - _rangeStamp) / (double)Stopwatch.Frequency, .001, .25);
        _range = OscilloscopeDisplayMath.TrackRange(_rangeStamp == 0 ? 0 : _range, peak, elapsed);
        _rangeStamp = stamp;
        fullScale = OscilloscopeDisplayMath.FullScale(_range, VerticalSensitivity);

        // The trigger is searched between searchStart and anchorStart with a threshold of 10% of
        // the tracked range. NaN means none was found, and the newest window is then shown
        // untriggered as AUTO.
        double anchor = OscilloscopeDisplayMath.FindTrigger(_samples, searchStart,
            anchorStart, _range * .1);
        bool triggered = !double.IsNaN(anchor);
        if (!triggered) anchor = anchorStart;
        string status = OscilloscopeDisplayMath.Dbfs(fullScale).ToString("0", CultureInfo.InvariantCulture) +
            " dBFS full scale";
        var mode = new Media.FormattedText(
            triggered ? "TRIG ↑ 0" : "AUTO", CultureInfo.InvariantCulture,
            Windows.FlowDirection.LeftToRight, new Media.Typeface("Segoe UI"), 10, muted, scale);
        dc.DrawText(mode, new Windows.Point(left + width - mode.Width, top + height + 3));
        Text(dc, status, new Windows.Point(Snap(left + width * .3), top + height + 3), muted);
        half = height / 2;

        // The width is measured in device pixels, so the choice of drawing path depends on the
        // real pixel density.
        int visualWidth = Math.Max(2, (int)Math.Round(width * scale));
        // Samples per device pixel. For example, window 960 over 400 device pixels gives about
        // 2.4, which selects the min/max path.
        double step = (window - 1) / (double)visualWidth;
        var figure = new Media.StreamGeometry();
        using (var context = figure.Open())
        {
            // At 1.5 samples per pixel or fewer, every sample becomes a polyline vertex. The x
            // offset is measured from the fractional anchor, so a sub-sample trigger stays
            // aligned.
            if (step <= 1.5)
            {
                // The end index is clamped to the last element because the anchor can sit close to
                // the buffer tail.
                int start = (int)Math.Floor(anchor), end = Math.Min(_samples.Length - 1, (int)Math.Ceiling(anchor + window - 1));
                for (int i = start; i <= end; i++)
                {
                    var point = new Windows.Point(left + (i - anchor) / (window - 1) * width,
                        Y(_samples[i]));
                    if (i == start) context.BeginFigure(point, false, false);
                    else context.LineTo(point, true, true);
                }
            }
            else
            {
                // Denser data draws one vertical stroke per device pixel, from the minimum to the
                // maximum of its samples, joined to the previous stroke.
                bool open = false;
                for (int pixel = 0; pixel < visualWidth; pixel++)
                {
                    int start = (int)Math.Floor(anchor + pixel * step);
                    // The +1 lets neighbouring pixel ranges share a boundary sample, so a fast
                    // edge cannot slip between two columns.
                    int end = Math.Min(_samples.Length, (int)Math.Floor(anchor + (pixel + 1) * step) + 1);
                    float low = float.MaxValue, high = float.MinValue;
                    int lowIndex = start, highIndex = start;
                    for (int j = start; j < end; j++)
                    {
                        float value = _samples[j];
                        if (value < low) { low = value; lowIndex = j; }
                        if (value > high) { high = value; highIndex = j; }
                    }
                    // A pixel whose range holds no samples adds no point.
                    if (low == float.MaxValue) continue;
                    double x = left + (pixel + .5) * width / visualWidth;
                    // The stroke's extremes are ordered by which one occurred first, so the line
                    // from the previous pixel joins the earlier extreme.
                    var topPoint = new Windows.Point(x, Y(highIndex < lowIndex ? high : low));
                    var bottomPoint = new Windows.Point(x, Y(highIndex < lowIndex ? low : high));
                    if (!open) { context.BeginFigure(topPoint, false, false); open = true; }
                    else context.LineTo(topPoint, true, true);
                    context.LineTo(bottomPoint, true, true);
                }
            }
        }
        figure.Freeze();
        // The pen width is rounded to whole device pixels, with at least one, then converted back
        // to device-independent units.
        var pen = new Media.Pen((Media.Brush)(TryFindResource("SliderFill") ?? amber), Math.Max(1, Math.Round(1.25 * scale)) / scale)
        {
            LineJoin = Media.PenLineJoin.Round
        };
        if (pen.CanFreeze) pen.Freeze();
        // Clipping keeps samples beyond full scale inside the plot rectangle.
        dc.PushClip(new Media.RectangleGeometry(new Windows.Rect(left, top, width, height)));
        dc.DrawGeometry(null, pen, figure);
        dc.Pop();
    }

    private void RenderSpectrum(Media.DrawingContext dc, bool light)
    {
        // The wider left margin leaves room for the dB labels.
        double left = 34, top = 25;
        double width = Math.Max(1, ActualWidth - left - 12);
        double height = Math.Max(1, ActualHeight - 45);
        var amber = (Media.Brush)(TryFindResource("Cyan") ?? Media.Brushes.Cyan);
        var muted = (Media.Brush)(TryFindResource("Muted") ?? Media.Brushes.Gray);

        int got = Source?.ReadLatest(_samples, _fft.Length) ?? 0;
        // The span is capped at the Nyquist frequency only while audio is present. For example,
        // 4000 Hz at 48 kHz stays 4000.
        double range = Math.Min(RangeHz, got > 0 ? (Source?.SampleRate ?? 48_000) / 2d : RangeHz);

        Text(dc, "AF-FFT", new Windows.Point(8, 5), amber);
        Text(dc, "dBFS", new Windows.Point(Math.Max(8, ActualWidth - 52), 5), muted);
        // Five grid labels, from 0 down to -80 in steps of 20.
        for (int step = 0; step <= 4; step++)
        {
            double y = Math.Round(top + height * step / 4) + .5;
            Text(dc, AfSpectrumDisplayMath.LevelLabel(step * -80d / 4), new Windows.Point(4, y - 7), muted);
        }
        // One tick per 500 Hz, so a 4000 Hz span gives 8 intervals; the count is never below 1.
        int intervals = (int)Math.Round(range / 500);
        if (intervals < 1) intervals = 1;
        for (int i = 0; i <= intervals; i++)
        {
            double x = Math.Round(left + width * i / intervals) + .5;
            // Below 420 wide, only even ticks and the last tick get a caption, so labels do not
            // overlap.
            if (width >= 420 || i % 2 == 0 || i == intervals)
            {
                string caption = AfSpectrumDisplayMath.FrequencyLabel(range * i / intervals, i == intervals);
                // The last caption is pulled left and kept inside the element.
                double labelLeft = i == intervals ? Math.Min(x - 18, ActualWidth - 34)
                                 : i == 0 ? x - 3
                                 : x - 10;
                Text(dc, caption, new Windows.Point(labelLeft, top + height + 3), muted);
            }
        }

        if (got == 0)
        {
            Text(dc, Transmitting ? "NO TX AUDIO" : "NO RX AUDIO", new Windows.Point(left + 8, top + 8), muted);
            // Resetting the stamp makes the bars snap to level when audio returns.
            _barStamp = 0;
            return;
        }

        for (int n = 0; n < _fft.Length; n++)
        {
            // The newest 2048 samples are Hann-windowed into the real part, with the imaginary
            // part zeroed.
            _fft[n].X = (float)(_samples[_samples.Length - _fft.Length + n] * FastFourierTransform.HannWindow(n, _fft.Length));
            _fft[n].Y = 0;
        }
        FastFourierTransform.FFT(true, 11, _fft);
        for (int i = 0; i < _powers.Length; i++)
        {
            float power16 = (_fft[i].X * _fft[i].X + _fft[i].Y * _fft[i].Y) * 16f;
            // Power rises at 0.55 and falls at 0.18 of the gap each frame. For example, a step
            // from 0 to 1 reads 0.55 after one frame.
            _powers[i] += (power16 - _powers[i]) * (power16 > _powers[i] ? .55f : .18f);
        }
        int columns = AfSpectrumDisplayMath.ColumnCount(width);
        int rows = AfSpectrumDisplayMath.RowCount(height);
        // The column count only changes on a geometry switch; reset before the time stamp is taken.
        if (_barLevel.Length != columns)
        {
            // New arrays start at zero and the stamp is cleared, so the next step snaps them.
            _barLevel = new double[columns];
            _barLit = new int[columns];
            _barStamp = 0;
        }
        // Advance the bar envelopes from elapsed time, not from the number of frames drawn.
        long spectrumStamp = Stopwatch.GetTimestamp();
        // The first frame after a reset assumes 1/60 s; otherwise the real interval is clamped to
        // 2–100 ms.
        double spectrumStep = _barStamp == 0
            ? 1d / 60
            : Math.Clamp((spectrumStamp - _barStamp) / (double)Stopwatch.Frequency, .002, .1);
        bool spectrumReset = _barStamp == 0;
        _barStamp = spectrumStamp;
        // FFT bins that fall in each column. For example, 4000 Hz × 2048 / 48000 is about 170.7
        // bins, or about 4.27 per column with 40 columns.
        double binsPerColumn = range * _fft.Length / (Source?.SampleRate ?? 48_000) / columns;
        for (int i = 0; i < columns; i++)
        {
            double magnitude = AfSpectrumDisplayMath.ColumnMagnitude(_powers, i * binsPerColumn, (i + 1) * binsPerColumn);
            // The 1e-6 floor keeps Log10 finite, bounding the input at -120 dB.
            double level = AfSpectrumDisplayMath.Normalise(20 * Math.Log10(Math.Max(1e-6, magnitude)));
            // After a reset, bars take the new level directly instead of easing toward it.
            _barLevel[i] = spectrumReset ? level : AfSpectrumDisplayMath.Envelope(_barLevel[i], level, spectrumStep);
            _barLit[i] = AfSpectrumDisplayMath.LitSegments(_barLit[i], _barLevel[i] * rows, rows);
        }
        double dpi = Media.VisualTreeHelper.GetDpi(this).PixelsPerDip;
        if (dpi <= 0) dpi = 1;
        double pitch = width / columns;
        // Gaps are 22% of the pitch, rounded to device pixels with a minimum of 1.
        double gap = Math.Max(1, Math.Round(pitch * .22 * dpi) / dpi);
        double bar = Math.Max(1, pitch - gap);
        double rowPitch = height / rows;
        double rowGap = Math.Max(1, Math.Round(rowPitch * .3 * dpi) / dpi);
        double rowBar = Math.Max(1, rowPitch - rowGap);
        var spectrum = new Media.StreamGeometry { FillRule = Media.FillRule.Nonzero };
        using (var context = spectrum.Open())
            for (int i = 0; i < columns; i++)
            {
                double x = Math.Round((left + gap * .5 + i * pitch) * dpi) / dpi;
                double right = Math.Round((x + bar) * dpi) / dpi;
                for (int step = 0; step < _barLit[i]; step++)
                {
                    // Segment 0 sits at the bottom and each lit segment stacks one row pitch
                    // higher as its own closed rectangle, with edges snapped to device pixels.
                    double y = Math.Round((top + height - step * rowPitch - rowGap * .5) * dpi) / dpi;
                    double upper = Math.Round((y - rowBar) * dpi) / dpi;
                    context.BeginFigure(new Windows.Point(x, upper), true, true);
                    context.LineTo(new Windows.Point(right, upper), false, false);
                    context.LineTo(new Windows.Point(right, y), false, false);
                    context.LineTo(new Windows.Point(x, y), false, false);
                }
            }
        spectrum.Freeze();
        dc.DrawGeometry((Media.Brush)(TryFindResource("SliderFill") ?? amber), null, spectrum);
    }
}
