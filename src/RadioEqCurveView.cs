using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using FT710Remote.Audio;
using FT710Remote.ViewModels;
using NAudio.Dsp;

namespace FT710Remote;

/// <summary>
/// The radio's MIC EQ as one picture: a frequency and level grid over a
/// live spectrum of the PC mic. The response curve of whichever bank is
/// shaping the audio is drawn on top. Each bank holds three peaking biquads,
/// each with Q = 4*0.2^(BWTH/10). The shaded bands lie outside the TX
/// passband.
/// </summary>
public sealed class RadioEqCurveView : FrameworkElement
{
    /// <summary>
    /// Frequency axis is logarithmic, so MinHz must stay above zero. With a 225:1 span, 1 kHz lands
    /// at ln(50)/ln(225) ≈ 0.72 of the width.
    /// </summary>
    private const double MinHz = 20, MaxHz = 4500;
    /// <summary>
    /// A 42 dB span. Y(0) sits at 18/42 ≈ 0.43 of the height, and the 6 dB grid gives eight lines.
    /// </summary>
    private const double MinDb = -24, MaxDb = 18;
    /// <summary>
    /// Rate the EQ curves are designed at. It is separate from the live tap rate held in _rate.
    /// </summary>
    private const double SampleRate = 48000;

    /// <summary>
    /// Bandwidth grows with BWTH: Q falls from 4 at 0 to 0.8 at 10.
    /// </summary>
    public const bool WiderWithHigherBwth = true;

    /// <summary>
    /// Spectrum scale in dB full scale. SpectrumPath assumes the top is exactly 0.
    /// </summary>
    private const double SpecMinDb = -96, SpecMaxDb = 0;

    private MainViewModel? _vm;
    private readonly DispatcherTimer _timer;

    /// <summary>
    /// One time-domain frame and its FFT bins. The spectrum only exists
    /// while the PC mic feeds the radio: a mic plugged into the radio never
    /// enters the PC, so live-looking numbers there would be fake.
    /// Everything here is allocated once: this redraws at 20 Hz.
    /// </summary>
    private readonly float[] _tap = new float[4096];

    /// <summary>
    /// Length 4096 = 2^12 must match the exponent 12 passed to the FFT.
    /// </summary>
    private readonly Complex[] _fft = new Complex[4096];
    /// <summary>
    /// Hann window, built once in the constructor.
    /// </summary>
    private readonly float[] _window = new float[4096];
    private float[]? _bins;
    private long _lastBlocks;
    private int _rate = 48000;
    /// <summary>
    /// Starting at 99 keeps Live false until the first new block arrives. The cap stops it counting
    /// forever.
    /// </summary>
    private int _idleTicks = 99;

    /// <summary>
    /// True while telemetry blocks arrived within the last ten ticks (half a second).
    /// </summary>
    public bool Live => _idleTicks < 10;

    /// <summary>Per-column level of the input, with fast attack and slow release.</summary>
    private double[]? _shownIn;

    /// <summary>What comes through the radio: the input with the wanted bank's curve on it.</summary>
    private double[]? _shownOut;

    public RadioEqCurveView()
    {
        for (var i = 0; i < _window.Length; i++)
            _window[i] = (float)(0.5 - 0.5 * Math.Cos(2 * Math.PI * i / (_window.Length - 1)));
        // 50 ms gives 20 frames per second.
        _timer = new DispatcherTimer(TimeSpan.FromMilliseconds(50), DispatcherPriority.Render, (_, _) => Tick(), Dispatcher);
        // This timer constructor starts the timer, so it is stopped until the element becomes
        // visible.
        _timer.Stop();
        IsVisibleChanged += (_, _) => { if (IsVisible) _timer.Start(); else _timer.Stop(); };
        Unloaded += (_, _) => _timer.Stop();
        DataContextChanged += (_, e) =>
        {
            // Unhook the old view model before hooking the new one, so handlers never pile up or
            // keep the old one alive.
            if (_vm is not null) Watch(_vm, false);
            _vm = e.NewValue as MainViewModel;
            if (_vm is not null) Watch(_vm, true);
            InvalidateVisual();
        };
    }

