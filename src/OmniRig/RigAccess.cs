/*
 * Groups RigParam bit values into small enums, one per kind of rig setting, so a VFO, split, mode
 * or RIT value can be typed on its own. Each member equals its RigParam bit, so casting between
 * these enums and RigParam leaves the bit unchanged.
 */
namespace FT710Remote.OmniRig;

/// <summary>
/// The RigParamX bits under the names the COM objects use, one enum per kind of value. The values
/// are <see cref="RigParam"/>'s, so both name the same bit.
/// </summary>
internal static class RigAccess
{
    /// <summary>
    /// Flags lets several Pm members be combined with OR into one mask, such as FreqA | ModeUSB,
    /// because each member is a single RigParam bit.
    /// </summary>
    [Flags]
    internal enum Pm
    {
        Freq = RigParam.Freq,
        FreqA = RigParam.FreqA,
        FreqB = RigParam.FreqB,
        Pitch = RigParam.Pitch,
        RitOffset = RigParam.RitOffset,
        VfoAA = RigParam.VfoAA,
        VfoAB = RigParam.VfoAB,
        VfoBA = RigParam.VfoBA,
        VfoBB = RigParam.VfoBB,
        VfoA = RigParam.VfoA,
        VfoB = RigParam.VfoB,
        VfoEqual = RigParam.VfoEqual,
        VfoSwap = RigParam.VfoSwap,
        SplitOn = RigParam.SplitOn,
        SplitOff = RigParam.SplitOff,
        RitOn = RigParam.RitOn,
        RitOff = RigParam.RitOff,
        XitOn = RigParam.XitOn,
        XitOff = RigParam.XitOff,
        Rx = RigParam.Rx,
        Tx = RigParam.Tx,
        /// <summary>
        /// ModeCW maps to RigParam.CwU and ModeCWR to CwL, while ModeDatU pairs with DigU and
        /// ModeDatD with DigL.
        /// </summary>
        ModeCW = RigParam.CwU,
        ModeCWR = RigParam.CwL,
        ModeUSB = RigParam.SsbU,
        ModeLSB = RigParam.SsbL,
        ModeDatU = RigParam.DigU,
        ModeDatD = RigParam.DigL,
        ModeAM = RigParam.Am,
        ModeFM = RigParam.Fm,
    }

    internal enum Vf
    {
        VfoAA = RigParam.VfoAA,
        VfoAB = RigParam.VfoAB,
        VfoBA = RigParam.VfoBA,
        VfoBB = RigParam.VfoBB,
        VfoA = RigParam.VfoA,
        VfoB = RigParam.VfoB,
    }

    internal enum SplitState
    {
        SplitOn = RigParam.SplitOn,
        SplitOff = RigParam.SplitOff,
    }

    /// <summary>
    /// Md names three of Pm's mode values, so a mode bit outside these casts to an unnamed Md
    /// value.
    /// </summary>
    internal enum Md
    {
        ModeCW = RigParam.CwU,
        ModeCWR = RigParam.CwL,
        ModeLSB = RigParam.SsbL,
    }

    internal enum RitSta
    {
        RitOn = RigParam.RitOn,
    }
}
