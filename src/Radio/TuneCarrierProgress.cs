namespace FT710Remote.Radio;

/// <summary>One reading while the tune carrier is keyed.</summary>
public sealed record TuneCarrierProgress(TimeSpan Remaining, double Watts, double Swr);
