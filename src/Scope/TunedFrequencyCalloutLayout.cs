namespace FT710Remote.Scope;

/// <summary>Where the re-drawn tuned frequency and its leader line go: which
/// side of the readout to open on, and the row that holds the text.</summary>
public readonly record struct TunedFrequencyCalloutLayout(
    bool FlipLeft,
    float LeaderStartX,
    float LeaderEndX,
    float TextLeft,
    float TextTop,
    float TextWidth,
    float TextHeight,
    float CenterY);
