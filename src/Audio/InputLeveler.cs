namespace FT710Remote.Audio;

/// <summary>
/// Listens to the input's own RMS level and steers the input gain within its limits,
/// slowly, toward the speech target. Quiet stretches don't count: only signal above
/// the silence floor whose levelled level is within 12 dB of the target votes on the
/// level, so pauses don't drag the setting around.
/// </summary>
internal sealed class InputLeveler
{
    private readonly double _rmsCoef, _down, _up;
    private double _ms, _gainDb, _gain;

    public InputLeveler(double rate)
    {
        // The RMS time constant comes from the design table, so rate must be the frame rate this
        // is called at.
        _rmsCoef = 1 - Math.Exp(-1 / (TxVoiceDesign.LevelerRmsMs * 0.001 * rate));
        // These are per-call dB steps; at 48000 Hz a 60 dB/s fall is 0.00125 dB per call.
        _down = TxVoiceDesign.LevelerDownDbPerSec / rate;
        _up = TxVoiceDesign.LevelerUpDbPerSec / rate;
        _gain = 1;
    }

    /// <summary>Current steered input gain, in dB.</summary>
    public double GainDb => _gainDb;

    /// <summary>Clears level memory.</summary>
    public void Reset() => _ms = 0;

    /// <summary>Folds one frame's sample peak in, steers the gain toward the speech
    /// target, and returns the gain to apply to that frame.</summary>
    public double Process(double peak)
    {
        // A running mean square of the frame peaks, not of every sample.
        _ms += (peak * peak - _ms) * _rmsCoef;
        // The -180 floor keeps silence below the silence threshold, so it never votes.
        double levelDb = _ms > 1e-18 ? 10 * Math.Log10(_ms) : -180;
        if (levelDb > TxVoiceDesign.LevelerSilenceDb                 // not a pause
            && levelDb + _gainDb > TxVoiceDesign.LevelerTargetDb - TxVoiceDesign.LevelerPauseBelowTargetDb)  // and not air/noise
        {
            double want = Math.Clamp(TxVoiceDesign.LevelerTargetDb - levelDb,
                -TxVoiceDesign.LevelerMaxCutDb, TxVoiceDesign.LevelerMaxBoostDb);
            double was = _gainDb;
            if (want < _gainDb) _gainDb = Math.Max(want, _gainDb - _down);  // loud: cut fast
            else if (want > _gainDb) _gainDb = Math.Min(want, _gainDb + _up);  // quiet: ride up slow
            // Pow is recomputed only when the dB gain moved, since it is costly per sample.
            if (_gainDb != was) _gain = Math.Pow(10, _gainDb / 20);
        }
        // During pauses the last gain is held rather than reset.
        return _gain;
    }
}
