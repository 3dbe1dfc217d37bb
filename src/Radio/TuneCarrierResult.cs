namespace FT710Remote.Radio;

/// <summary>How a tune carrier run ended, and how long the radio was keyed.</summary>
public sealed record TuneCarrierResult(bool Completed, string Message, TimeSpan Keyed);
