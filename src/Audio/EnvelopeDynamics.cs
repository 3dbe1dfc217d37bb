namespace FT710Remote.Audio;

/// <summary>
/// Soft-knee dynamics with asymmetric attack/release smoothing of the gain, so the
/// control lags the signal the way a hardware unit's detector does rather than
/// chattering with every syllable. Two instances make the chain: an expander
/// (2:1 below threshold, unity above, reduction capped at 12 dB) and a 3:1
/// compressor levelling the surviving syllables.
/// </summary>
internal sealed class EnvelopeDynamics
{
    private readonly Func<double, double> _gainDb;
    private readonly double _attack, _release, _levelAttack, _levelRelease, _rmsCoef;
    private double _gainState;
    private double _level;

    /// <summary>Most recent smoothed gain applied during processing, in dB.</summary>
    public double LastGainDb => _gainState;

    private EnvelopeDynamics(Func<double, double> gainDb, double attackMs, double releaseMs,
                             double levelReleaseMs, double rate, double rmsMs = 0)
    {
        // Zero means peak detection; a positive value gives a one-pole RMS average, so 10 ms at
        // 48000 Hz gives a coefficient of about 0.00208.
        _rmsCoef = rmsMs > 0 ? 1 - Math.Exp(-1 / (rmsMs * 0.001 * rate)) : 0;
        _gainDb = gainDb;
        // A one-pole coefficient that reaches about 63% of a step in the given time; for example 5
        // ms at 48000 Hz gives about 0.99584.
        _attack = Math.Exp(-1 / (attackMs * 0.001 * rate));
        _release = Math.Exp(-1 / (releaseMs * 0.001 * rate));
        _levelAttack = Math.Exp(-1 / (0.001 * rate));             // ~1 ms: catch transients
        _levelRelease = Math.Exp(-1 / (levelReleaseMs * 0.001 * rate));
    }

    /// <summary>Clears detector and smoothing state.</summary>
    public void Reset() { _gainState = 0; _level = 0; }

    /// <summary>Detects the level, shapes gain, smooths, and returns linear gain.</summary>
    public double Process(double peak)
    {
        double levelDb;
        if (_rmsCoef > 0)   // RMS averaging: compress overall energy, not every consonant spike
        {
            _level += (peak * peak - _level) * _rmsCoef;
            // The level is a mean square, so 10*log10 is the dB conversion; the -180 floor avoids
            // log of zero.
            levelDb = _level > 1e-18 ? 10 * Math.Log10(_level) : -180;
        }
        else
        {
            // Fast rise and slower fall of the peak detector, chosen by whether the new peak is
            // above the held level.
            _level = peak + (_level - peak) * (peak > _level ? _levelAttack : _levelRelease);
            levelDb = _level > 1e-9 ? 20 * Math.Log10(_level) : -180;
        }
        double target = _gainDb(levelDb);
        // Attack applies when gain is falling (more reduction); release applies when it is
        // recovering.
        double coef = target < _gainState ? _attack : _release;
        _gainState = target + (_gainState - target) * coef;
        // Converts the smoothed dB gain to a linear factor; 0 dB returns 1.
        return Math.Pow(10, _gainState / 20);
    }

    /// <summary>Expander: reduces gain below the threshold with a 5 ms attack and a
    /// 150 ms release.</summary>
    public static EnvelopeDynamics Expander(double rate, Func<double>? thresholdDb = null) =>
        new(level => ExpanderCurveDb(level, (thresholdDb ?? (() => -45.0))()), 5, 150, 60, rate);

    /// <summary>Expander curve: 2:1 below the threshold, unity above, capped at 12 dB.</summary>
    public static double ExpanderCurveDb(double levelDb, double thresholdDb = -45) =>
        levelDb >= thresholdDb ? 0 : -Math.Min(12, (thresholdDb - levelDb) * (2 - 1));

    /// <summary>Compressor: the soft-knee curve with 10 ms RMS averaging, a 5 ms attack
    /// and a 150 ms release.</summary>
    public static EnvelopeDynamics Compressor(double rate) =>
        new(CompressorCurveDb, 5, 150, 30, rate, rmsMs: 10);

    /// <summary>Compressor curve: static gain (dB) at a given input level:
    /// soft knee at -24 dB, ratio 3:1, +10 dB makeup.</summary>
    public static double CompressorCurveDb(double levelDb)
    {
        const double threshold = -24, ratio = 3, knee = 6, makeup = 10;
        double over = levelDb - threshold;
        // Below the knee there is no reduction, inside it a quadratic blend, above it full 3:1; at
        // -18 dB, over = 6 gives -4 dB, so +6 dB net after makeup.
        double reductionDb = 2 * over < -knee ? 0
            : 2 * Math.Abs(over) <= knee ? (1 / ratio - 1) * (over + knee / 2) * (over + knee / 2) / (2 * knee)
            : (1 / ratio - 1) * over;
        return reductionDb + makeup;
    }
}
