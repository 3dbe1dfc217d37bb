namespace FT710Remote.Scope;

/// <summary>Damped-spring motion for animated traces; the renderer's ScopeD3DRenderer.SpringStep is its float twin.</summary>
public static class SpringMath
{
    /// <summary>
    /// One critically damped spring step towards the target, in substeps of at most 12 ms. The
    /// spring's natural frequency is <paramref name="riseHz"/> while the target is above the value
    /// and <paramref name="fallHz"/> while it is below.
    /// </summary>
    public static void Spring(ref double value, ref double velocity, double target, double dt, double riseHz, double fallHz)
    {
        int substeps = Math.Max(1, (int)Math.Ceiling(dt / 0.012));
        double subDt = dt / substeps;
        for (int i = 0; i < substeps; i++)
        {
            double rate = 2 * Math.PI * (target > value ? riseHz : fallHz);
            velocity += (rate * rate * (target - value) - 2 * rate * velocity) * subDt;
            value += velocity * subDt;
        }
    }
}
