namespace FT710Remote.ViewModels;

/// <summary>
/// a preset sweep range; the name is what the band combo box shows.
/// </summary>
public sealed record SweepBand(string Name, long StartHz, long StopHz)
{
    public override string ToString() => Name;
}
