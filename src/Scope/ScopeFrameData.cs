namespace FT710Remote.Scope;

/// <summary>
/// One decoded scope frame: the window it covers and its bin levels.
/// </summary>
/// <param name="CenterHz">Centre frequency of the window.</param>
/// <param name="SpanHz">Width of the window.</param>
/// <param name="WindowLeftHz">Left edge of the window, or null when the frame gives none (then it is CenterHz - SpanHz / 2).</param>
/// <param name="FirstBin">First bin that holds data.</param>
/// <param name="LastBin">Last bin that holds data.</param>
/// <param name="Bins">Bin levels, 0..1, ScopeSignalProcessor.BinCount of them.</param>
/// <param name="TransmitFlag">The radio marked the frame as taken while transmitting.</param>
public readonly record struct ScopeFrameData(
    long CenterHz,
    long SpanHz,
    long? WindowLeftHz,
    int FirstBin,
    int LastBin,
    float[] Bins,
    bool TransmitFlag);
