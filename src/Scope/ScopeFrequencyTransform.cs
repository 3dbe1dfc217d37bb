namespace FT710Remote.Scope;

/// <summary>
/// A frequency window: its left edge and span in hertz. The window maps onto a frame's bins from
/// its first to its last bin with data. Also the resampling of bins onto pixels and the snapping of
/// frequencies to a tuning step.
/// </summary>
public readonly record struct ScopeFrequencyTransform(long LeftHz, long SpanHz)
{
    /// <summary>
    /// The level at a fractional bin position. A width of one bin or less interpolates between the
    /// two neighbouring bins; a wider one averages the bins it covers. NaN when the position lies
    /// outside the bins.
    /// </summary>
    public static float Sample(float[] bins, double binPos, double width)
    {
        if (double.IsNaN(binPos) || binPos < 0 || binPos > bins.Length - 1) return float.NaN;
        if (width <= 1)
        {
            int lower = (int)binPos;
            int upper = Math.Min(lower + 1, bins.Length - 1);
            return (float)(bins[lower] + (bins[upper] - bins[lower]) * (binPos - lower));
        }
        int first = Math.Max(0, (int)Math.Ceiling(binPos - width / 2));
        int last = Math.Min(bins.Length - 1, (int)Math.Floor(binPos + width / 2));
        float sum = 0f;
        for (int bin = first; bin <= last; bin++) sum += bins[bin];
        return last >= first ? sum / (last - first + 1) : bins[(int)Math.Round(binPos)];
    }

    /// <summary>The frequency under <paramref name="x"/> on a panel <paramref name="width"/> wide that shows this window.</summary>
    public long HzAt(double x, double width) =>
        width <= 0 ? LeftHz : LeftHz + (long)Math.Round(x / width * SpanHz);

    /// <summary>Where <paramref name="hz"/> falls on a panel <paramref name="width"/> wide that shows this window.</summary>
    public double X(long hz, double width) => SpanHz <= 0 ? 0 : (double)(hz - LeftHz) / SpanHz * width;

    /// <summary>The frequency rounded to the nearest multiple of the step; a step of 0 or less leaves it as it is.</summary>
    public static long SnapToStep(long hz, long step) =>
        step <= 0 ? hz : (long)Math.Round((double)hz / step, MidpointRounding.AwayFromZero) * step;
}
