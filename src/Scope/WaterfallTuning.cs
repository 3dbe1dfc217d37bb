namespace FT710Remote.Scope;

/// <summary>
/// Operator waterfall tuning. <c>Floor</c> is the black point. <c>BlackWidth</c> is the width of the black band over
/// the full noise ramp.
/// </summary>
public readonly record struct WaterfallTuning(float Floor, float BlackWidth)
{
    /// <summary>The default tuning: floor 0.05, black width 1.0.</summary>
    public static readonly WaterfallTuning Default = new(0.05f, 1.0f);

    /// <summary>Floor slider bounds — the black point.</summary>
    public const float FloorMin = 0f, FloorMax = 0.3f;

    /// <summary>Black width slider bounds — the width of the black band over the full ramp.</summary>
    public const float BlackWidthMin = 0.25f, BlackWidthMax = 4f;

    /// <summary>
    /// NaN from a slider or stored setting falls back to the default part instead of passing
    /// through Clamp.
    /// </summary>
    public WaterfallTuning Clamp() => new(float.IsNaN(Floor) ? Default.Floor : Math.Clamp(Floor, FloorMin, FloorMax),
        float.IsNaN(BlackWidth) ? Default.BlackWidth : Math.Clamp(BlackWidth, BlackWidthMin, BlackWidthMax));
    /// <summary>
    /// Record equality compares both floats exactly, so a value only close to the default is not
    /// default.
    /// </summary>
    public bool IsDefault => this == Default;
}
