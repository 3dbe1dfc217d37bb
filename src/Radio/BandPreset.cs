namespace FT710Remote.Radio;

/// <summary>A band button's default: the frequency and mode used before the band has been visited.</summary>
public sealed record BandPreset(long FrequencyHz, string Mode);
