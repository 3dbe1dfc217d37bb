namespace FT710Remote.Radio;

/// <summary>The tuning step and scope span index remembered for one band and mode.</summary>
public sealed record BandTuning(long StepHz, int SpanIndex);
