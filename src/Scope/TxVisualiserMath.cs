namespace FT710Remote.Scope;

/// <summary>The transmit visualiser's level: output power as a share of the set power, eased over time.</summary>
public static class TxVisualiserMath
{
    private const float AttackSeconds = 0.04f;
    private const float ReleaseSeconds = 0.25f;

    /// <summary>Measured output as a share (0..1) of the set power; no set power reads as 0.</summary>
    public static float Level(double watts, double setWatts) =>
        setWatts <= 0 ? 0f : (float)Math.Clamp(watts / setWatts, 0, 1);

    /// <summary>
    /// One step of <paramref name="current"/> towards <paramref name="target"/>: quick on the way up
    /// while transmitting, slower on the way down and after transmit ends.
    /// </summary>
    public static float Smooth(float current, float target, float dt, bool transmitting)
    {
        float tau = transmitting && target > current ? AttackSeconds : ReleaseSeconds;
        return current + (target - current) * (1f - MathF.Exp(-Math.Max(0f, dt) / tau));
    }
}
