using System.Collections.Generic;
using System.Linq;

namespace FT710Remote.Radio;

/// <summary>
/// The FM audio values the Remote engages.
/// </summary>
public static class FmAudioProfile
{
    public const int DefaultUsbModGain = 100;

    public const int MicGain = 10;
    public const int MicEqOn = 1;

    /// <summary>
    /// Each entry is band index, two frequency values, level dB and bandwidth. MicEqRegisters keeps
    /// only FreqIdx, LevelDb and Bwth.
    /// </summary>
    private static readonly IReadOnlyList<SsbEqBand> MicEqValue = new[]
    {
        new SsbEqBand(0, 0, 200, 2, 5),
        new SsbEqBand(1, 600, 700, -2, 5),
        new SsbEqBand(2, 1400, 2400, 3, 5),
    };

    public static IReadOnlyList<SsbEqBand> MicEq => MicEqValue;

    /// <summary>FM and FM-N engage the FM profile.</summary>
    public static bool AppliesTo(string mode) => mode is "FM" or "FM-N";

    /// <summary>
    /// The MIC EQ register values: per band frequency index, level dB,
    /// bandwidth, in MicEq's order.
    /// </summary>
    public static int[] MicEqRegisters() => MicEq
        .SelectMany(band => new[] { band.FreqIdx, band.LevelDb, band.Bwth })
        .ToArray();
}
