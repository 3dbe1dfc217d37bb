using System.Globalization;

namespace FT710Remote.Scope;

/// <summary>
/// The AF spectrum's sums: its columns and segments, the level of each column from the FFT's
/// powers, the bars' rise and fall, and the axis labels. Levels run from 0 down to -80 dBFS.
/// </summary>
public static class AfSpectrumDisplayMath
{
    private const double FloorDb = -80;
    private const double ColumnPitchDip = 6, RowPitchDip = 4;
    private const double RiseSeconds = 0.02, FallSeconds = 0.35;

    public static string LevelLabel(double db) => db.ToString("0", CultureInfo.InvariantCulture);

    /// <summary>"500", "1.5k"; the last label carries its unit ("4 kHz").</summary>
    public static string FrequencyLabel(double hz, bool last) => hz < 1000
        ? hz.ToString("0", CultureInfo.InvariantCulture) + (last ? " Hz" : "")
        : (hz / 1000).ToString("0.#", CultureInfo.InvariantCulture) + (last ? " kHz" : "k");

    public static int ColumnCount(double width) => Math.Clamp((int)(width / ColumnPitchDip), 8, 128);

    public static int RowCount(double height) => Math.Clamp((int)(height / RowPitchDip), 4, 64);

    /// <summary>
    /// A column's amplitude over FFT bins [<paramref name="fromBin"/>, <paramref name="toBin"/>):
    /// the strongest bin's, so a tone narrower than the column shows at its full level. The powers
    /// are scaled so a full-scale sine reads 1.
    /// </summary>
    public static double ColumnMagnitude(float[] powers, double fromBin, double toBin)
    {
        int first = Math.Clamp((int)Math.Floor(fromBin), 0, powers.Length - 1);
        int last = Math.Clamp((int)Math.Ceiling(toBin) - 1, first, powers.Length - 1);
        float strongest = 0;
        for (int bin = first; bin <= last; bin++) strongest = Math.Max(strongest, powers[bin]);
        return Math.Sqrt(strongest);
    }

    /// <summary>dBFS onto 0..1 of the bar height.</summary>
    public static double Normalise(double db) => Math.Clamp((db - FloorDb) / -FloorDb, 0, 1);

    /// <summary>A bar rises to a louder level almost at once and falls back slowly.</summary>
    public static double Envelope(double level, double target, double elapsedSeconds) =>
        level + (target - level) * (1 - Math.Exp(-elapsedSeconds / (target > level ? RiseSeconds : FallSeconds)));

    /// <summary>Segments lit for a bar <paramref name="rowsHigh"/> rows high; within three quarters of a segment of what is lit, it stays, so the top segment does not flicker.</summary>
    public static int LitSegments(int lit, double rowsHigh, int rows)
    {
        int rounded = (int)Math.Floor(rowsHigh + 0.5);
        if (rounded != lit && Math.Abs(rowsHigh - lit) < 0.75) rounded = lit;
        return Math.Clamp(rounded, 0, rows);
    }
}
