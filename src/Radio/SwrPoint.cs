namespace FT710Remote.Radio;

/// <summary>One measured point of an SWR sweep: the frequency and the SWR read there.</summary>
public sealed record SwrPoint(long Hz, double Swr);
