namespace FT710Remote.Logbook;

/// <summary>The outcome of a QRZ.com logbook upload.</summary>
public sealed record QrzUploadResult(QrzUploadOutcome Outcome, long? LogId, string? Message);
