using FT710Remote.Radio;

namespace FT710Remote.Logbook;

/// <summary>One plotted station: its most recent QSO, the QSO count, and where
/// it sits on the map.</summary>
public sealed record LogGlobeStation(
    LogEntry Latest, int Qsos, double Lat, double Lon, bool Approximate,
    string? Country, double? DistanceKm)
{
}