    /// <summary>
    /// Calls must pair on/off for the same instance, or handlers leak.
    /// </summary>
    private void Watch(MainViewModel vm, bool on)
    {
        // The bands of both banks, the processor level and the view model's
        // own switches all reshape the picture.
        foreach (var b in new INotifyPropertyChanged[] { vm, vm.Eq1, vm.Eq2, vm.Eq3, vm.Eq4, vm.Eq5, vm.Eq6, vm.ProcLevel })
        {
            if (on) b.PropertyChanged += Changed;
            else b.PropertyChanged -= Changed;
        }
    }

    private void Changed(object sender, PropertyChangedEventArgs e)
    {
        // Every property change on the view model lands here; only these reshape the picture. Band
        // and processor events always pass.
        if (sender is MainViewModel && e.PropertyName is not (nameof(MainViewModel.MicEqOn)
            or nameof(MainViewModel.TxBpfIndex) or nameof(MainViewModel.TxBpfOptions)
            or nameof(MainViewModel.CurrentMode) or nameof(MainViewModel.IsConnected))) return;
        // VM events can land off the UI thread (CAT report callbacks); a
        // worker thread does not own this visual, so route there first.
        if (Dispatcher.CheckAccess()) InvalidateVisual();
        else Dispatcher.BeginInvoke(InvalidateVisual);
    }

    private void Tick()
    {
        var t = TxVoiceChainSettings.Shared.Telemetry;
        var blocks = t.Blocks;
        // Liveness comes only from the block counter moving between ticks.
        _idleTicks = blocks != _lastBlocks ? 0 : Math.Min(_idleTicks + 1, 99);
        _lastBlocks = blocks;
        if (Live && t.SampleRate > 0)
        {
            t.CopyLatest(_tap);
            _rate = t.SampleRate;
            // Real input gives a mirrored spectrum, so only 2048 bins are kept.
            _bins ??= new float[_tap.Length / 2];
            var amp = 0.0;
            for (var i = 0; i < _tap.Length; i++)
            {
                _fft[i].X = _tap[i] * _window[i];
                _fft[i].Y = 0;
                // Window sum, about 2047.5 for Hann over 4096.
                amp += _window[i];
            }
            FastFourierTransform.FFT(true, 12, _fft);
            // NAudio's forward FFT divides by N. So N undoes that, 1/amp undoes the window loss,
            // and 2 folds in the mirrored half: 8192/2047.5 ≈ 4.0.
            var scale = 2.0 * _tap.Length / amp;
            for (var i = 0; i < _bins.Length; i++)
            {
                var m = Math.Sqrt(_fft[i].X * _fft[i].X + _fft[i].Y * _fft[i].Y) * scale;
                // Floor avoids log of zero. The -180 dB result is clamped to -96 when drawn.
                _bins[i] = (float)(20 * Math.Log10(Math.Max(m, 1e-9)));
            }
        }
        else _bins = null;
        // Redraw even when idle, so the decay keeps running.
        InvalidateVisual();
    }

    /// <summary>Feeds a synthetic spectrum so a test can check the live red line fits it.</summary>
    internal void SetSpectrumForTests(float[] binsDb, int rate)
    {
        _bins = binsDb;
        _rate = rate;
        // Zero makes Live true until the next Tick reads the telemetry.
        _idleTicks = 0;
    }

    /// <summary>
    /// Which bank is shaping the audio now: true for the processor bank,
    /// false for the MIC EQ bank, or null when MIC EQ is off and neither
    /// bank has any effect.
    /// </summary>
    public static bool? ActiveSet(MainViewModel vm)
        => ActiveSet(vm.ProcLevel.Value > 0, vm.MicEqOn);

    /// <summary>
    /// The processor only chooses the bank while MIC EQ is on.
    /// </summary>
    public static bool? ActiveSet(bool processorOn, bool micEqOn)
        => micEqOn ? processorOn : null;

