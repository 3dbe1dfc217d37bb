using System.Globalization;
using FT710Remote.Themes;

namespace FT710Remote.Scope;

/// <summary>The scope's frequency axis: where its ticks go and what they read, and the strip's colour.</summary>
public static class FrequencyScale
{
    private static readonly long[] Steps = { 1, 2, 5 };

    /// <summary>The axis strip's colour for the active theme, 0..255 per channel.</summary>
    public static (byte R, byte G, byte B) ThemeBackground() =>
        ThemeManager.UsesTsScope ? ((byte)0, (byte)0, (byte)0)
        : ThemeManager.IsInstrumentBlue ? ((byte)6, (byte)10, (byte)18)
        : ThemeManager.IsMatrix ? ((byte)2, (byte)8, (byte)4)
        : ((byte)6, (byte)10, (byte)11);

    /// <summary>
    /// Ticks on round frequencies (1, 2 or 5 times a power of ten hertz) spaced at least
    /// <paramref name="minPixels"/> apart, each as its share of the width (0..1) and its label in
    /// MHz, with as many decimals as the step needs.
    /// </summary>
    public static (double Position, string Label)[] Ticks(long leftHz, long spanHz, double width, double minPixels)
    {
        if (spanHz <= 0 || width <= 0) return [];
        long step = 1;
        for (long decade = 1; ; decade *= 10)
        {
            step = Steps.Select(s => s * decade).FirstOrDefault(s => s * width / spanHz >= minPixels);
            if (step > 0) break;
        }
        int decimals = Math.Clamp(6 - (int)Math.Floor(Math.Log10(step)), 3, 6);
        var ticks = new List<(double, string)>();
        for (long hz = (leftHz + step - 1) / step * step; hz <= leftHz + spanHz; hz += step)
            ticks.Add(((double)(hz - leftHz) / spanHz,
                (hz / 1e6).ToString("F" + decimals, CultureInfo.InvariantCulture)));
        return ticks.ToArray();
    }
}
