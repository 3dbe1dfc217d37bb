namespace FT710Remote.Scope;

/// <summary>Half-way rows between two waterfall rows, for the smoothed waterfall sampling.</summary>
public static class WaterfallSampler
{
    /// <summary>Two rows can be blended only when they cover the same window with the same bins.</summary>
    public static bool Compatible(ScopeHistoryBuffer.Row a, ScopeHistoryBuffer.Row b) =>
        a.SpanHz > 0 && a.LeftHz == b.LeftHz && a.SpanHz == b.SpanHz
        && a.FirstBin == b.FirstBin && a.LastBin == b.LastBin;

    /// <summary>Blends row <paramref name="a"/> towards row <paramref name="b"/> by <paramref name="t"/> (0 = a, 1 = b).</summary>
    public static void InterpolateRows(float[] a, float[] b, float[] destination, float t)
    {
        for (int bin = 0; bin < destination.Length; bin++)
            destination[bin] = a[bin] + (b[bin] - a[bin]) * t;
    }
}
