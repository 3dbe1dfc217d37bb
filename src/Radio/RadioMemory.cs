/*
 * Converts raw 0 to 255 meter readings into display values. Signal, power and SWR use linear
 * interpolation between calibration points, and ALC uses two straight segments.
 */
namespace FT710Remote.Radio;

internal static class MeterCalibration
{
    private const double AlcRawReference = 0.44;
    private const double AlcDisplayReference = 0.72;

    private static readonly (int Raw, double Db)[] Signal =
    [
        (0, -54), (12, -48), (27, -42), (40, -36), (55, -30), (65, -24), (80, -18),
        (95, -12), (112, -6), (130, 0), (150, 10), (172, 20), (190, 30), (220, 40),
        (240, 50), (255, 60),
    ];
    private static readonly (int Raw, double Watts)[] Power =
    [
        (0, 0), (35, 5), (94, 25), (147, 50), (176, 75), (205, 100),
    ];
    private static readonly (int Raw, double Ratio)[] Swr =
    [
        (0, 1), (26, 1.2), (52, 1.5), (89, 2), (126, 3), (173, 4), (236, 5), (255, 25),
    ];

    internal static double SignalDb(int raw) => Interpolate(Signal, raw);
    internal static double PowerWatts(int raw) => Interpolate(Power, raw);
    internal static double SwrRatio(int raw) => Interpolate(Swr, raw);

    internal static double AlcDisplayFraction(int raw)
    {
        var fraction = Math.Clamp(raw / 255d, 0, 1);
        // Raw fractions up to 0.44 stretch over 0 to 0.72 and the rest compress into 0.72 to 1.0;
        // e.g. raw 200 gives 0.784, so 0.72 + 0.344 * 0.5 = 0.892.
        return fraction <= AlcRawReference
            ? fraction * AlcDisplayReference / AlcRawReference
            : AlcDisplayReference + (fraction - AlcRawReference) * 0.28 / 0.56;
    }

    private static double Interpolate((int Raw, double Value)[] curve, int raw)
    {
        // Readings below the first point or above the last return that end point's value.
        if (raw <= curve[0].Raw) return curve[0].Value;
        for (var i = 1; i < curve.Length; i++)
        {
            if (raw > curve[i].Raw) continue;
            var (lowerRaw, lower) = curve[i - 1];
            var (upperRaw, upper) = curve[i];
            // For example, SignalDb(60) falls between (55, -30) and (65, -24), giving -30 + 6 * 5
            // / 10 = -27. Table raw values must rise strictly.
            return lower + (upper - lower) * (raw - lowerRaw) / (upperRaw - lowerRaw);
        }
        return curve[^1].Value;
    }
}

public sealed record RadioMenuOption(string Raw, string Label)
{
    /// <summary>
    /// Anything that shows the option by its string form displays Label, not Raw.
    /// </summary>
    public override string ToString() => Label;
}