    /// <summary>Peak Q for a band width setting: 4 at 0, falling to 0.8 at 10.</summary>
    public static double QFor(int bwth) => 4.0 * Math.Pow(0.2, Math.Clamp(bwth, 0, 10) / 10.0);

    /// <summary>Centre frequency of a band, or null for the dash of an empty row.</summary>
    public static double? CentreHz(EqBandViewModel band)
        => band.FreqIdx == 0 ? null : double.Parse(
            band.FreqText.Replace(" Hz", ""), CultureInfo.InvariantCulture);

    /// <summary>Summed response of the bands at one frequency.</summary>
    public static double ResponseDb(IEnumerable<EqBandViewModel> bands, double hz)
    {
        double total = 0;
        foreach (var band in bands)
        {
            var centre = CentreHz(band);
            // Empty rows have no centre. Zero gain gives exactly 0 dB, so skipping those only
            // saves work.
            if (centre is not null && band.Level != 0)
                total += PeakingDb(centre.Value, band.Level, QFor(band.Bwth), hz);
        }
        return total;
    }

    /// <summary>
    /// Peaking biquad magnitude at hz, in dB. At hz = f0 it returns gainDb.
    /// </summary>
    private static double PeakingDb(double f0, double gainDb, double q, double hz)
    {
        // Square root of linear gain: +6 dB gives a ≈ 1.413.
        var a = Math.Pow(10, gainDb / 40);
        var w0 = 2 * Math.PI * f0 / SampleRate;
        // Q from QFor: BWTH 5 gives 4·0.2^0.5 ≈ 1.79.
        var alpha = Math.Sin(w0) / (2 * q);
        var cos = Math.Cos(w0);
        var b0 = 1 + alpha * a;
        var b1 = -2 * cos;
        var b2 = 1 - alpha * a;
        var a0 = 1 + alpha / a;
        var a1 = -2 * cos;
        var a2 = 1 - alpha / a;
        // Evaluated at the fixed 48 kHz, not the tap rate.
        var w2 = 2 * Math.PI * hz / SampleRate;
        var c1 = Math.Cos(w2);
        var s1 = Math.Sin(w2);
        var c2 = Math.Cos(2 * w2);
        var s2 = Math.Sin(2 * w2);
        var nr = b0 + b1 * c1 + b2 * c2;
        var ni = -(b1 * s1 + b2 * s2);
        var dr = a0 + a1 * c1 + a2 * c2;
        var di = -(a1 * s1 + a2 * s2);
        // Power ratio, so 10·log10 equals 20·log10 of the magnitude.
        return 10 * Math.Log10((nr * nr + ni * ni) / (dr * dr + di * di));
    }

    /// <summary>Pixel mapping: log frequency across, linear dB down.</summary>
    private static double X(double hz, double w) => w * Math.Log(hz / MinHz) / Math.Log(MaxHz / MinHz);
    /// <summary>
    /// Inverse of X.
    /// </summary>
    private static double Hz(double x, double w) => MinHz * Math.Pow(MaxHz / MinHz, x / w);
    private static double Y(double db, double h) => h * (MaxDb - db) / (MaxDb - MinDb);

