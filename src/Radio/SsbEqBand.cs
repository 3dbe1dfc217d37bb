namespace FT710Remote.Radio;

/// <summary>
/// One EQ band of a transmit audio profile: band index, frequency register value and its
/// frequency in hertz, level in dB and bandwidth.
/// </summary>
public sealed record SsbEqBand(int Band, int FreqIdx, int FreqHz, int LevelDb, int Bwth);
