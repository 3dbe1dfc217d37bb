using System.Globalization;

namespace FT710Remote.Scope;

/// <summary>
/// The oscilloscope's sums: how much history a sweep needs, the rising-zero trigger, the
/// auto-ranging vertical scale and its labels. The sweep spans ten divisions.
/// </summary>
public static class OscilloscopeDisplayMath
{
    private const int Divisions = 10;
    private const double MinTimeMs = 1, MaxTimeMs = 500;
    private const double MinSensitivity = 0.25, MaxSensitivity = 32;
    /// <summary>Quietest full scale, -60 dBFS, so silence does not blow the noise up to full height.</summary>
    private const double MinFullScale = 0.001;
    /// <summary>The range falls back to a quieter signal with this time constant, in seconds.</summary>
    private const double ReleaseSeconds = 1.5;
    /// <summary>Head room above the tracked peak, so the trace stays clear of the edges.</summary>
    private const double Headroom = 1.25;

    public static double ClampTimeMs(double timeMs) => Math.Clamp(timeMs, MinTimeMs, MaxTimeMs);

    public static double ClampSensitivity(double sensitivity) => Math.Clamp(sensitivity, MinSensitivity, MaxSensitivity);

    /// <summary>"2 ms/div" for a 20 ms sweep, "100 µs/div" for 1 ms.</summary>
    public static string TimePerDivisionLabel(double timeMs)
    {
        double division = timeMs / Divisions;
        return division >= 1
            ? division.ToString("0.##", CultureInfo.InvariantCulture) + " ms/div"
            : (division * 1000).ToString("0", CultureInfo.InvariantCulture) + " µs/div";
    }

    /// <summary>Samples one sweep shows at the given rate, at least two and at most <paramref name="maximum"/>.</summary>
    public static int WindowSamples(int sampleRate, double timeMs, int maximum) =>
        Math.Clamp((int)Math.Round(sampleRate * timeMs / 1000), 2, Math.Max(2, maximum));

    /// <summary>Two sweeps of history: one to search for the trigger in, one to draw after it.</summary>
    public static int RequiredHistorySamples(int sampleRate, double timeMs) =>
        2 * WindowSamples(sampleRate, timeMs, int.MaxValue);

    /// <summary>The tracked signal range: a louder peak takes over at once, a quieter one is followed slowly.</summary>
    public static double TrackRange(double range, double peak, double elapsedSeconds) =>
        peak >= range ? peak : Math.Max(peak, range * Math.Exp(-elapsedSeconds / ReleaseSeconds));

    /// <summary>The level at the top of the screen: the range with head room, divided by the vertical sensitivity.</summary>
    public static double FullScale(double range, double sensitivity) =>
        Math.Clamp(range * Headroom, MinFullScale, 1) / ClampSensitivity(sensitivity);

    public static double Dbfs(double level) => 20 * Math.Log10(Math.Max(level, 1e-9));

    /// <summary>
    /// The newest rising zero crossing between <paramref name="searchStart"/> and
    /// <paramref name="anchorLimit"/>, as a fractional sample index; the signal must first have
    /// dropped below -<paramref name="hysteresis"/>, so noise around zero does not trigger. NaN
    /// when there is none.
    /// </summary>
    public static double FindTrigger(float[] samples, int searchStart, int anchorLimit, double hysteresis)
    {
        double found = double.NaN;
        bool armed = false;
        for (int i = Math.Max(1, searchStart); i <= anchorLimit && i < samples.Length; i++)
        {
            if (samples[i - 1] <= -hysteresis) armed = true;
            if (!armed || samples[i - 1] >= 0 || samples[i] < 0) continue;
            found = i - 1 + -samples[i - 1] / (samples[i] - samples[i - 1]);
            armed = false;
        }
        return found;
    }
}
