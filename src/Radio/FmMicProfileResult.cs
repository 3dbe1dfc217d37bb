namespace FT710Remote.Radio;

/// <summary>
/// What one reassertion of the full FM profile did.
/// </summary>
public readonly record struct FmMicProfileResult(FmMicProfileOutcome Outcome, string Detail);
