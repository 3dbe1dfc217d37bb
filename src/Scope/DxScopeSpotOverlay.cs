using FT710Remote.Cluster;

namespace FT710Remote.Scope;

/// <summary>
/// One DX cluster spot's label on the scope, in DIPs from the panel's top-left: the spot, the x of
/// its frequency (where its leader line runs down to the seam), the label's box and how strongly
/// it is drawn (0..1).
/// </summary>
public sealed record DxScopeSpotOverlay(
    DxSpot Spot,
    double Opacity,
    double FrequencyX,
    double Left,
    double Top,
    double Width,
    double Height);
