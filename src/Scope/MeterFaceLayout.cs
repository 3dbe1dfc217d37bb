using System.Windows;

namespace FT710Remote.Scope;

/// <summary>
/// The radio's own meter-face coordinates: the face is a fixed 784x370dip,
/// so every pivot, arc and scale position here is a fixed face coordinate —
/// the scale runs from x=85 over 614dip — nothing recomputed from the
/// widget's own size.
/// </summary>
static class MeterFaceLayout
{
    /// <summary>
    /// Every constant below is in these face dips; Fit scales the whole face to the host.
    /// </summary>
    internal const double Width = 784, Height = 370;

    /// <summary>The needle pivot's center, its radius and its rim band's
    /// width, in face dips.</summary>
    internal static Point Pivot => new(392, 260);
    internal const double PivotRadius = 11;
    internal const double PivotRimWidth = 3;

    /// <summary>Piecewise-linear map per unit from the reading fraction
    /// (input) to the position along the scale (output).</summary>
    internal static readonly double[] SignalInput =
    {
        0, 12 / 255.0, 40 / 255.0, 65 / 255.0, 95 / 255.0, 130 / 255.0, 172 / 255.0, 220 / 255.0, 1,
    };
    /// <summary>
    /// Two leading zeros keep the needle pinned at the scale start for readings up to 12/255 before
    /// it starts to move.
    /// </summary>
    internal static readonly double[] SignalPosition = { 0, 0, 0.13, 0.27, 0.41, 0.54, 0.71, 0.87, 1 };
    internal static readonly double[] PowerInput = { 0, 10 / 150.0, 50 / 150.0, 100 / 150.0, 1 };
    internal static readonly double[] PowerPosition = { 0, 0.17, 0.45, 0.77, 1 };
    internal static readonly double[] SwrInput = { 0, 52 / 255.0, 89 / 255.0, 126 / 255.0, 236 / 255.0, 1 };
    internal static readonly double[] SwrPosition = { 0, 0.18, 0.34, 0.56, 0.8, 1 };

    /// <summary>
    /// Linear interpolation between neighbouring breakpoints; e.g. S at 26/255 falls halfway
    /// between 12/255 and 40/255 and gives 0.065.
    /// </summary>
    internal static double Position(MeterKind kind, double fraction)
    {
        var (input, output) = kind switch
        {
            MeterKind.S => (SignalInput, SignalPosition),
            MeterKind.PO => (PowerInput, PowerPosition),
            MeterKind.SWR => (SwrInput, SwrPosition),
            _ => (System.Array.Empty<double>(), System.Array.Empty<double>()),
        };
        // Input arrays must start at 0 and rise strictly to 1, or the matching step divides by
        // zero or is never reached.
        fraction = Math.Clamp(fraction, 0, 1);
        for (int i = 1; i < input.Length; i++)
            if (fraction <= input[i])
                return output[i - 1] + (output[i] - output[i - 1])
                    * (fraction - input[i - 1]) / (input[i] - input[i - 1]);
        // Reached only by a kind with no table, where the position is the fraction itself.
        return fraction;
    }

    /// <summary>The face coordinate at <paramref name="position"/> along the
    /// scale's arc, plus <paramref name="offset"/> dips along its outward
    /// normal (positive = raised above the arc).</summary>
    internal static Point PointAt(double position, double offset = 0)
    {
        position = Math.Clamp(position, 0, 1);
        // The arc is a parabola from (85,164) to (699,164) rising 76 dip at its middle; dy is its
        // slope, zero at position 0.5.
        double dy = 304 * (2 * position - 1) / 614, slope = Math.Sqrt(1 + dy * dy);
        // The offset moves along the unit normal (dy, -1)/slope, so a positive offset moves up the
        // face, toward smaller y.
        return new Point(85 + 614 * position + offset * dy / slope,
                         164 - 304 * position * (1 - position) - offset / slope);
    }

    /// <summary>Maps the 784x370 face onto a host rectangle, centered.</summary>
    internal static (double Scale, double OffX, double OffY) Fit(double width, double height)
    {
        // The smaller ratio fits the whole face; e.g. a 1568x370 host gives scale 1 and OffX 392.
        double scale = Math.Min(width / Width, height / Height);
        return (scale, (width - Width * scale) / 2, (height - Height * scale) / 2);
    }
}
