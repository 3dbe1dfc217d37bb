/*
 * Gives each rig parameter its own bit, from 0x1 for Unknown up to 0x40000000 for Fm, so any set
 * of parameters fits in one int mask built with OR and tested with AND; no two constants share a
 * bit.
 */
namespace FT710Remote.OmniRig
{
    internal static class RigParam
    {
        public const int Unknown    = 0x00000001;
        public const int Freq       = 0x00000002;
        public const int FreqA      = 0x00000004;
        public const int FreqB      = 0x00000008;
        public const int Pitch      = 0x00000010;
        public const int RitOffset  = 0x00000020;
        public const int Rit0       = 0x00000040;
        public const int VfoAA      = 0x00000080;
        public const int VfoAB      = 0x00000100;
        public const int VfoBA      = 0x00000200;
        public const int VfoBB      = 0x00000400;
        public const int VfoA       = 0x00000800;
        public const int VfoB       = 0x00001000;
        public const int VfoEqual   = 0x00002000;
        public const int VfoSwap    = 0x00004000;
        /// <summary>
        /// On and off states take separate bits rather than one toggle bit, so each can be set or
        /// tested alone.
        /// </summary>
        public const int SplitOn    = 0x00008000;
        public const int SplitOff   = 0x00010000;
        public const int RitOn      = 0x00020000;
        public const int RitOff     = 0x00040000;
        public const int XitOn      = 0x00080000;
        public const int XitOff     = 0x00100000;
        public const int Rx         = 0x00200000;
        public const int Tx         = 0x00400000;
        public const int CwU        = 0x00800000;
        public const int CwL        = 0x01000000;
        public const int SsbU       = 0x02000000;
        public const int SsbL       = 0x04000000;
        public const int DigU       = 0x08000000;
        public const int DigL       = 0x10000000;
        public const int Am         = 0x20000000;
        /// <summary>
        /// Bit 31 stays free, since 0x80000000 would not fit a signed int constant.
        /// </summary>
        public const int Fm         = 0x40000000;
    }
}
