using System;

namespace FT710Remote.Wspr;

/// <summary>
/// One other station that heard us - a row of the WSPR database, not live
/// data. Received from <c>wspr.rx</c>: every decode a reporting
/// receiver made that named our callsign.
/// </summary>
public sealed record WsprSpot(
    DateTime TimeUtc,
    string Receiver,
    string ReceiverLocator,
    double Latitude,
    double Longitude,
    long FrequencyHz,
    int Snr,
    int DistanceKm,
    int PowerDbm)
{
    /// <summary>
    /// Derived on every read from FrequencyHz, not stored.
    /// </summary>
    public string BandName => WsprBands.NameFor(FrequencyHz);
}
