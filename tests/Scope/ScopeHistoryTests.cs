/*
 * Checks ScopeHistoryBuffer and the auto-level transform. The buffer must keep each row's own
 * window and fill a wider display from the newest row covering each frequency. Older rows fade,
 * and rows drop out once the ring is full. Calibration statistics from a noisy frame must let
 * ScopeDisplayTransform blank the noise at a low setting while keeping the carrier. Frame builds a
 * fixed test frame around any left edge.
 */
using FT710Remote.Scope;

namespace FT710Remote.Tests.Scope;

public class ScopeHistoryTests
{
    // A 100 kHz window from leftHz: noise at 0.2 and a carrier at 0.8 over bins 420-430 (mid-window).
    private static ScopeFrameData Frame(long leftHz)
    {
        var bins = Enumerable.Repeat(0.2f, ScopeSignalProcessor.BinCount).ToArray();
        for (int bin = 420; bin <= 430; bin++) bins[bin] = 0.8f;
        // The centre is half the 100 kHz span above the left edge. The bins run 0 to 849, so the
        // carrier at bins 420 to 430 sits near leftHz + 50 kHz.
        return new ScopeFrameData(leftHz + 50_000, 100_000, leftHz, 0, 849, bins, false);
    }

    [Fact]
    public void RowsKeepTheirWindowAndAfterARetuneTheOlderRowStillCoversItsPart()
    {
        var history = new ScopeHistoryBuffer();
        var now = DateTime.UtcNow;
        history.Append(Frame(14_000_000), now.AddSeconds(-45));
        history.Append(Frame(14_100_000), now);

        var bins = new float[ScopeSignalProcessor.BinCount];
        // Sequence numbers start at 1, so row 1 is the first append, the one at 14.000 MHz.
        Assert.True(history.CopyRow(1, bins, out var first));
        Assert.Equal((14_000_000L, 100_000L, 0, 849), (first.LeftHz, first.SpanHz, first.FirstBin, first.LastBin));
        Assert.Equal((0.2f, 0.8f), (first.Statistics.Median, first.Statistics.Maximum));
        Assert.Equal(0.8f, bins[425]);

        // The display spans 13.95-14.20 MHz: the newest row covers 14.10-14.20, the older 14.00-14.10.
        var samples = new float[ScopeSignalProcessor.BinCount];
        var statistics = new ScopeCalibrationStatistics[samples.Length];
        var fade = new float[samples.Length];
        history.FillNewestCoverage(13_950_000, 250_000, now, samples, statistics, fade);
        // Maps a frequency to one of 850 display bins across 13.95 to 14.20 MHz. For example,
        // 14.050 MHz gives 100 000 × 849 / 250 000 = 339.6, which rounds to 340.
        int At(long hz) => (int)Math.Round((hz - 13_950_000) * 849.0 / 250_000);
        // Below 14.00 MHz no row has data, so the sample is NaN.
        Assert.True(float.IsNaN(samples[At(13_970_000)]));
        // 14.05 MHz is only covered by the older row, 45 s old, which gives its carrier a fade of
        // 0.5. The newest row at 14.15 MHz gives a fade of 1.
        Assert.Equal((0.8f, 0.5f), (samples[At(14_050_000)], fade[At(14_050_000)]));
        Assert.Equal((0.8f, 1f), (samples[At(14_150_000)], fade[At(14_150_000)]));
        Assert.Equal(0.2f, samples[At(14_180_000)]);

        // The ring holds 2048 rows: the first is gone once that many follow it.
        for (int i = 0; i < ScopeHistoryBuffer.Capacity; i++) history.Append(Frame(14_100_000), now);
        Assert.False(history.CopyRow(1, bins, out _));
        Assert.True(history.CopyRow(history.Sequence, bins, out _));

        // Snaps to the nearest 500 Hz step: 420 is past the 250 Hz midpoint, so the value rounds
        // up to 14 074 500.
        Assert.Equal(14_074_500L, ScopeFrequencyTransform.SnapToStep(14_074_420, 500));
    }

    [Fact]
    public void AutoLevelFromTheNoisePercentilesBlanksTheNoiseAndKeepsTheCarrier()
    {
        // A fixed seed keeps the noise the same on every run. Next(-8, 9) gives −8 to 8, so the
        // noise runs from 52/255 to 68/255.
        var random = new Random(7);
        var bins = Enumerable.Range(0, ScopeSignalProcessor.BinCount).Select(_ => (60 + random.Next(-8, 9)) / 255f).ToArray();
        for (int bin = 400; bin < 410; bin++) bins[bin] = 200 / 255f;
        // Everything below 0.5 is noise; only the 200/255 carrier bins are above it.
        var noise = bins.Where(level => level < 0.5f).ToArray();

        var statistics = ScopeCalibrationStatistics.Calculate(new float[bins.Length], bins);
        Assert.InRange(statistics.Median, 56 / 255f, 64 / 255f);
        Assert.Equal(200 / 255f, statistics.Maximum);

        // At -45 dB the floor sits above the noise; at the default 0 dB it drops below the median.
        var low = ScopeDisplayTransform.Create(statistics, -45f, 1f);
        // At −45 dB every noise level maps to 0 and the carrier maps to 1.
        Assert.All(noise, level => Assert.Equal(0f, low.Apply(level)));
        Assert.Equal(1f, low.Apply(200 / 255f));
        // At 0 dB the median only just shows, landing between 0.01 and 0.2.
        Assert.InRange(ScopeDisplayTransform.Create(statistics, 0f, 1f).Apply(statistics.Median), 0.01f, 0.2f);
    }
}
