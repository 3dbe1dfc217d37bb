namespace FT710Remote.Wspr;

/// <summary>
/// Positional record, so equality compares all seven values and ToString prints them.
/// </summary>
public sealed record WsprDecoded(
    string Call,
    string Grid,
    int Dbm,
    int Snr,
    double Dt,      // seconds from nominal TX start
    double AudioHz, // frequency offset within WSPR band
    int Drift);     // Hz/min
