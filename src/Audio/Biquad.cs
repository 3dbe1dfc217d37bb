using System.Numerics;

namespace FT710Remote.Audio;

/// <summary>
/// One direct-form biquad section (RBJ cookbook coefficients). Stateful: keep one
/// instance per channel so consecutive samples stay continuous.
/// </summary>
public sealed class Biquad
{
    /// <summary>
    /// Coefficients are stored already divided by a0, so Process never divides and the
    /// denominator's leading term is taken as 1.
    /// </summary>
    private double _b0, _b1, _b2, _a1, _a2;
    /// <summary>
    /// Transposed direct-form II state: two delay values carry the previous samples' contributions
    /// into the next output.
    /// </summary>
    private double _z1, _z2;

    /// <summary>Builds the normalised section (a0 pre-divided) from raw RBJ terms.</summary>
    private Biquad(double b0, double b1, double b2, double a0, double a1, double a2)
    {
        _b0 = b0 / a0;
        _b1 = b1 / a0;
        _b2 = b2 / a0;
        _a1 = a1 / a0;
        _a2 = a2 / a0;
    }

    /// <summary>Filters one sample through this section, advancing its state.</summary>
    public double Process(double x)
    {
        // Order matters: y must be computed from the old _z1 before _z1 and _z2 are overwritten
        // with terms that depend on y.
        double y = _b0 * x + _z1;
        _z1 = _b1 * x - _a1 * y + _z2;
        _z2 = _b2 * x - _a2 * y;
        return y;
    }

    /// <summary>Filters one sample through a cascade, in order.</summary>
    public static double Run(Biquad[] sections, double x)
    {
        // Sections run in array order; for pure cascades the magnitude is order-independent, but
        // state is per section, so an array must not be shared between channels.
        for (int i = 0; i < sections.Length; i++) x = sections[i].Process(x);
        return x;
    }

    /// <summary>Clears the section state.</summary>
    public void Reset()
    {
        _z1 = 0;
        _z2 = 0;
    }

    /// <summary>Copies coefficients from another section without resetting state.</summary>
    internal void CopyCoefficients(Biquad other)
    {
        // State is kept so coefficients can be swapped mid-stream without a click from zeroing the
        // delays; a large change can still produce a transient.
        _b0 = other._b0;
        _b1 = other._b1;
        _b2 = other._b2;
        _a1 = other._a1;
        _a2 = other._a2;
    }

    /// <summary>Magnitude of this section's response at a frequency.</summary>
    public double Magnitude(double hz, double rate)
    {
        // Evaluates H(z) on the unit circle at z = e^{jw}; for example 1000 Hz at 48000 Hz gives w
        // of about 0.131 rad.
        double w = 2 * Math.PI * hz / rate;
        Complex z1 = Complex.FromPolarCoordinates(1, -w);
        Complex z2 = z1 * z1;
        Complex num = _b0 + _b1 * z1 + _b2 * z2;
        Complex den = 1 + _a1 * z1 + _a2 * z2;
        return (num / den).Magnitude;
    }

    /// <summary>Combined magnitude in dB of a cascade at a frequency.</summary>
    public static double MagnitudeDb(IEnumerable<Biquad> sections, double hz, double rate) =>
        sections.Sum(s => 20 * Math.Log10(Math.Max(s.Magnitude(hz, rate), 1e-12)));

    /// <summary>RBJ low-pass.</summary>
    public static Biquad LowPass(double hz, double q, double rate)
    {
        double w = 2 * Math.PI * hz / rate;
        double cos = Math.Cos(w), alpha = Math.Sin(w) / (2 * q);
        return new Biquad((1 - cos) / 2, 1 - cos, (1 - cos) / 2, 1 + alpha, -2 * cos, 1 - alpha);
    }

    /// <summary>RBJ high-pass.</summary>
    public static Biquad HighPass(double hz, double q, double rate)
    {
        double w = 2 * Math.PI * hz / rate;
        double cos = Math.Cos(w), alpha = Math.Sin(w) / (2 * q);
        return new Biquad((1 + cos) / 2, -(1 + cos), (1 + cos) / 2, 1 + alpha, -2 * cos, 1 - alpha);
    }

    /// <summary>RBJ peaking/bell: boost positive, cut negative, unity at 0 dB.</summary>
    public static Biquad Peaking(double hz, double gainDb, double q, double rate)
    {
        // Amplitude uses gainDb/40, not /20, because the peak gain is split between numerator and
        // denominator; +4 dB gives a of about 1.259.
        double a = Math.Pow(10, gainDb / 40);
        double w = 2 * Math.PI * hz / rate;
        double cos = Math.Cos(w), alpha = Math.Sin(w) / (2 * q);
        return new Biquad(1 + alpha * a, -2 * cos, 1 - alpha * a,
                          1 + alpha / a, -2 * cos, 1 - alpha / a);
    }

    /// <summary>Section Qs that make up a Butterworth (maximally flat) response of the given
    /// even order: one second-order section per pair of poles.</summary>
    public static double[] ButterworthQs(int order)
    {
        // Odd orders would need a first-order section, which this class cannot build, so they are
        // rejected.
        if (order < 2 || order % 2 != 0) throw new ArgumentOutOfRangeException(nameof(order), "Even order >= 2.");
        // For example order 4 gives two sections with Q of about 0.541 and 1.307.
        int sections = order / 2;
        var qs = new double[sections];
        for (int k = 0; k < sections; k++)
            qs[k] = 1.0 / (2.0 * Math.Cos(Math.PI * (2 * k + 1) / (2.0 * order)));
        return qs;
    }

    /// <summary>Butterworth low-pass cascade: the -3 dB point lands exactly on <paramref name="hz"/>.</summary>
    public static Biquad[] ButterworthLowPass(double hz, double rate, int order) =>
        ButterworthQs(order).Select(q => LowPass(hz, q, rate)).ToArray();

    /// <summary>Butterworth high-pass cascade: the -3 dB point lands exactly on <paramref name="hz"/>.</summary>
    public static Biquad[] ButterworthHighPass(double hz, double rate, int order) =>
        ButterworthQs(order).Select(q => HighPass(hz, q, rate)).ToArray();
}
