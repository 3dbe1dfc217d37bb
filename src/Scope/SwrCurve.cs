using FT710Remote.Radio;

namespace FT710Remote.Scope;

/// <summary>
/// The smooth curve through a sweep's points: a monotone cubic (Fritsch-Carlson), so between two
/// points it never swings past either of them and shows no dip or peak the sweep did not measure.
/// </summary>
public static class SwrCurve
{
    /// <summary>The curve's slope (SWR per hertz) at each point, points in frequency order.</summary>
    public static double[] Slopes(IReadOnlyList<SwrPoint> points)
    {
        int n = points.Count;
        var slopes = new double[n];
        if (n < 2) return slopes;
        var secants = new double[n - 1];
        for (int i = 0; i < n - 1; i++)
        {
            long width = points[i + 1].Hz - points[i].Hz;
            secants[i] = width == 0 ? 0 : (points[i + 1].Swr - points[i].Swr) / width;
        }
        slopes[0] = secants[0];
        slopes[n - 1] = secants[n - 2];
        // Inside, the mean of the two secants; flat where the curve turns.
        for (int i = 1; i < n - 1; i++)
            slopes[i] = secants[i - 1] * secants[i] <= 0 ? 0 : (secants[i - 1] + secants[i]) / 2;
        // Slopes too steep for their interval are scaled back so the interval stays monotone.
        for (int i = 0; i < n - 1; i++)
        {
            if (secants[i] == 0) { slopes[i] = slopes[i + 1] = 0; continue; }
            double a = slopes[i] / secants[i], b = slopes[i + 1] / secants[i];
            double length = a * a + b * b;
            if (length <= 9) continue;
            double tau = 3 / Math.Sqrt(length);
            slopes[i] = tau * a * secants[i];
            slopes[i + 1] = tau * b * secants[i];
        }
        return slopes;
    }

    /// <summary>The curve's SWR at <paramref name="hz"/> within the interval from point <paramref name="i"/> to the next.</summary>
    public static double Interpolate(IReadOnlyList<SwrPoint> points, double[] slopes, int i, double hz)
    {
        var (a, b) = (points[i], points[i + 1]);
        double width = b.Hz - a.Hz;
        if (width <= 0) return a.Swr;
        double t = (hz - a.Hz) / width, t2 = t * t, t3 = t2 * t;
        return (2 * t3 - 3 * t2 + 1) * a.Swr + (t3 - 2 * t2 + t) * width * slopes[i]
            + (-2 * t3 + 3 * t2) * b.Swr + (t3 - t2) * width * slopes[i + 1];
    }
}
