/*
 * Holds the fixed numbers of the transmit voice chain: equaliser corners and gains, dynamics
 * curves, leveler limits and rates, mix, clipper and limiter settings, and the low-end and exciter
 * bands. InputLeveler reads its leveler values from here, but EnvelopeDynamics writes the same
 * expander and compressor numbers as its own literals, so editing those constants alone leaves its
 * curves unchanged.
 */
namespace FT710Remote.Audio;

/// <summary>Transmit voice bandwidth.</summary>
public enum TxVoiceBandwidth
{
    Standard,
    Wide
}

/// <summary>Fixed parameters of the transmit voice processing chain.</summary>
public static class TxVoiceDesign
{
    // Equalisation
    public const double HighPassHz = 48;
    public const double WarmthHz = 85;
    public const double WarmthDb = 3;
    public const double WarmthQ = 1.4;
    public const double MudHz = 250;
    public const double MudDb = -3.5;
    public const double MudQ = 2;
    public const double WidePresenceHz = 3650;
    public const double WidePresenceDb = 4;
    public const double WidePresenceQ = 1.2;
    public const double WideLowPassHz = 3950;
    public const double StdPresenceHz = 2750;
    public const double StdPresenceDb = 4;
    public const double StdPresenceQ = 1.4;
    public const double StdLowPassHz = 3000;

    // Expander
    public const double ExpanderThresholdDb = -45;
    public const double ExpanderRatio = 2;
    public const double ExpanderMaxCutDb = 12;
    public const double ExpanderAttackMs = 5;
    public const double ExpanderReleaseMs = 150;

    // Compressor
    public const double CompThresholdDb = -24;
    public const double CompRatio = 3;
    public const double CompKneeDb = 6;
    public const double CompMakeupDb = 10;
    public const double CompAttackMs = 5;
    public const double CompReleaseMs = 150;
    public const double CompRmsMs = 10;

    // Input leveler
    public const double LevelerTargetDb = -20;
    public const double LevelerMaxCutDb = 24;
    public const double LevelerMaxBoostDb = 6;
    public const double LevelerRmsMs = 50;
    public const double LevelerDownDbPerSec = 60;
    public const double LevelerUpDbPerSec = 4;
    public const double LevelerSilenceDb = -50;
    public const double LevelerPauseBelowTargetDb = 12;

    // Mix, clipper and limiter
    public const double DryGainDb = 6;
    public const double DensityDb = 6;
    public const double ClipKnee = 0.5;
    public const double ClipCeiling = 0.8;
    public const double LimiterLookaheadMs = 3;
    public const double LimiterReleaseMs = 60;
    public const float LimiterCeiling = 0.84f;
    public const double VoiceFadeMs = 20;

    // Low-end enhancer
    public const double BigBottomLowHz = 60;
    public const double BigBottomHighHz = 110;
    public const double BigBottomHarmLowHz = 120;
    public const double BigBottomHarmHighHz = 400;
    public const double BigBottomFundamentalCut = 0.5;
    public const double BigBottomHarmonicGain = 1.5;

    // Exciter
    public const double ExciterLowHz = 1400;
    public const double ExciterHighHz = 1950;
    public const double ExciterHarmLowHz = 2800;
    public const double ExciterHarmHighHz = 3900;
    public const double ExciterHarmonicGain = 1.5;
}
