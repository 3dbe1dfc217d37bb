/*
 * Draws the transmit audio view and a level meter, both repainted entirely in OnRender.
 * EssbCurveView maps frequency on a log axis and gain on a linear dB axis. It shades the bands
 * outside the passband and fills the spectrum last given to SetSpectrum, smoothed per pixel
 * column. The response curve from TxVoiceChain goes on top. EssbMeterBar keeps a falling value and
 * a peak hold that change only through Push, and each Push asks for a repaint.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using FT710Remote.Audio;

namespace FT710Remote;

/// <summary>
/// Transmit audio spectrum with the ESSB processing chain's response (HPF, equaliser
/// and LPF) plotted over it.
/// </summary>
public sealed class EssbCurveView : FrameworkElement
{
    public TxVoiceParams Params { get; set; } = TxVoiceParams.Default;
    public TxVoiceBandwidth Bandwidth { get; set; }
    public bool VoiceOn { get; set; }

    /// <summary>
    /// Only stores the array and rate; nothing is redrawn until the next render, which reads
    /// whichever array was stored last.
    /// </summary>
    public void SetSpectrum(float[] binsDb, int rate)
    {
        _spectrum = binsDb;
        _rate = rate;
    }

    private const double MinHz = 20, MaxHz = 4500;
    private const double MinDb = -24, MaxDb = 18;
    private float[]? _spectrum;
    private int _rate = 48000;
    private double[]? _shown;
    // The spectrum's displayed dB span, with 0 dBFS at full scale.
    private const double SpecMinDb = -96, SpecMaxDb = 0;

    // Log-frequency so the low end, where voice lives, isn't crushed.
    private double X(double hz, double w) => w * Math.Log(hz / MinHz) / Math.Log(MaxHz / MinHz);
    /// <summary>
    /// Inverse of X: x = 0 gives 20 Hz and x = w gives 4500 Hz.
    /// </summary>
    private double Hz(double x, double w) => MinHz * Math.Pow(MaxHz / MinHz, x / w);
    /// <summary>
    /// MaxDb maps to the top (y = 0) and MinDb to the bottom (y = h), so 0 dB sits 18/42 of the way
    /// down.
    /// </summary>
    private double Y(double db, double h) => h * (MaxDb - db) / (MaxDb - MinDb);

    protected override void OnRender(System.Windows.Media.DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        // Too small to hold labels and curves, so nothing is drawn, not even the hit-test surface.
        if (w < 20 || h < 20) return;

        // Theme resources are looked up on every render, with the fallback brush used when a key
        // is missing or isn't a Brush.
        Brush Res(string key, Brush fallback) => TryFindResource(key) as Brush ?? fallback;
        var grey = Res("Muted", Brushes.Gray);
        var cyan = Res("WsBlue", Res("Cyan", Brushes.DeepSkyBlue));
        var red = Res("WsRed", Res("Red", Brushes.OrangeRed));
        var grid = new Pen(Res("Border1", Brushes.DimGray), 1) { DashStyle = DashStyles.Dot };
        double dip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        void Text(string text, double x, double y, Brush brush, bool right = false)
        {
            var ft = new FormattedText(text, System.Globalization.CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight, new Typeface("Segoe UI"), 10, brush, dip);
            dc.DrawText(ft, new Point(right ? x - ft.Width - 3 : x + 3, y));
        }

        dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, w, h));  // HitTest surface

        // Whatever the LPF doesn't pass is shaded, so the passband reads at a glance.
        double pass = Bandwidth == TxVoiceBandwidth.Wide ? 4000 : 3000;
        double lpX = X(pass, w);
        var shade = new SolidColorBrush(Color.FromArgb(40, 0, 0, 0));
        // Math.Max keeps the width from going negative if the passband edge lies past the right
        // edge.
        dc.DrawRectangle(shade, null, new Rect(lpX, 0, Math.Max(0, w - lpX), h));
        dc.DrawRectangle(shade, null, new Rect(0, 0, X(50, w), h));

        foreach (double hz in new[] { 50.0, 100, 200, 500, 1000, 2000, 3000, 4000 })
        {
            double x = X(hz, w);
            dc.DrawLine(grid, new Point(x, 0), new Point(x, h));
            Text(hz >= 1000 ? $"{hz / 1000:0}k" : $"{hz:0}", x, h - 14, grey);
        }
        for (double db = MinDb; db <= MaxDb; db += 6)
        {
            double y = Y(db, h);
            dc.DrawLine(db == 0 ? new Pen(grey, 1) : grid, new Point(0, y), new Point(w, y));
            Text($"{db:+0;-0;0} dB", 0, y - 13, grey);
        }

        // One smoothed spectrum value per whole pixel column, with at least 2 so the closing
        // LineTo at n - 1 stays inside the plot.
        int n = Math.Max(2, (int)w);
        // Resizing reallocates the buffer at the floor of -96 dB, which drops the smoothing
        // history.
        if (_shown == null || _shown.Length != n) _shown = Enumerable.Repeat(SpecMinDb, n).ToArray();

        // Spectrum: peak per pixel column — one bar per FFT bin would be unreadable,
        // since ESSB sits in the bottom few bins — then a slow fall.
        var bins = _spectrum;
        if (bins != null && bins.Length > 0)
        {
            // Bins are taken to span 0 Hz to Nyquist, e.g. 48000 Hz over 1024 bins gives 23.4375
            // Hz per bin.
            double hzPerBin = _rate / 2.0 / bins.Length;
            for (int px = 0; px < n; px++)
            {
                // lo and hi are the bins covering this column's frequency range. hi is never below
                // lo, so a column narrower than one bin still reads one bin.
                int lo = (int)(Hz(px, w) / hzPerBin), hi = Math.Max(lo, (int)(Hz(px + 1, w) / hzPerBin));
                double peak = SpecMinDb;
                for (int i = lo; i <= hi && i < bins.Length; i++) peak = Math.Max(peak, bins[i]);
                // Rises at once to a new peak. Otherwise it moves 15% of the way down toward it
                // per render, e.g. -20 held against a -60 peak becomes -26.
                _shown[px] = peak > _shown[px] ? peak : _shown[px] * 0.85 + peak * 0.15;
            }
        }
        else
            for (int px = 0; px < n; px++) _shown[px] = Math.Max(SpecMinDb, _shown[px] - 3);

        var spectrum = new StreamGeometry();
        using (var c = spectrum.Open())
        {
            c.BeginFigure(new Point(0, h), true, true);
            for (int px = 0; px < n; px++)
                c.LineTo(new Point(px, h * (SpecMaxDb - _shown[px]) / (SpecMaxDb - SpecMinDb)), true, false);
            c.LineTo(new Point(n - 1, h), true, false);
        }
        spectrum.Freeze();
        var fill = cyan.Clone(); fill.Opacity = 0.18; fill.Freeze();
        dc.DrawGeometry(fill, null, spectrum);

        dc.DrawLine(new Pen(red, 1.5) { DashStyle = DashStyles.Dash }, new Point(lpX, 0), new Point(lpX, h));
        Text(Bandwidth == TxVoiceBandwidth.Wide ? "4 kHz TX edge" : "3 kHz TX edge", lpX, 34, red, right: true);

        // Response line: HPF + EQ + LPF.
        var line = new StreamGeometry();
        using (var c = line.Open())
            for (int px = 0; px <= n; px += 2)
            {
                // The response is sampled every 2 px at a fixed 48 kHz rate, not at the spectrum's
                // rate. The clamp floor of -30 is below MinDb, so deep cuts are drawn past the
                // bottom edge.
                double db = Math.Clamp(TxVoiceChain.ResponseDb(Params, Bandwidth, VoiceOn, Hz(px, w), 48000.0), -30, MaxDb);
                var pt = new Point(px, Y(db, h));
                // Only the first point starts the figure, and the figure is neither filled nor
                // closed.
                if (px == 0) c.BeginFigure(pt, false, false); else c.LineTo(pt, true, true);
            }
        line.Freeze();
        dc.DrawGeometry(null, new Pen(cyan, 2), line);

        Text(VoiceOn ? "Response: HPF + EQ + LPF" : "Response: HPF + LPF (voice stages off)", w, 2, cyan, right: true);
        Text("Spectrum: chain output, -96..0 dBFS", w, 16, grey, right: true);
    }
}

/// <summary>
/// Horizontal meter with a value label and a hold marker. Reduction mode draws in
/// amber and never turns to the hot colour.
/// </summary>
public sealed class EssbMeterBar : FrameworkElement
{
    public string Label { get; set; } = "";
    public string Unit { get; set; } = "dB";
    public double Minimum { get; set; } = -60;
    public double Maximum { get; set; }
    public double HotAbove { get; set; } = double.NaN;
    public bool Reduction { get; set; }

    private double _value = double.NegativeInfinity, _hold = double.NegativeInfinity;
    private int _holdTicks;

    /// <summary>
    /// The shown value jumps up at once but falls at most 1 unit per Push. Any value is accepted
    /// while the meter is still at its starting negative infinity.
    /// </summary>
    public void Push(double value)
    {
        _value = value > _value || double.IsNegativeInfinity(_value) ? value : Math.Max(value, _value - 1);
        // The hold moves up to any value at or above it. Otherwise it counts pushes and takes the
        // current value on the 21st push without a new peak.
        if (value >= _hold || ++_holdTicks > 20) { _hold = value; _holdTicks = 0; }
        InvalidateVisual();
    }

    protected override void OnRender(System.Windows.Media.DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        if (w < 10 || h < 10) return;
        Brush Res(string key, Brush fallback) => TryFindResource(key) as Brush ?? fallback;
        double dip = VisualTreeHelper.GetDpi(this).PixelsPerDip;

        var grey = Res("Muted", Brushes.Gray);
        var good = Reduction ? Res("Amber", Brushes.Orange) : Res("WsBlue", Res("Cyan", Brushes.DeepSkyBlue));
        var bad = Res("WsRed", Res("Red", Brushes.OrangeRed));

        var label = new FormattedText(Label, System.Globalization.CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight, new Typeface("Segoe UI"), 10, grey, dip);
        dc.DrawText(label, new Point(0, 0));
        // A value more than 30 units below Minimum shows a dash instead of a number.
        var value = new FormattedText(double.IsNegativeInfinity(_value) || _value < Minimum - 30 ? "—" : $"{_value:0.0} {Unit}",
            System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            new Typeface("Consolas"), 10, good, dip);
        dc.DrawText(value, new Point(w - value.Width, 0));

        double bar = 15, barH = Math.Max(4, h - bar - 2);
        dc.DrawRoundedRectangle(Res("MeterBg", Brushes.Black), new Pen(Res("Border1", Brushes.DimGray), 1),
            new Rect(0, bar, w, barH), 2, 2);

        double Frac(double v) => Math.Clamp((v - Minimum) / (Maximum - Minimum), 0, 1);
        double f = double.IsNegativeInfinity(_value) ? 0 : Frac(_value);
        if (f > 0)
        {
            // Without HotAbove, the threshold is 0 when Maximum is above 0 and -1.4 otherwise, so
            // with the default Maximum of 0 the bar turns red above -1.4 dB.
            var colour = Reduction ? good : _value > (double.IsNaN(HotAbove) ? (Maximum > 0 ? 0 : -1.4) : HotAbove) ? bad : good;
            dc.DrawRectangle(colour, null, new Rect(1, bar + 1, (w - 2) * f, barH - 2));
        }
        if (!double.IsNegativeInfinity(_hold) && Frac(_hold) > 0)
        {
            // The hold marker is drawn only when its fraction is above 0, i.e. the hold is above
            // Minimum.
            double hx = 1 + (w - 2) * Frac(_hold);
            dc.DrawLine(new Pen(Res("Text1", Brushes.White), 1.5), new Point(hx, bar + 1), new Point(hx, bar + barH - 1));
        }
    }
}
