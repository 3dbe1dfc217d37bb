using FT710Remote.Audio;
using FT710Remote.Cat;
using FT710Remote.Radio;
using FT710Remote.Scope;
using FT710Remote.Scope.Direct3D;
using FT710Remote.Scope.Meters;
using FT710Remote.Stubs.Scope;
using FT710Remote.ViewModels;
using NAudio.Dsp;

namespace FT710Remote.Tests.Scope;

/// <summary>
/// The sums under the scope and meter controls (WPF, which does not run here): each test walks a
/// control's job through the helpers that control calls, in the order it calls them.
/// </summary>
public class ScopeControlsTests
{
    [Fact]
    public void AFrameLandsAtItsPixelsAndPointerGesturesBecomeTuneAndPanRequests()
    {
        // A frame over 14.150-14.250 MHz with a carrier at 14.200 MHz, shown across 14.100-14.300 MHz on 1000 px.
        var bins = Enumerable.Repeat(0.2f, ScopeSignalProcessor.BinCount).ToArray();
        bins[424] = bins[425] = 0.9f;
        var scope = new ScopeHistoryBuffer();
        scope.Append(new ScopeFrameData(14_200_000, 100_000, 14_150_000, 0, 849, bins, false), DateTime.UtcNow);
        var display = new ScopeFrequencyTransform(14_100_000, 200_000);

        // The waterfall row covers the middle half of the panel; the trace peaks at x = 500.
        Assert.True(scope.CopyRow(1, new float[bins.Length], out var row));
        Assert.Equal(new System.Numerics.Vector4(0, 50_000, 100_000, 0), ScopeD3DRenderer.BuildVisibleRow(0, row.LeftHz, row.SpanHz, display.LeftHz));
        Assert.Equal((250f, 750f), (ScopeD3DRenderer.FrequencyPixel(row.LeftHz, display.LeftHz, display.SpanHz, 1000),
            ScopeD3DRenderer.FrequencyPixel(row.LeftHz + row.SpanHz, display.LeftHz, display.SpanHz, 1000)));
        double binsPerHz = (row.LastBin - row.FirstBin) / (double)row.SpanHz;
        float At(double x) => ScopeFrequencyTransform.Sample(bins, (display.HzAt(x, 1000) - row.LeftHz) * binsPerHz, display.SpanHz / 1000.0 * binsPerHz);
        Assert.Equal((0.9f, 0.2f, float.NaN), (At(500), At(600), At(100)));

        // A click tunes to the frequency under it, on the tuning step; a 100 px drag pans the window
        // 20 kHz down; the passband dragged 50 px moves the tuned frequency up 10 kHz.
        Assert.Equal(14_150_100, ScopeFrequencyTransform.SnapToStep(display.HzAt(250.4, 1000), 100));
        Assert.Equal(14_080_000, display.LeftHz - (display.HzAt(400, 1000) - display.HzAt(300, 1000)));
        Assert.Equal(14_210_000, 14_200_000 + display.HzAt(550, 1000) - display.HzAt(500, 1000));
        Assert.Equal(500, display.X(14_200_000, 1000));
    }

    [Fact]
    public void RawMeterReadingsGiveTheFiguresAndNeedlePositionsTheFacesShow()
    {
        // S9 at raw 130 and S9+20 at 172; 100 W at 205; 2:1 at 89; ALC's 44 % raw fills 72 % of its bar.
        Assert.Equal((0d, 20d), (MeterCalibration.SignalDb(130), MeterCalibration.SignalDb(172)));
        Assert.Equal((100d, 2d), (MeterCalibration.PowerWatts(205), MeterCalibration.SwrRatio(89)));
        Assert.Equal(0.72, MeterCalibration.AlcDisplayFraction(112), 2);
        // On the arc faces (needle, analog, TS) the needle stands on the scale's marks.
        Assert.Equal(0.54, MeterFaceLayout.Position(MeterKind.S, 130 / 255.0), 6);
        Assert.Equal(0.34, MeterFaceLayout.Position(MeterKind.SWR, 89 / 255.0), 6);
        Assert.Equal(0.45, MeterFaceLayout.Position(MeterKind.PO, MeterCalibration.PowerWatts(147) / 150), 6);
        // The needle face leaves its needle to the GPU; the glow face (bars and analog alike) draws its own.
        Assert.True(MeterSkinCatalog.Resolve(0, MeterFaceStyle.Needle).UsesGpuNeedle);
        Assert.False(MeterSkinCatalog.Resolve(0, MeterFaceStyle.Glow).UsesGpuNeedle);
    }

