/*
 * Result of applying an SSB profile: Applied, or the reason it was not.
 */
namespace FT710Remote.Radio
{
    public enum SsbProfileApplyStatus
    {
        Applied,
        NotConnected,
        WrongMode,
        TxBandwidthUnavailable
    }
}
