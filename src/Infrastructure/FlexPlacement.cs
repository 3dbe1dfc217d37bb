/*
 * Holds a desktop layout as an immutable record of optional flag and box positions plus sizes,
 * with the defaults as constants. Sanitised returns a copy in which non-finite positions become
 * null, flag Y and scale fall back to defaults, scale and box sizes are clamped, and the flag is
 * marked docked whenever it has no usable X.
 */
using System;

namespace FT710Remote.Infrastructure;

/// <summary>
/// The user's desktop arrangement — the movable control flag and the draggable status boxes
/// (decode / message / quick options) with their sizes. Positions are optional; a missing or
/// non-finite value is dropped by <see cref="Sanitised"/>, and sizes are clamped to sane bounds.
/// </summary>
public sealed record FlexPlacement(
    bool FlagDocked = true, double? FlagX = null, double FlagY = FlexPlacement.DefaultFlagY, double FlagScale = FlexPlacement.DefaultFlagScale,
    double? DecodeX = null, double? DecodeY = null, double DecodeW = FlexPlacement.DefaultDecodeW, double DecodeH = FlexPlacement.DefaultDecodeH,
    double? MessageX = null, double? MessageY = null, double MessageW = FlexPlacement.DefaultMessageW, double MessageH = FlexPlacement.DefaultMessageH,
    double? OptsX = null, double? OptsY = null)
{
    public const double DefaultFlagY = 8.0;
    public const double DefaultFlagScale = 1.25;
    public const double MinFlagScale = 0.8;
    public const double MaxFlagScale = 2.2;
    public const double DefaultDecodeW = 380, DefaultDecodeH = 127;
    public const double DefaultMessageW = 330, DefaultMessageH = 205;
    /// <summary>
    /// Bounds for Box: a DecodeW of 2000 becomes 1600, one of 100 becomes 220.
    /// </summary>
    public const double MinBoxW = 220, MinBoxH = 80, MaxBoxW = 1600, MaxBoxH = 900;

    /// <summary>
    /// Built from the parameter defaults, so the flag is docked and every position is null.
    /// </summary>
    public static readonly FlexPlacement Default = new();

    /// <summary>
    /// FlagDocked tests the incoming FlagX, so FlagDocked false with FlagX NaN yields FlagX null
    /// and FlagDocked true.
    /// </summary>
    public FlexPlacement Sanitised() => this with
    {
        FlagX = Finite(FlagX),
        FlagY = Finite(FlagY) ?? DefaultFlagY,
        FlagScale = Math.Clamp(Finite(FlagScale) ?? DefaultFlagScale, MinFlagScale, MaxFlagScale),
        FlagDocked = FlagDocked || Finite(FlagX) is null,
        DecodeX = Finite(DecodeX), DecodeY = Finite(DecodeY),
        MessageX = Finite(MessageX), MessageY = Finite(MessageY),
        OptsX = Finite(OptsX), OptsY = Finite(OptsY),
        DecodeW = Box(DecodeW, DefaultDecodeW, MinBoxW, MaxBoxW),
        DecodeH = Box(DecodeH, DefaultDecodeH, MinBoxH, MaxBoxH),
        MessageW = Box(MessageW, DefaultMessageW, MinBoxW, MaxBoxW),
        MessageH = Box(MessageH, DefaultMessageH, MinBoxH, MaxBoxH)
    };

    /// <summary>
    /// Null, NaN and both infinities all map to null.
    /// </summary>
    private static double? Finite(double? v) => v is double d && double.IsFinite(d) ? d : null;
    /// <summary>
    /// Non-finite input takes the fallback because NaN would pass through Math.Clamp unchanged, so
    /// a NaN DecodeW becomes 380.
    /// </summary>
    private static double Box(double v, double fallback, double min, double max)
        => double.IsFinite(v) ? Math.Clamp(v, min, max) : fallback;
}
