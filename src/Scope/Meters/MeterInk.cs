using System.Windows.Media;

namespace FT710Remote.Scope.Meters;

/// <summary>
/// One colour grade of a meter (normal, amber, red or peak): the lit accent and the readout text.
/// The palettes also hand each grade its dim unlit colour and an optional glow pen, which no face
/// draws with. The text brush is frozen, so any thread may draw with it.
/// </summary>
internal sealed class MeterInk
{
    public MeterInk(Color accent, Color dim, Color text, Pen? glow)
    {
        AccentColor = accent;
        Text = SdrPalette.Solid(text);
    }

    internal Color AccentColor { get; }
    internal Brush Text { get; }
}
