namespace FT710Remote.ViewModels;

/// <summary>
/// frequency step offered for a sweep.
/// </summary>
public sealed record SweepStep(long Hz)
{
    public override string ToString() => $"{Hz / 1000} kHz";
}
