namespace FT710Remote.Logbook;

/// <summary>
/// One lookup's answer: what happened, the callsign's data when there is some, and a
/// message for the cases where there is nothing worth showing.
/// </summary>
/// <param name="Outcome">What happened.</param>
/// <param name="Record">The callsign's data when there is some, otherwise null.</param>
/// <param name="Message">A line for the log when there's nothing worth showing (not found, error, offline).</param>
public sealed record QrzLookupResult(QrzOutcome Outcome, QrzRecord? Record, string? Message);