    [Fact]
    public void TheFilterDisplaysNotchAndContourReachTheRadioInItsSteps()
    {
        var radio = new RadioService();
        Assert.True(radio.Connect(mock: true).Connected);
        // The display hands over 1230 Hz (its own 10 Hz snap); the notch goes in the radio's 10 Hz units.
        new ControlViewModel(radio, "notch_frequency", "NOTCH").Value = 1230;
        new ControlViewModel(radio, "contour_frequency", "CONTOUR").Value = 1230;
        Assert.True(SpinWait.SpinUntil(() => radio.MockForTesting!.CommandLog.Contains("CO011230;"), 4000));
        Assert.Contains("BP01123;", radio.MockForTesting!.CommandLog);
        radio.Disconnect();
    }

    [Fact]
    public void AKnownToneTriggersAtItsRisingZeroAndShowsAtItsLevelAndFrequency()
    {
        // 1.5 kHz (an FFT bin of its own) at half scale, 48 kHz.
        var source = new AudioVisualSource();
        var tone = Enumerable.Range(0, 9_600).Select(i => 0.5f * MathF.Sin(2 * MathF.PI * 1500 * i / 48_000f + 1f)).ToArray();
        source.Push(tone, tone.Length, 1, 48_000);
        var samples = new float[131_072];

        // Oscilloscope, 20 ms: two sweeps of history, the trigger on a rising zero, -4 dBFS full scale.
        int rate = source.ReadLatest(samples, OscilloscopeDisplayMath.RequiredHistorySamples(source.SampleRate, 20));
        int window = OscilloscopeDisplayMath.WindowSamples(rate, 20, samples.Length / 2);
        Assert.Equal((48_000, 960, "2 ms/div"), (rate, window, OscilloscopeDisplayMath.TimePerDivisionLabel(20)));
        double anchor = OscilloscopeDisplayMath.FindTrigger(samples, samples.Length - 2 * window, samples.Length - window, 0.05);
        int i = (int)anchor;
        Assert.True(samples[i] < 0 && samples[i + 1] >= 0 && anchor <= samples.Length - window);
        double range = OscilloscopeDisplayMath.TrackRange(0, 0.5, 1 / 60.0);
        Assert.Equal(-4.1, OscilloscopeDisplayMath.Dbfs(OscilloscopeDisplayMath.FullScale(range, 1)), 1);
        // A quieter signal is followed down slowly, not at once.
        Assert.InRange(OscilloscopeDisplayMath.TrackRange(range, 0.1, 0.5), 0.3, 0.4);

        // AF spectrum: the display's 2048-point FFT; the column holding 1.5 kHz reads -6 dBFS, one at 3 kHz nothing.
        var fft = new Complex[2048];
        var powers = new float[1024];
        source.ReadLatest(samples, fft.Length);
        for (int n = 0; n < fft.Length; n++)
            fft[n].X = (float)(samples[samples.Length - fft.Length + n] * FastFourierTransform.HannWindow(n, fft.Length));
        FastFourierTransform.FFT(true, 11, fft);
        for (int n = 0; n < powers.Length; n++) powers[n] = (fft[n].X * fft[n].X + fft[n].Y * fft[n].Y) * 16f;
        int columns = AfSpectrumDisplayMath.ColumnCount(240);
        double binsPerColumn = 4_000.0 * fft.Length / rate / columns;
        double Db(double hz) => 20 * Math.Log10(AfSpectrumDisplayMath.ColumnMagnitude(powers,
            (int)(hz / 4_000 * columns) * binsPerColumn, ((int)(hz / 4_000 * columns) + 1) * binsPerColumn));
        Assert.Equal(-6, Db(1_500), 0);
        Assert.True(Db(3_000) < -80);
        // On an 80 DIP bar of 20 segments that is 18 lit; a small wobble does not flicker the top one.
        int rows = AfSpectrumDisplayMath.RowCount(80);
        double lit = AfSpectrumDisplayMath.Normalise(Db(1_500)) * rows;
        Assert.Equal((18, 19), (AfSpectrumDisplayMath.LitSegments(0, lit, rows), AfSpectrumDisplayMath.LitSegments(19, lit, rows)));
    }

