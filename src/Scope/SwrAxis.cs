using FT710Remote.Radio;

namespace FT710Remote.Scope;

/// <summary>The SWR plot's frequency axis: the span it covers, where a frequency lands and its ticks.</summary>
public static class SwrAxis
{
    private static readonly long[] Steps = { 1, 2, 5 };

    /// <summary>
    /// The span of the swept points, so the curve reaches both ends of the axis; a single point
    /// sits inside the requested start and stop (or 5 kHz either side of it when none is given).
    /// </summary>
    public static (long Lo, long Hi) Range(long startHz, long stopHz, IReadOnlyList<SwrPoint> points)
    {
        long lo = points.Min(p => p.Hz), hi = points.Max(p => p.Hz);
        if (hi > lo) return (lo, hi);
        return stopHz > startHz && lo >= startHz && lo <= stopHz ? (startHz, stopHz) : (lo - 5_000, hi + 5_000);
    }

    /// <summary>The x of <paramref name="hz"/> between the plot's left and right edges.</summary>
    public static double MapX(double hz, long lo, long hi, double left, double right) =>
        hi <= lo ? (left + right) / 2 : left + (hz - lo) / (hi - lo) * (right - left);

    /// <summary>Round frequencies (1, 2 or 5 times a power of ten, at least 1 kHz) inside the span, six at most.</summary>
    public static IEnumerable<long> Ticks(long lo, long hi) => Multiples(lo, hi, Step(lo, hi));

    /// <summary>The fifths between the major ticks.</summary>
    public static IEnumerable<long> MinorTicks(long lo, long hi) => Multiples(lo, hi, Step(lo, hi) / 5);

    private static long Step(long lo, long hi)
    {
        for (long decade = 1_000; ; decade *= 10)
            foreach (long step in Steps)
                if ((hi - lo) / (step * decade) <= 6) return step * decade;
    }

    private static IEnumerable<long> Multiples(long lo, long hi, long step)
    {
        for (long hz = (lo + step - 1) / step * step; hz <= hi; hz += step)
            yield return hz;
    }
}
