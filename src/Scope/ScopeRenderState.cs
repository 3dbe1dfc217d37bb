/*
 * Immutable snapshot of everything needed to draw one scope frame: the displayed and source
 * frequency windows, the bin range, the tuning marker and passband, the level limits, plus
 * optional styling, overlay, hover and transmit details whose defaults let callers pass only the
 * leading fields.
 */
namespace FT710Remote.Scope;

using System.Collections.Generic;

/// <summary>
/// As a readonly record struct it compares by value across every member, and "with" expressions
/// give altered copies.
/// </summary>
public readonly record struct ScopeRenderState(
    long DisplayLeftHz,
    long DisplaySpanHz,
    long SourceLeftHz,
    long SourceSpanHz,
    int FirstBin,
    int LastBin,
    long MarkerHz,
    long PassbandWidthHz,
    long ShiftHz,
    bool LowerSideband,
    bool CenteredPassband,
    float LevelLow,
    float LevelHigh,
    bool Grid = true,
    bool Axis = true,
    bool Fill = true,
    bool Shadows = true,
    float Contrast = 1f,
    int Averaging = 4,
    int Peak = 4,
    float PixelsPerDip = 1f,
    int WaterfallSpeed = 4,
    float LevelDb = -30f,
    bool Layered = false,
    bool CwZero = false,
    bool TunedCallout = false,
    uint CalloutAccentArgb = 0,
    IReadOnlyList<DxScopeSpotOverlay>? DxSpotOverlays = null,
    uint DxSpotAccentArgb = 0,
    long? HoverFrequencyHz = null,
    float HoverX = 0f,
    float HoverY = 0f,
    float TxLevel = 0f,
    float TxDrive = 0f,
    bool Transmitting = false,
    float SpectrumSeam = ScopeRenderState.DefaultSpectrumSeam,
    float SpectrumTopClearance = 0f,
    long SplitTxHz = 0,
    bool ScaleAtSeam = false,
    ScopeFrameData? TxFrame = null)
{
    /// <summary>
    /// Must be a const so it can serve as the compile-time default of the SpectrumSeam parameter
    /// above.
    /// </summary>
    public const float DefaultSpectrumSeam = 0.42f;
}
