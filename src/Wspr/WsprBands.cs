/*
 * Names the band a frequency in hertz falls in, using a fixed table of dial frequencies, or
 * formats it in megahertz when no band is near.
 */
using System;
using System.Globalization;

namespace FT710Remote.Wspr;

public static class WsprBands
{
    public sealed record Band(string Name, long DialHz);

    public static readonly Band[] All =
    [
        new("160m", 1_836_600), new("80m", 3_568_600), new("60m", 5_287_200),
        new("40m", 7_038_600), new("30m", 10_138_700), new("20m", 14_095_600),
        new("17m", 18_104_600), new("15m", 21_094_600), new("12m", 24_924_600),
        new("10m", 28_124_600), new("6m", 50_293_000),
    ];

    public static string NameFor(long hz)
    {
        foreach (var b in All)
        {
            if (Math.Abs(hz - b.DialHz) < 20_000) return b.Name;
        }

        // No band within 20 kHz either side, so 7,100,000 Hz becomes "7.100".
        return (hz / 1.0e6).ToString("0.000", CultureInfo.InvariantCulture);
    }
}