    protected override void OnRender(DrawingContext dc)
    {
        var w = ActualWidth; var h = ActualHeight;
        if (w < 20 || h < 20) return;

        var grid = TryFindBrush("Muted", Brushes.Gray);
        var live = TryFindBrush("WsBlue", TryFindBrush("Cyan", Brushes.DeepSkyBlue));
        var exclusion = TryFindBrush("WsRed", TryFindBrush("Red", Brushes.OrangeRed));
        var guide = new Pen(TryFindBrush("Border1", Brushes.DimGray), 1) { DashStyle = DashStyles.Dot };

        // Text is laid out at this element's DPI.
        var dip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        // A transparent fill makes the whole area hit-testable, not just the strokes.
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, w, h));

        // Outside the TX passband: whatever the mic puts there never gets
        // out, however bright the mic is.
        if (_vm?.TxPassbandEdgesHz is { } edges)
        {
            var (loHz, hiHz) = edges;
            var shade = new SolidColorBrush(Color.FromArgb(46, 0, 0, 0));
            // Edges outside 20–4500 Hz map off-screen. Rect throws on negative width, hence the
            // Max(0, …).
            var xLo = X(loHz, w); var xHi = X(hiHz, w);
            dc.DrawRectangle(shade, null, new Rect(0, 0, Math.Max(0, xLo), h));
            dc.DrawRectangle(shade, null, new Rect(xHi, 0, Math.Max(0, w - xHi), h));
            var edge = new Pen(exclusion, 1.5) { DashStyle = DashStyles.Dash };
            dc.DrawLine(edge, new Point(xLo, 0), new Point(xLo, h));
            dc.DrawLine(edge, new Point(xHi, 0), new Point(xHi, h));
            Label($"TX {loHz}–{hiHz} Hz", xHi, 34, exclusion, right: true);
        }

        foreach (var f in new[] { 50, 100, 200, 500, 1000, 2000, 3000, 4000 })
        {
            var x = X(f, w);
            dc.DrawLine(guide, new Point(x, 0), new Point(x, h));
            // Labels near the right edge are right-aligned so they are not clipped.
            Label(f >= 1000 ? $"{f / 1000}k" : $"{f}", x, h - 14, grid, right: x > w - 24);
        }
        for (var db = MinDb; db <= MaxDb; db += 6)
        {
            var y = Y(db, h);
            dc.DrawLine(db == 0 ? new Pen(grid, 1) : guide, new Point(0, y), new Point(w, y));
            // Gives "+6 dB", "-6 dB" and "0 dB".
            Label($"{db:+0;-0;0} dB", 0, y - 13, grid);
        }

        if (_vm is null) return;
        // Eq1–3 is the MIC EQ bank and Eq4–6 the processor bank, matching ActiveSet true → spk.
        var high = new[] { _vm.Eq1, _vm.Eq2, _vm.Eq3 };
        var spk = new[] { _vm.Eq4, _vm.Eq5, _vm.Eq6 };
        var mode = ActiveSet(_vm);
        // One spectrum column per pixel, so each column matches the pixel it
        // is drawn in; at least two keep both loops sound.
        var cols = Math.Max(2, (int)w);
        var visible = mode is null ? null : (mode.Value ? spk : high);

        // The live spectrum, sampled per column. Attack at once, release
        // slowly, so a carrier reads as a carrier not a flicker.
        if (_shownIn is null || _shownIn.Length != cols)
        { _shownIn = Enumerable.Repeat(SpecMinDb, cols).ToArray(); _shownOut = Enumerable.Repeat(SpecMinDb, cols).ToArray(); }
        // Always allocated together with _shownIn just above.
        var shownOut = _shownOut!;
        if (_bins is { Length: > 0 } bins)
        {
            // 48000/2/2048 ≈ 11.7 Hz per bin.
            var hzPerBin = _rate / 2.0 / bins.Length;
            for (var c = 0; c < cols; c++)
            {
                // Low columns span a fraction of a bin (about 0.2 Hz near 20 Hz at 600 px), so hi
                // never falls below lo and each column reads at least one bin.
                var lo = (int)(Hz(c, w) / hzPerBin);
                var hi = Math.Max(lo, (int)(Hz(c + 1, w) / hzPerBin));
                var heard = SpecMinDb;
                // Peak, not mean, so a narrow carrier is not diluted by wide columns.
                for (var i = lo; i <= hi && i < bins.Length; i++) heard = Math.Max(heard, bins[i]);
                var send = visible is null ? heard : heard + ResponseDb(visible, Hz(c + 0.5, w));
                // Release moves 15% per render. After 20 renders (one second at 20 Hz), 0.85^20 ≈
                // 4% of a drop is left.
                _shownIn[c] = heard > _shownIn[c] ? heard : _shownIn[c] * 0.85 + heard * 0.15;
                shownOut[c] = send > shownOut[c] ? send : shownOut[c] * 0.85 + send * 0.15;
            }
        }
        else
            // Nothing feeding it: fall away rather than freeze wherever it was last seen.
            for (var c = 0; c < cols; c++)
            {
                // 3 dB per render: 0 to -96 takes 32 renders, about 1.6 s.
                _shownIn[c] = Math.Max(SpecMinDb, _shownIn[c] - 3);
                shownOut[c] = Math.Max(SpecMinDb, shownOut[c] - 3);
            }

        // What goes out, filled to the floor.
        var fill = live.Clone();
        fill.Opacity = 0.18;
        fill.Freeze();
        // With no bank active, output equals input.
        dc.DrawGeometry(fill, null, SpectrumPath(visible is null ? _shownIn : shownOut));

        Label(!Live ? "Live view needs Enable PC Mic: a mic plugged into the radio never reaches the PC"
            : visible is null ? "Live: your PC mic into the radio (radio EQ off, so this is what goes out)"
            : "Live: your PC mic after the radio EQ (simulated)",
            0, h - 30, Live ? live : grid);

        if (mode is not null)
        {
            var set = mode.Value ? spk : high;
            dc.DrawGeometry(null, new Pen(live, 2.2), ResponseCurve(set));
            for (var b = 0; b < set.Length; b++)
            {
                if (CentreHz(set[b]) is not { } fc) continue;
                // Keeps band dots inside the grid.
                var p = new Point(X(fc, w), Y(Math.Clamp(ResponseDb(set, fc), MinDb, MaxDb), h));
                dc.DrawEllipse(live, new Pen(TryFindBrush("Bg", Brushes.Black), 1.5), p, 5, 5);
                Label($"{b + 1}", p.X - 3, p.Y - 20, live);
            }
            Label(mode.Value ? "PROCESSOR EQ shaping your audio (processor on, MIC EQ on)"
                : "MIC EQ shaping your audio (processor off, MIC EQ on)",
                w, 2, live, right: true);
        }
        else
        {
            // MIC EQ off: no curve shapes the audio, so the response is flat.
            dc.DrawLine(new Pen(live, 2.2), new Point(0, Y(0, h)), new Point(w, Y(0, h)));
            Label("Flat: MIC EQ is off, so neither EQ row is shaping your audio", w, 2, live, right: true);
        }

        Brush TryFindBrush(string key, Brush fallback) =>
            TryFindResource(key) as Brush ?? fallback;

        void Label(string text, double x, double y, Brush brush, bool right = false)
        {
            var t = new FormattedText(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                new Typeface("Segoe UI"), 10, brush, dip);
            dc.DrawText(t, new Point(right ? x - t.Width - 3 : x + 3, y));
        }

        StreamGeometry SpectrumPath(double[] shown)
        {
            var path = new StreamGeometry();
            using (var c = path.Open())
            {
                c.BeginFigure(new Point(0, h), true, true);
                // Column index is the pixel x. The fraction -dB/96 puts 0 dB at the top.
                for (var i = 0; i < cols; i++) c.LineTo(new Point(i, h * (0 - Math.Clamp(shown[i], SpecMinDb, 0)) / (SpecMaxDb - SpecMinDb)), true, false);
                c.LineTo(new Point(cols - 1, h), true, false);
            }
            path.Freeze();
            return path;
        }

        StreamGeometry ResponseCurve(IReadOnlyList<EqBandViewModel> set)
        {
            var path = new StreamGeometry();
            using (var c = path.Open())
            {
                // cols is at least 2, so the figure always gets a start point and at least one
                // segment.
                for (var i = 0; i <= cols; i += 2)   // every other pixel: the curve is very smooth
                {
                    // The lower clamp at -30 lies below MinDb, so deep cuts run past the bottom
                    // edge instead of flattening on it.
                    var p = new Point(i, Y(Math.Clamp(ResponseDb(set, Hz(i, w)), -30, MaxDb), h));
                    if (i == 0) c.BeginFigure(p, false, false);
                    else c.LineTo(p, true, true);
                }
            }
            path.Freeze();
            return path;
        }
    }
}
