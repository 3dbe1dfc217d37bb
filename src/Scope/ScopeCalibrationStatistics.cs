namespace FT710Remote.Scope;

/// <summary>
/// Level statistics of one frame's bins with data: the noise percentiles the auto level works
/// from (<see cref="ScopeDisplayTransform.Create"/>), and the extremes.
/// </summary>
public readonly record struct ScopeCalibrationStatistics(
    float Minimum, float P20, float Median, float P80, float P97, float Maximum)
{
    /// <summary>
    /// Sorts a copy of the levels in <paramref name="scratch"/> (at least as long as the levels)
    /// and reads the percentiles off it. No levels give all zeros.
    /// </summary>
    public static ScopeCalibrationStatistics Calculate(float[] scratch, ReadOnlySpan<float> levels)
    {
        if (levels.IsEmpty) return default;
        var sorted = scratch.AsSpan(0, levels.Length);
        levels.CopyTo(sorted);
        sorted.Sort();
        return new(sorted[0], At(sorted, 0.20), At(sorted, 0.50), At(sorted, 0.80), At(sorted, 0.97), sorted[^1]);
    }

    private static float At(Span<float> sorted, double share) => sorted[(int)Math.Round(share * (sorted.Length - 1))];
}
