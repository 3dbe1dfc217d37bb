/*
 * Chooses whether an SWR sweep keys once per point or transmits continuously.
 */
namespace FT710Remote.Radio
{
    public enum SwrSweepMethod { KeyPerPoint, ContinuousTx }
}