    [Fact]
    public void TheSwrCurveRunsThroughTheSweepFindsNoFalseDipAndCrossesTwoToOneBetweenThePoints()
    {
        List<SwrPoint> sweep = [new(14_115_000, 3.1), new(14_135_000, 2.0), new(14_155_000, 1.3), new(14_175_000, 1.05),
            new(14_195_000, 1.35), new(14_215_000, 2.0), new(14_235_000, 3.2)];
        var slopes = SwrCurve.Slopes(sweep);
        var curve = new List<(long Hz, double Swr)>();
        for (int i = 0; i < sweep.Count - 1; i++)
            for (long hz = sweep[i].Hz; hz < sweep[i + 1].Hz; hz += 1_000)
                curve.Add((hz, SwrCurve.Interpolate(sweep, slopes, i, hz)));

        Assert.All(sweep.SkipLast(1), p => Assert.Contains((p.Hz, p.Swr), curve));
        Assert.Equal((14_175_000, 1.05), curve.MinBy(c => c.Swr));
        Assert.Equal((14_135_000, 14_215_000), (curve.First(c => c.Swr <= 2).Hz, curve.Last(c => c.Swr <= 2).Hz));

        // The axis spans the points, ticks every 20 kHz (minor every 4 kHz).
        var (lo, hi) = SwrAxis.Range(14_100_000, 14_250_000, sweep);
        Assert.Equal((14_115_000, 14_235_000), (lo, hi));
        Assert.Equal(new long[] { 14_120_000, 14_140_000, 14_160_000, 14_180_000, 14_200_000, 14_220_000 }, SwrAxis.Ticks(lo, hi));
        Assert.Equal(30, SwrAxis.MinorTicks(lo, hi).Count());
        Assert.Equal(294, SwrAxis.MapX(14_175_000, lo, hi, 44, 544));
    }

    [Fact]
    public async Task TheScopeChecksSpectrumOutputFixSwitchesTheRadioOnAndBringsTheFramesBack()
    {
        var reader = new SimulatedScopeReader(14_074_000, 100_000, 14_074_000, TimeSpan.FromMilliseconds(10));
        var simulated = new MockTransport();
        var radio = new RadioService((_, _) => simulated, null, () => new MockTransport(), () => [], () => reader, () => true);
        radio.Connect("COM7");
        reader.Plugged = false;
        Assert.True(SpinWait.SpinUntil(() => !radio.ScopeHealth.Running, 5000));
        reader.Plugged = true;

        // What the window's fix button does for TurnOnScopeOutput, then its check again.
        radio.SetScopeOutput(true);
        radio.RestartScope();
        var result = await ScopeDiagnostics.RunAsync(radio);

        Assert.Contains("EX0301261;", simulated.CommandLog);
        Assert.Equal((true, "SC00", true), (radio.State.ScuLan10, result.Code, result.Healthy));
        radio.Disconnect();
    }
}
