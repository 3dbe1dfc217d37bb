namespace FT710Remote.Radio;

/// <summary>
/// A position left on a band: frequency, mode and receive filter width index (null leaves the
/// radio's filter as it is). PowerWatts is the transmit power kept with a CW position, when known.
/// </summary>
public sealed record BandStackEntry(long FrequencyHz, string Mode, int? WidthIndex)
{
    public double? PowerWatts { get; init; }
}
