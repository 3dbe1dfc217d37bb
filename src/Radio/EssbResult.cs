namespace FT710Remote.Radio;

/// <summary>
/// What one engagement or revert of the eSSB profile did.
/// </summary>
public readonly record struct EssbResult(EssbOutcome Outcome, string Detail, bool Wide = false);
