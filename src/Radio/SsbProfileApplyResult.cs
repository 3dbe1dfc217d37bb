namespace FT710Remote.Radio;

/// <summary>Whether an SSB voice profile was sent, and why not when it was not.</summary>
public readonly record struct SsbProfileApplyResult(bool Ok, SsbProfileApplyStatus Status);
