using FT710Remote.Radio;

namespace FT710Remote.ViewModels;

/// <summary>One menu setting as last read from the radio (null raw value: not read).</summary>
public sealed record RadioMenuRow(RadioMenuItem Item, string? Raw)
{
    public string Value => Item.Describe(Raw);
}
