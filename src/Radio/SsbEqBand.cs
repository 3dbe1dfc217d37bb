namespace FT710Remote.Radio;

/// <summary>
/// One EQ band of a transmit audio profile: band index, the band's base frequency and the centre
/// frequency in hertz, level in dB and bandwidth.
/// </summary>
public sealed record SsbEqBand(int Band, int FreqBase, int FreqHz, int LevelDb, int Bwth)
{
    /// <summary>The radio's frequency register: 100 Hz steps above the band's base (0 200 gives 2).</summary>
    public int FreqIdx => (FreqHz - FreqBase) / 100;
}
