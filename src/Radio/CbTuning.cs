/*
 * Declares the CB regions and whether tuning is channelized or free.
 */
namespace FT710Remote.Radio
{
    public enum CbRegion { UK, CEPT, USA, PL, DE }

    public enum CbTuningMode { Channelized, FreeTune }
}
