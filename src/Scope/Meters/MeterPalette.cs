/*
 * Supplies the colours, brushes and pens that the meter views draw with, one set per skin index.
 * For(index) clamps the index, folds index 6 onto 7 and builds a palette on first request, then
 * caches it. Indexes 7 and 10 go to the Instrument Blue builder and 8 to the black plate builder;
 * 0 to 5 and 9 go to the shared Build, which picks each value through its light, mono, matrix and
 * grey flags. The static colours and inks feed the builders, and GlowPen, Grey, ToGpu and ToGpuTs
 * turn colours into frozen pens, grey tones and normalized triples. The gradient brushes and glow
 * pens are frozen before they are stored, so a cached palette can be handed to many callers
 * unchanged.
 */
using System;
using System.Windows.Media;

namespace FT710Remote.Scope.Meters;

/// <summary>
/// Shared meter/readout colour set for one meter skin index: the normal,
/// amber, red and peak inks plus the brushes and pens of the needle meters,
/// the glow meters and the GPU-drawn meters.
/// </summary>
internal sealed class MeterPalette
{
    /// <summary>
    /// These are the four reading grades. Build gives the Matrix Green and Grey Glow skins (5 and
    /// 9) one hot ink for amber, red and peak alike, so those skins show no change of grade above
    /// normal. Instrument Blue and the black plate skin reuse their red ink as the peak ink.
    /// </summary>
    internal MeterInk NormalInk { get; init; } = null!;
    internal MeterInk AmberInk { get; init; } = null!;
    internal MeterInk RedInk { get; init; } = null!;
    internal MeterInk PeakInk { get; init; } = null!;

    /// <summary>Brush for unlit status rows and scale text.</summary>
    internal System.Windows.Media.Brush InactiveReadout { get; init; } = null!;

    /// <summary>True only for skin index 3.</summary>
    internal bool IsLightFace { get; init; }

    // ------------------------------------------------------------------
    // Needle meters.
    internal System.Windows.Media.Brush NeedleFaceFill { get; init; } = null!;
    internal System.Windows.Media.Pen NeedleFaceRim { get; init; } = null!;
    internal System.Windows.Media.Pen NeedleArcWhite { get; init; } = null!;
    /// <summary>
    /// In the Instrument Blue and black plate palettes, the 'Blue' arc, tick and scale-text slots
    /// hold that skin's red. In Build they hold the accent, which is ArcBlue for indexes 0 to 3.
    /// </summary>
    internal System.Windows.Media.Pen NeedleArcBlue { get; init; } = null!;
    internal System.Windows.Media.Pen NeedleMinorTickWhite { get; init; } = null!;
    internal System.Windows.Media.Pen NeedleMinorTickBlue { get; init; } = null!;
    /// <summary>
    /// These are the plain colours of the two minor-tick pens. Each builder sets them from the same
    /// colour as the matching pen.
    /// </summary>
    internal System.Windows.Media.Color NeedleTickWhiteColor { get; init; }
    internal System.Windows.Media.Color NeedleTickBlueColor { get; init; }
    internal System.Windows.Media.Brush NeedleScaleText { get; init; } = null!;
    internal System.Windows.Media.Brush NeedleScaleTextBlue { get; init; } = null!;
    internal System.Windows.Media.Brush NeedleTitle { get; init; } = null!;
    internal System.Windows.Media.Pen NeedlePen { get; init; } = null!;
    /// <summary>
    /// SignalNeedlePen and NeedlePen get the same colour in every palette except Monochrome Cyan
    /// (index 4), where the plain needle is MonoHot and the signal needle is MonoAccent. In the
    /// Matrix skins, MatrixHot and GreyHot equal their accents, so both pens match there.
    /// </summary>
    internal System.Windows.Media.Pen SignalNeedlePen { get; init; } = null!;
    /// <summary>
    /// The Matrix skins use 0x0A0E0B here. The other skins in Build use 0x101416, which the
    /// GpuPivotFill default mirrors.
    /// </summary>
    internal System.Windows.Media.Brush NeedlePivotFill { get; init; } = null!;
    internal System.Windows.Media.Pen NeedlePivotRim { get; init; } = null!;

    // ------------------------------------------------------------------
    // Glow meters: plate, separator, tick and value brushes.
    internal System.Windows.Media.Brush GlowBg { get; init; } = null!;
    /// <summary>
    /// The border is a 1-wide pen in every palette.
    /// </summary>
    internal System.Windows.Media.Pen GlowBorder { get; init; } = null!;
    /// <summary>
    /// The base track is always an opaque GlowPen. It is 2 wide in every palette except the light
    /// face (index 3), which uses 1.4.
    /// </summary>
    internal System.Windows.Media.Pen GlowBaseTrack { get; init; } = null!;
    internal System.Windows.Media.Pen GlowTick { get; init; } = null!;
    internal System.Windows.Media.Brush GlowLabel { get; init; } = null!;
    internal System.Windows.Media.Brush GlowTitle { get; init; } = null!;
    internal System.Windows.Media.Color GlowNeon { get; init; }
    internal System.Windows.Media.Color GlowHot { get; init; }
    /// <summary>
    /// SignalHot matches GlowHot in every palette except index 4, where the hot colour is MonoHot
    /// but SignalHot stays MonoAccent.
    /// </summary>
    internal System.Windows.Media.Color SignalHot { get; init; }
    /// <summary>
    /// The marker alpha differs by skin: 255 for indexes 0 to 3, 200 for mono, Matrix, Grey Glow
    /// and the black plate, and 180 for Instrument Blue.
    /// </summary>
    internal System.Windows.Media.Pen GlowAlcMarker { get; init; } = null!;
    /// <summary>
    /// For indexes 0 to 3 this is a fixed light blue, 0x96CDFF. The mono and Matrix skins use their
    /// own value colours.
    /// </summary>
    internal System.Windows.Media.Brush GlowValueNormal { get; init; } = null!;
    internal System.Windows.Media.Brush GlowValueRed { get; init; } = null!;
    /// <summary>
    /// The sheen is a vertical gradient that fades to full transparency. In Build it is a faint
    /// tint of the track colour; in Instrument Blue and the black plate skin it is faint white.
    /// </summary>
    internal System.Windows.Media.Brush GlowDepthSheen { get; init; } = null!;

    /// <summary>The dark 5px groove pen drawn under the coloured track in
    /// the glow meters.</summary>
    internal System.Windows.Media.Pen GlowRecessedTrack { get; init; } = null!;

    // ------------------------------------------------------------------
    // GPU meter colours as normalized (R, G, B) triples.
    internal (float R, float G, float B) GpuAccent { get; init; }
    /// <summary>
    /// GpuAccent and GpuSignalNeedle have no initializer, so a palette that skipped them would get
    /// (0, 0, 0); every builder sets both. The defaults from here on match what Build gives the
    /// non-Matrix skins, as colour/255. For example, GpuNeedle (1, 0.19, 0.19) is 0xFF3030, since
    /// 48/255 ≈ 0.188.
    /// </summary>
    internal (float R, float G, float B) GpuNeedle { get; init; } = (1f, 0.19f, 0.19f);
    /// <summary>
    /// This is ArcBlue 0x19AEF0: 25/255 ≈ 0.098, 174/255 ≈ 0.682 and 240/255 ≈ 0.941.
    /// </summary>
    internal (float R, float G, float B) GpuArcAccent { get; init; } = (0.1f, 0.68f, 0.94f);
    /// <summary>
    /// GpuCritical defaults to the first colour of RedInkShared, 0xFF2020 (32/255 ≈ 0.125).
    /// GpuWarning defaults to the first colour of AmberInkShared, 0xE0A640, giving 224, 166 and 64
    /// over 255 ≈ 0.88, 0.65 and 0.25.
    /// </summary>
    internal (float R, float G, float B) GpuCritical { get; init; } = (1f, 0.125f, 0.125f);
    internal (float R, float G, float B) GpuWarning { get; init; } = (0.88f, 0.65f, 0.25f);
    /// <summary>
    /// This is MeterAccentColor 0xFF5734: 87/255 ≈ 0.34 and 52/255 ≈ 0.2.
    /// </summary>
    internal (float R, float G, float B) GpuHot { get; init; } = (1f, 0.34f, 0.2f);
    /// <summary>The lit GPU-needle stroke.</summary>
    internal (float R, float G, float B) GpuSignalNeedle { get; init; }
    /// <summary>
    /// Build never assigns the face, rim, arc-low, scale-text, pivot or inactive triples. Indexes 0
    /// to 5 and 9 therefore all use these defaults, Matrix and Grey Glow included. Only the
    /// Instrument Blue and black plate builders replace them.
    /// </summary>
    internal (float R, float G, float B) GpuFaceClear { get; init; } = (0.02f, 0.025f, 0.03f);
    internal (float R, float G, float B) GpuFaceFill { get; init; } = (0.025f, 0.035f, 0.04f);
    /// <summary>
    /// This is Build's non-Matrix rim colour 0x2B363B: 43, 54 and 59 over 255 ≈ 0.17, 0.21 and
    /// 0.23.
    /// </summary>
    internal (float R, float G, float B) GpuFaceRim { get; init; } = (0.17f, 0.21f, 0.23f);
    internal (float R, float G, float B) GpuArcLow { get; init; } = (0.95f, 0.97f, 0.98f);
    internal (float R, float G, float B) GpuScaleText { get; init; } = (0.95f, 0.97f, 0.98f);
    /// <summary>
    /// These are exactly 16, 20 and 22 over 255, the colour 0x101416 that Build uses as the
    /// non-Matrix needle pivot fill.
    /// </summary>
    internal (float R, float G, float B) GpuPivotFill { get; init; } = (0.0627451f, 0.078431375f, 0.08627451f);
    internal (float R, float G, float B) GpuPivotRim { get; init; } = (0.17f, 0.21f, 0.23f);

    /// <summary>
    /// This is close to InactiveColor 0x5C6F75: 92, 111 and 117 over 255 ≈ 0.36, 0.44 and 0.46.
    /// </summary>
    internal (float R, float G, float B) GpuInactive { get; init; } = (0.36f, 0.44f, 0.46f);
    /// <summary>Opacity of an unfilled segment in any segmented bar. It is
    /// not a per-skin colour: every palette leaves it at its default.</summary>
    internal double BarInactiveOpacity { get; init; } = 0.38;
    // ------------------------------------------------------------------

    private static readonly System.Windows.Media.Color DspFilterRed =
        System.Windows.Media.Color.FromRgb(0xF0, 0x3E, 0x2D);
    /// <summary>
    /// This is the glow-meter title colour for indexes 0 to 3; the mono and Matrix skins use their
    /// label colours instead.
    /// </summary>
    private static readonly System.Windows.Media.Color MeterAccentColor =
        System.Windows.Media.Color.FromRgb(0xFF, 0x57, 0x34);
    /// <summary>
    /// Every skin that Build makes uses this for the needle scale text and the needle title.
    /// </summary>
    private static readonly System.Windows.Media.Color ScuScale =
        System.Windows.Media.Color.FromRgb(0xEB, 0xF3, 0xFA);
    /// <summary>
    /// This is the glow label colour for indexes 0 to 2. The light face uses LightScale instead.
    /// </summary>
    private static readonly System.Windows.Media.Color GlowScale =
        System.Windows.Media.Color.FromRgb(0x63, 0x74, 0x7A);
    private static readonly System.Windows.Media.Color LightScale =
        System.Windows.Media.Color.FromRgb(0x1A, 0x20, 0x27);
    private static readonly System.Windows.Media.Color InactiveColor =
        System.Windows.Media.Color.FromRgb(0x5C, 0x6F, 0x75);
    /// <summary>
    /// Every skin that Build makes, the light face included, uses this for the white arc, the white
    /// minor ticks and the white tick colour.
    /// </summary>
    private static readonly System.Windows.Media.Color ArcWhite =
        System.Windows.Media.Color.FromRgb(0xF2, 0xF6, 0xF8);
    /// <summary>
    /// This is the accent for indexes 0 to 3. It colours the 'Blue' arc, the minor ticks, the tick
    /// colour and the scale text.
    /// </summary>
    private static readonly System.Windows.Media.Color ArcBlue =
        System.Windows.Media.Color.FromRgb(0x19, 0xAE, 0xF0);

    // Monochrome Cyan (index 4).
    private static readonly System.Windows.Media.Color MonoAccent =
        System.Windows.Media.Color.FromRgb(0x2F, 0xE0, 0xE8);
    private static readonly System.Windows.Media.Color MonoLabel =
        System.Windows.Media.Color.FromRgb(0x7D, 0xBD, 0xC4);
    private static readonly System.Windows.Media.Color MonoValue =
        System.Windows.Media.Color.FromRgb(0xBF, 0xF4, 0xF6);
    private static readonly System.Windows.Media.Color MonoHot =
        System.Windows.Media.Color.FromRgb(0xEF, 0x5A, 0x4E);
    /// <summary>
    /// The glow pen is MonoAccent's RGB at alpha 0x5A, 4 wide. The first argument is the accent
    /// itself.
    /// </summary>
    private static readonly MeterInk MonoInk = new(MonoAccent,
        System.Windows.Media.Color.FromRgb(0x08, 0x3C, 0x40),
        System.Windows.Media.Color.FromRgb(0xBF, 0xF4, 0xF6),
        SdrPalette.Pen(System.Windows.Media.Color.FromArgb(0x5A, 0x2F, 0xE0, 0xE8), 4));

    // Matrix Green (index 5).
    private static readonly System.Windows.Media.Color MatrixAccent =
        System.Windows.Media.Color.FromRgb(0x2B, 0xF0, 0x7D);
    private static readonly System.Windows.Media.Color MatrixLabel =
        System.Windows.Media.Color.FromRgb(0x7D, 0xC4, 0x9C);
    private static readonly System.Windows.Media.Color MatrixValue =
        System.Windows.Media.Color.FromRgb(0xBF, 0xF6, 0xD8);
    /// <summary>
    /// Color is a struct, so this copies the value of MatrixAccent. Static initializers run in
    /// textual order, so MatrixAccent must stay declared above this field, or the copy would be
    /// transparent black.
    /// </summary>
    private static readonly System.Windows.Media.Color MatrixHot = MatrixAccent;

    // Grey Glow (index 9): the Matrix colours passed through Grey().
    private static readonly System.Windows.Media.Color GreyAccent = Grey(MatrixAccent);
    /// <summary>
    /// The Grey colours depend on textual order too: each reads a Matrix colour through Grey(), and
    /// GreyAccent is read again by GreyHot and GreyInk. The Matrix colours must therefore stay
    /// declared first.
    /// </summary>
    private static readonly System.Windows.Media.Color GreyLabel = Grey(MatrixLabel);
    private static readonly System.Windows.Media.Color GreyValue = Grey(MatrixValue);
    private static readonly System.Windows.Media.Color GreyHot = GreyAccent;
    /// <summary>
    /// Worked value: GreyAccent is Grey(0x2BF07D), which is 190, so this glow pen is (0x5A, 190,
    /// 190, 190) at width 4.
    /// </summary>
    private static readonly MeterInk GreyInk = new(GreyAccent,
        Grey(System.Windows.Media.Color.FromRgb(0x08, 0x40, 0x1E)),
        GreyValue,
        SdrPalette.Pen(System.Windows.Media.Color.FromArgb(
            0x5A, GreyAccent.R, GreyAccent.G, GreyAccent.B), 4));

    // Grey Glow hot grade: the Matrix hot ink passed through Grey().
    private static readonly MeterInk GreyHotInk = new(
        Grey(System.Windows.Media.Color.FromRgb(0x4B, 0xF3, 0xA4)),
        Grey(System.Windows.Media.Color.FromRgb(0x0A, 0x48, 0x26)),
        Grey(System.Windows.Media.Color.FromRgb(0xD2, 0xF5, 0xE2)),
        null);

    // Default cyan ink.
    private static readonly MeterInk CyanInk = new(
        SdrPalette.Cyan,
        System.Windows.Media.Color.FromRgb(0x08, 0x40, 0x4C),
        SdrPalette.Peak,
        SdrPalette.TraceGlow);

    // Blue (index 2) normal ink.
    private static readonly MeterInk BlueInk = new(
        System.Windows.Media.Color.FromRgb(0x12, 0xB5, 0xFF),
        System.Windows.Media.Color.FromRgb(0x08, 0x23, 0x46),
        System.Windows.Media.Color.FromRgb(0x89, 0xCF, 0xFF),
        null);

    // Light face (index 3) normal ink: saturated readout blue.
    private static readonly MeterInk LightInk = new(
        System.Windows.Media.Color.FromRgb(0x1C, 0x74, 0xF0),
        System.Windows.Media.Color.FromRgb(0xC8, 0xDA, 0xF5),
        System.Windows.Media.Color.FromRgb(0x1C, 0x74, 0xF0),
        null);

    // Amber/red/peak inks shared by every skin outside the Matrix family.
    private static readonly MeterInk AmberInkShared = new(
        System.Windows.Media.Color.FromRgb(0xE0, 0xA6, 0x40),
        System.Windows.Media.Color.FromRgb(0x46, 0x2B, 0x0C),
        System.Windows.Media.Color.FromRgb(0xFF, 0xDD, 0x94),
        null);
    /// <summary>
    /// Build uses this for indexes 0 to 4. Its first colour, 0xFF2020, is the value GpuCritical
    /// defaults to.
    /// </summary>
    private static readonly MeterInk RedInkShared = new(
        System.Windows.Media.Color.FromRgb(0xFF, 0x20, 0x20),
        System.Windows.Media.Color.FromRgb(0x46, 0x0C, 0x10),
        System.Windows.Media.Color.FromRgb(0xFF, 0xAC, 0xAC),
        null);
    /// <summary>
    /// The first colour has the same RGB as DspFilterRed, which is the glow hot and red-value
    /// colour for indexes 0 to 3.
    /// </summary>
    private static readonly MeterInk PeakInkShared = new(
        System.Windows.Media.Color.FromRgb(0xF0, 0x3E, 0x2D),
        System.Windows.Media.Color.FromRgb(0x48, 0x10, 0x0C),
        System.Windows.Media.Color.FromRgb(0xFF, 0x82, 0x73),
        null);

    // Glow-meter plate colours.
    internal static readonly System.Windows.Media.Color FaceBlack =
        System.Windows.Media.Color.FromRgb(0x02, 0x03, 0x04);
    /// <summary>
    /// This is the glow plate of Matrix Green, and both the glow plate and the GPU clear colour of
    /// the black plate skin. Grey Glow uses its own 0x020202.
    /// </summary>
    internal static readonly System.Windows.Media.Color MatrixFaceBlack =
        System.Windows.Media.Color.FromRgb(0x01, 0x02, 0x01);

    /// <summary>Normal ink of the Matrix Green skin (index 5).</summary>
    private static readonly MeterInk MatrixInk = new(MatrixAccent,
        System.Windows.Media.Color.FromRgb(0x08, 0x40, 0x1E),
        MatrixValue,
        SdrPalette.Pen(System.Windows.Media.Color.FromArgb(0x5A,
            MatrixAccent.R, MatrixAccent.G, MatrixAccent.B), 4));

    /// <summary>Amber/red/peak ink of the Matrix Green skin.</summary>
    private static readonly MeterInk MatrixHotInk = new(
        System.Windows.Media.Color.FromRgb(0x4B, 0xF3, 0xA4),
        System.Windows.Media.Color.FromRgb(0x0A, 0x48, 0x26),
        System.Windows.Media.Color.FromRgb(0xD2, 0xF5, 0xE2),
        null);

    // Instrument Blue (indexes 6, 7 and 10).
    internal static readonly System.Windows.Media.Color InstrumentFace =
        System.Windows.Media.Color.FromRgb(0x06, 0x09, 0x10);
    /// <summary>
    /// This drives the normal ink and GlowNeon of Instrument Blue. The ink's glow pen is the same
    /// RGB at alpha 0x3C.
    /// </summary>
    internal static readonly System.Windows.Media.Color InstrumentAccent =
        System.Windows.Media.Color.FromRgb(0x4A, 0x9D, 0xFF);
    /// <summary>
    /// This is the third colour of the normal ink and the GPU accent: 169, 207 and 255 over 255 ≈
    /// 0.66, 0.81 and 1.0.
    /// </summary>
    internal static readonly System.Windows.Media.Color InstrumentAccentSoft =
        System.Windows.Media.Color.FromRgb(0xA9, 0xCF, 0xFF);
    /// <summary>
    /// This is the red ink, the 'Blue' needle slots, the hot, signal-hot, marker and red-value
    /// colours, and the GPU arc accent, critical and hot colours.
    /// </summary>
    internal static readonly System.Windows.Media.Color InstrumentRed =
        System.Windows.Media.Color.FromRgb(0xFF, 0x54, 0x68);
    internal static readonly System.Windows.Media.Color InstrumentText =
        System.Windows.Media.Color.FromRgb(0xE6, 0xED, 0xF5);
    /// <summary>
    /// Both needle pens and both GPU needle triples use this colour.
    /// </summary>
    private static readonly System.Windows.Media.Color InstrumentNeedle =
        System.Windows.Media.Color.FromRgb(0xF2, 0xF7, 0xFC);
    private static readonly System.Windows.Media.Color InstrumentScale =
        System.Windows.Media.Color.FromRgb(0x9C, 0xAB, 0xBE);
    private static readonly System.Windows.Media.Color InstrumentLabel =
        System.Windows.Media.Color.FromRgb(0x7A, 0x8A, 0xA0);
    private static readonly System.Windows.Media.Color InstrumentTick =
        System.Windows.Media.Color.FromRgb(0x3A, 0x46, 0x58);
    /// <summary>
    /// This line tone serves as the needle-face rim (4 wide), the glow border (1 wide), the opaque
    /// base track (2 wide) and the GPU rim.
    /// </summary>
    private static readonly System.Windows.Media.Color InstrumentLine =
        System.Windows.Media.Color.FromRgb(0x1F, 0x27, 0x33);
    /// <summary>
    /// This is the only amber source in Instrument Blue: the amber ink's first colour and
    /// GpuWarning.
    /// </summary>
    private static readonly System.Windows.Media.Color InstrumentAmber =
        System.Windows.Media.Color.FromRgb(0xF5, 0xB5, 0x44);
    private static readonly System.Windows.Media.Color InstrumentInactive =
        System.Windows.Media.Color.FromRgb(0x4A, 0x56, 0x68);

    // TS-2000 Black (index 8).
    internal static readonly System.Windows.Media.Color TsAccent =
        System.Windows.Media.Color.FromRgb(0x00, 0xCD, 0xEE);
    /// <summary>
    /// This is the red ink, the 'Blue' needle slots, the hot and marker colours, and the GPU arc
    /// accent, critical and hot colours of the black plate skin.
    /// </summary>
    internal static readonly System.Windows.Media.Color TsRed =
        System.Windows.Media.Color.FromRgb(0xCC, 0x00, 0x00);
    private static readonly System.Windows.Media.Color TsText =
        System.Windows.Media.Color.FromRgb(0xF1, 0xEF, 0xE8);
    private static readonly System.Windows.Media.Color TsScale =
        System.Windows.Media.Color.FromRgb(0xCA, 0xCB, 0xCD);
    private static readonly System.Windows.Media.Color TsLabel =
        System.Windows.Media.Color.FromRgb(0xA0, 0xA0, 0xA0);
    private static readonly System.Windows.Media.Color TsTick =
        System.Windows.Media.Color.FromRgb(0x5A, 0x5A, 0x5A);
    private static readonly System.Windows.Media.Color TsLine =
        System.Windows.Media.Color.FromRgb(0x26, 0x26, 0x26);
    /// <summary>
    /// This is the amber grade of this skin: the amber ink's first colour and GpuWarning.
    /// </summary>
    private static readonly System.Windows.Media.Color TsYellow =
        System.Windows.Media.Color.FromRgb(0xE6, 0xE6, 0x00);
    /// <summary>
    /// This has the same RGB as TsTick.
    /// </summary>
    private static readonly System.Windows.Media.Color TsInactive =
        System.Windows.Media.Color.FromRgb(0x5A, 0x5A, 0x5A);

    // -------------------------------------------------------------- caching
    // One cached palette per skin index (0..10).
    private static readonly MeterPalette[] _cache = new MeterPalette[11];

    /// <summary>Palette for a skin index, clamped to 0..10. Index 6 shares
    /// the palette of index 7.</summary>
    internal static MeterPalette For(int index)
    {
        // Out-of-range indexes fall to the nearest end: -3 gives 0 (the default cyan) and 12 gives
        // 10 (Instrument Blue).
        index = Math.Clamp(index, 0, 10);
        // Indexes 6 and 7 then share one cached object, so cache slot 6 is never filled. Index 10
        // builds its own Instrument Blue instance with equal contents.
        if (index == 6) index = 7;
        // The ??= operator builds a palette only while the slot is still null, then stores it.
        // Later calls for the same index return that same object, so a caller must not change what
        // it gets back.
        return _cache[index] ??= index switch
        {
            7 or 10 => BuildInstrumentBlue(),
            8 => BuildTsBlack(),
            _ => Build(index),
        };
    }

    // Instrument Blue: near-black blue-grey face, bright blue scale and
    // needle, amber and red warning bands.
    private static MeterPalette BuildInstrumentBlue()
    {
        // The normal ink's glow pen is InstrumentAccent at alpha 0x3C, 4 wide. The amber and red
        // inks have no pen.
        var normal = new MeterInk(InstrumentAccent, Color.FromRgb(0x0E, 0x28, 0x47),
            InstrumentAccentSoft, SdrPalette.Pen(Color.FromArgb(0x3C, 0x4A, 0x9D, 0xFF), 4));
        var amber = new MeterInk(InstrumentAmber, Color.FromRgb(0x3D, 0x2C, 0x0C),
            Color.FromRgb(0xFF, 0xD9, 0x8A), null);
        var red = new MeterInk(InstrumentRed, Color.FromRgb(0x46, 0x16, 0x1C),
            Color.FromRgb(0xFF, 0x9A, 0xA6), null);
        // An angle of 90 runs the gradient from top to bottom, from 0x0B0F16 to 0x05070C.
        var face = new LinearGradientBrush(Color.FromRgb(0x0B, 0x0F, 0x16),
            Color.FromRgb(0x05, 0x07, 0x0C), 90);
        // The brush is frozen because the palette is cached and shared. A frozen brush cannot be
        // changed and can be read from other threads.
        face.Freeze();
        // The sheen starts as white at alpha 0x0D and fades to alpha 0.
        var sheen = new LinearGradientBrush(Color.FromArgb(0x0D, 0xFF, 0xFF, 0xFF),
            Color.FromArgb(0x00, 0xFF, 0xFF, 0xFF), 90);
        sheen.Freeze();
        // PeakInk reuses the red ink, so peak and red readings draw alike in this skin.
        return new MeterPalette
        {
            NormalInk = normal, AmberInk = amber, RedInk = red, PeakInk = red,
            InactiveReadout = SdrPalette.Solid(InstrumentInactive),
            IsLightFace = false,
            NeedleFaceFill = face,
            NeedleFaceRim = SdrPalette.Pen(InstrumentLine, 4),
            NeedleArcWhite = SdrPalette.Pen(InstrumentText, 5),
            NeedleArcBlue = SdrPalette.Pen(InstrumentRed, 6),
            NeedleMinorTickWhite = SdrPalette.Pen(InstrumentScale, 3),
            NeedleMinorTickBlue = SdrPalette.Pen(InstrumentRed, 3),
            NeedleTickWhiteColor = InstrumentScale,
            NeedleTickBlueColor = InstrumentRed,
            NeedleScaleText = SdrPalette.Solid(InstrumentScale),
            NeedleScaleTextBlue = SdrPalette.Solid(InstrumentRed),
            NeedleTitle = SdrPalette.Solid(InstrumentLabel),
            NeedlePen = SdrPalette.Pen(InstrumentNeedle, 5),
            SignalNeedlePen = SdrPalette.Pen(InstrumentNeedle, 5),
            NeedlePivotFill = SdrPalette.Solid(Color.FromRgb(0x1A, 0x22, 0x31)),
            NeedlePivotRim = SdrPalette.Pen(Color.FromRgb(0x2C, 0x36, 0x46), 3),
            // Glow meters: border = the 1px line tone.
            GlowBg = SdrPalette.Solid(InstrumentFace),
            GlowBorder = SdrPalette.Pen(InstrumentLine, 1),
            GlowBaseTrack = GlowPen(InstrumentLine, 0xFF, 2),
            GlowTick = SdrPalette.Pen(InstrumentTick, 0.8),
            GlowLabel = SdrPalette.Solid(InstrumentScale),
            GlowTitle = SdrPalette.Solid(InstrumentLabel),
            GlowNeon = InstrumentAccent,
            GlowHot = InstrumentRed,
            SignalHot = InstrumentRed,
            GlowAlcMarker = GlowPen(InstrumentRed, 180, 3),
            GlowValueNormal = SdrPalette.Solid(InstrumentText),
            GlowValueRed = SdrPalette.Solid(InstrumentRed),
            GlowDepthSheen = sheen,
            GlowRecessedTrack = GlowPen(Color.FromRgb(0x0B, 0x10, 0x18), 0xFF, 5),
            // GPU subsystem: every field set explicitly.
            GpuAccent = ToGpu(InstrumentAccentSoft),
            GpuSignalNeedle = ToGpu(InstrumentNeedle),
            GpuNeedle = ToGpu(InstrumentNeedle),
            GpuArcAccent = ToGpu(InstrumentRed),
            GpuCritical = ToGpu(InstrumentRed),
            GpuWarning = ToGpu(InstrumentAmber),
            GpuHot = ToGpu(InstrumentRed),
            GpuFaceClear = ToGpu(InstrumentFace),
            GpuFaceFill = ToGpu(Color.FromRgb(0x08, 0x0C, 0x13)),
            GpuFaceRim = ToGpu(InstrumentLine),
            GpuArcLow = ToGpu(InstrumentText),
            GpuScaleText = ToGpu(InstrumentScale),
            GpuPivotFill = ToGpu(Color.FromRgb(0x1A, 0x22, 0x31)),
            GpuPivotRim = ToGpu(Color.FromRgb(0x2C, 0x36, 0x46)),
            GpuInactive = ToGpu(InstrumentInactive),
        };
    }

    // TS-2000 Black (index 8): black plate face, cyan accent, red critical
    // and hot, yellow warning.
    private static MeterPalette BuildTsBlack()
    {
        // The normal ink's glow pen is TsAccent at alpha 0x3C, 4 wide.
        var normal = new MeterInk(TsAccent, Color.FromRgb(0x00, 0x2A, 0x33),
            Color.FromRgb(0x9E, 0xF0, 0xFF), SdrPalette.Pen(Color.FromArgb(0x3C, 0x00, 0xCD, 0xEE), 4));
        var amber = new MeterInk(TsYellow, Color.FromRgb(0x33, 0x33, 0x00),
            Color.FromRgb(0xFF, 0xFF, 0x8A), null);
        var red = new MeterInk(TsRed, Color.FromRgb(0x33, 0x00, 0x00),
            Color.FromRgb(0xFF, 0x6A, 0x6A), null);
        // This is a near-black vertical gradient, frozen like the other cached brushes.
        var face = new LinearGradientBrush(Color.FromRgb(0x0A, 0x0A, 0x0A), Color.FromRgb(0x02, 0x02, 0x02), 90);
        face.Freeze();
        // This sheen is fainter than in Instrument Blue, starting at alpha 0x0A.
        var sheen = new LinearGradientBrush(Color.FromArgb(0x0A, 0xFF, 0xFF, 0xFF),
            Color.FromArgb(0x00, 0xFF, 0xFF, 0xFF), 90);
        sheen.Freeze();
        // The GPU triples here go through ToGpuTs, which yields the same numbers as ToGpu.
        return new MeterPalette
        {
            NormalInk = normal, AmberInk = amber, RedInk = red, PeakInk = red,
            InactiveReadout = SdrPalette.Solid(TsInactive),
            IsLightFace = false,
            NeedleFaceFill = face,
            NeedleFaceRim = SdrPalette.Pen(TsLine, 4),
            NeedleArcWhite = SdrPalette.Pen(TsText, 5),
            NeedleArcBlue = SdrPalette.Pen(TsRed, 6),
            NeedleMinorTickWhite = SdrPalette.Pen(TsScale, 3),
            NeedleMinorTickBlue = SdrPalette.Pen(TsRed, 3),
            NeedleTickWhiteColor = TsScale,
            NeedleTickBlueColor = TsRed,
            NeedleScaleText = SdrPalette.Solid(TsScale),
            NeedleScaleTextBlue = SdrPalette.Solid(TsRed),
            NeedleTitle = SdrPalette.Solid(TsLabel),
            NeedlePen = SdrPalette.Pen(TsText, 5),
            SignalNeedlePen = SdrPalette.Pen(TsText, 5),
            NeedlePivotFill = SdrPalette.Solid(Color.FromRgb(0x1A, 0x1A, 0x1A)),
            NeedlePivotRim = SdrPalette.Pen(Color.FromRgb(0x40, 0x40, 0x40), 3),
            GlowBg = SdrPalette.Solid(MatrixFaceBlack),
            GlowBorder = SdrPalette.Pen(TsLine, 1),
            GlowBaseTrack = GlowPen(TsLine, 0xFF, 2),
            GlowTick = SdrPalette.Pen(TsTick, 0.8),
            GlowLabel = SdrPalette.Solid(TsScale),
            GlowTitle = SdrPalette.Solid(TsText),
            GlowNeon = TsAccent,
            GlowHot = TsRed,
            SignalHot = TsRed,
            GlowAlcMarker = GlowPen(TsRed, 200, 3),
            GlowValueNormal = SdrPalette.Solid(TsText),
            GlowValueRed = SdrPalette.Solid(TsRed),
            GlowDepthSheen = sheen,
            GlowRecessedTrack = GlowPen(Color.FromRgb(0x0C, 0x0C, 0x0C), 0xFF, 5),
            // GPU subsystem: cyan accent, text-coloured needles, red critical
            // and hot, yellow warning.
            GpuAccent = ToGpuTs(TsAccent),
            GpuSignalNeedle = ToGpuTs(TsText),
            GpuNeedle = ToGpuTs(TsText),
            GpuArcAccent = ToGpuTs(TsRed),
            GpuCritical = ToGpuTs(TsRed),
            GpuWarning = ToGpuTs(TsYellow),
            GpuHot = ToGpuTs(TsRed),
            GpuFaceClear = ToGpuTs(MatrixFaceBlack),
            GpuFaceFill = ToGpuTs(Color.FromRgb(0x05, 0x05, 0x05)),
            GpuFaceRim = ToGpuTs(TsLine),
            GpuArcLow = ToGpuTs(TsText),
            GpuScaleText = ToGpuTs(TsScale),
            GpuPivotFill = ToGpuTs(Color.FromRgb(0x1A, 0x1A, 0x1A)),
            GpuPivotRim = ToGpuTs(Color.FromRgb(0x40, 0x40, 0x40)),
            GpuInactive = ToGpuTs(TsInactive),
        };
    }

    /// <summary>
    /// Builds the palettes for indexes 0 to 5 and 9 from one set of conditionals. Nothing here
    /// tests for index 1, so 0 and 1 come out equal. Index 2 differs from them only in the normal
    /// ink and GpuAccent.
    /// </summary>
    private static MeterPalette Build(int index)
    {
        bool light = index == 3;
        bool mono = index == 4;
        // The matrix flag covers 5 and 9, and grey narrows it to 9. Every grey choice is therefore
        // a sub-case of a matrix branch.
        bool matrix = index == 5 || index == 9;
        bool grey = index == 9;
        // The conditions are checked in order: 3 gives the light ink, 2 blue, 4 mono, 9 grey, 5
        // Matrix, and 0 or 1 cyan.
        MeterInk normal = light ? LightInk : index == 2 ? BlueInk
            : mono ? MonoInk : matrix ? (grey ? GreyInk : MatrixInk) : CyanInk;
        // This accent colours the needle 'Blue' arc, ticks and scale text. It is ArcBlue for
        // indexes 0 to 3.
        Color accent = mono ? MonoAccent : matrix ? (grey ? GreyAccent : MatrixAccent) : ArcBlue;
        // The track tints the glow ticks (except on the light face) and the depth sheen. It is
        // 0x303030 for grey, 0x283A2D for Matrix and 0x34494F for the others.
        Color track = grey ? Color.FromRgb(0x30, 0x30, 0x30)
            : matrix ? Color.FromRgb(0x28, 0x3A, 0x2D) : Color.FromRgb(0x34, 0x49, 0x4F);
        // The same rim colour serves the needle-face rim (4 wide) and the pivot rim (3 wide).
        Color rim = grey ? Color.FromRgb(0x22, 0x22, 0x22)
            : matrix ? Color.FromRgb(0x1E, 0x28, 0x21) : Color.FromRgb(0x2B, 0x36, 0x3B);

        // The Matrix family gets a greener near-black gradient. All the others, the light face
        // included, get the blue-black one.
        var face = matrix
            ? new LinearGradientBrush(Color.FromRgb(0x07, 0x09, 0x08), Color.FromRgb(0x02, 0x03, 0x02), 90)
            : new LinearGradientBrush(Color.FromRgb(0x0A, 0x0D, 0x0E), Color.FromRgb(0x03, 0x05, 0x06), 90);
        face.Freeze();
        // The sheen is the track colour at alpha 0x1A, fading to alpha 0.
        var sheen = new LinearGradientBrush(Color.FromArgb(0x1A, track.R, track.G, track.B),
            Color.FromArgb(0x00, track.R, track.G, track.B), 90);
        sheen.Freeze();

        // Every reference-typed property is set here. Leaving one out would leave it null at
        // runtime despite its null! initializer.
        return new MeterPalette
        {
            NormalInk = normal,
            AmberInk = matrix ? (grey ? GreyHotInk : MatrixHotInk) : AmberInkShared,
            RedInk = matrix ? (grey ? GreyHotInk : MatrixHotInk) : RedInkShared,
            PeakInk = matrix ? (grey ? GreyHotInk : MatrixHotInk) : PeakInkShared,
            InactiveReadout = SdrPalette.Solid(grey ? Color.FromRgb(0x60, 0x60, 0x60) : InactiveColor),
            IsLightFace = light,

            // --- Needle meters ------------------------------------------
            NeedleFaceFill = face,
            NeedleFaceRim = SdrPalette.Pen(rim, 4),
            NeedleArcWhite = SdrPalette.Pen(ArcWhite, 5),
            NeedleArcBlue = SdrPalette.Pen(accent, 6),
            NeedleMinorTickWhite = SdrPalette.Pen(ArcWhite, 3),
            NeedleMinorTickBlue = SdrPalette.Pen(accent, 3),
            NeedleTickWhiteColor = ArcWhite,
            NeedleTickBlueColor = accent,
            NeedleScaleText = SdrPalette.Solid(ScuScale),
            NeedleScaleTextBlue = SdrPalette.Solid(accent),
            NeedleTitle = SdrPalette.Solid(ScuScale),
            NeedlePen = SdrPalette.Pen(mono ? MonoHot : matrix ? (grey ? GreyHot : MatrixHot) : Color.FromRgb(0xFF, 0x30, 0x30), 5),
            SignalNeedlePen = SdrPalette.Pen(mono ? MonoAccent : matrix ? (grey ? GreyAccent : MatrixAccent) : Color.FromRgb(0xFF, 0x30, 0x30), 5),
            NeedlePivotFill = SdrPalette.Solid(matrix ? Color.FromRgb(0x0A, 0x0E, 0x0B) : Color.FromRgb(0x10, 0x14, 0x16)),
            NeedlePivotRim = SdrPalette.Pen(rim, 3),

            // --- Glow meters --------------------------------------------
            GlowBg = SdrPalette.Solid(light ? Color.FromRgb(0xF4, 0xF6, 0xF8) : grey ? Color.FromRgb(0x02, 0x02, 0x02)
                : matrix ? MatrixFaceBlack : FaceBlack),
            GlowBorder = SdrPalette.Pen(light ? Color.FromRgb(0xC3, 0xCA, 0xD2) : grey ? Color.FromRgb(0x18, 0x18, 0x18) : matrix ? Color.FromRgb(0x0E, 0x14, 0x10) : Color.FromRgb(0x14, 0x1E, 0x24), 1),
            GlowBaseTrack = GlowPen(light ? Color.FromRgb(0x6E, 0x76, 0x80) : grey ? Color.FromRgb(0x1A, 0x1A, 0x1A) : matrix ? Color.FromRgb(0x10, 0x1E, 0x14) : Color.FromRgb(0x19, 0x2B, 0x30), 0xFF, light ? 1.4 : 2),
            GlowTick = SdrPalette.Pen(light ? Color.FromRgb(0x6E, 0x76, 0x80) : track, 0.8),
            GlowLabel = SdrPalette.Solid(light ? LightScale : mono ? MonoLabel : matrix ? (grey ? GreyLabel : MatrixLabel) : GlowScale),
            GlowTitle = SdrPalette.Solid(mono ? MonoLabel : matrix ? (grey ? GreyLabel : MatrixLabel) : MeterAccentColor),
            GlowNeon = mono ? MonoAccent : matrix ? (grey ? GreyAccent : MatrixAccent) : Color.FromRgb(0x18, 0x8C, 0xE0),
            GlowHot = mono ? MonoHot : matrix ? (grey ? GreyHot : MatrixHot) : DspFilterRed,
            SignalHot = mono ? MonoAccent : matrix ? (grey ? GreyAccent : MatrixAccent) : DspFilterRed,
            GlowAlcMarker = GlowPen(mono ? MonoValue : matrix ? (grey ? GreyValue : MatrixValue) : DspFilterRed, (byte)(mono || matrix ? 200 : 255), 3),
            GlowValueNormal = SdrPalette.Solid(mono ? MonoValue : matrix ? (grey ? GreyValue : MatrixValue) : Color.FromRgb(0x96, 0xCD, 0xFF)),
            GlowValueRed = SdrPalette.Solid(mono ? MonoHot : matrix ? (grey ? GreyHot : MatrixHot) : DspFilterRed),
            GlowDepthSheen = sheen,
            // Recessed channel = dark groove wider than the track so its
            // edges read as the walls of a slot.
            GlowRecessedTrack = GlowPen(grey ? Color.FromRgb(0x0C, 0x0C, 0x0C) : matrix ? Color.FromRgb(0x08, 0x0E, 0x0A) : Color.FromRgb(0x0E, 0x18, 0x1B), 0xFF, 5),

            // --- GPU meters ---------------------------------------------
            GpuAccent = (index == 2 || index == 3) ? (0f, 0.68f, 0.95f)
                : mono ? (0.18f, 0.88f, 0.91f) : matrix ? (grey ? ToGpu(GreyAccent) : (0.17f, 0.94f, 0.49f)) : (0f, 0.85f, 0.92f),
            GpuSignalNeedle = mono ? (MonoAccent.R / 255f, MonoAccent.G / 255f, MonoAccent.B / 255f)
                : matrix ? ((grey ? GreyAccent : MatrixAccent).R / 255f, (grey ? GreyAccent : MatrixAccent).G / 255f, (grey ? GreyAccent : MatrixAccent).B / 255f)
                : (1f, 0.19f, 0.19f),
            GpuNeedle = matrix ? (grey ? ToGpu(GreyAccent) : (0.17f, 0.94f, 0.49f)) : (1f, 0.19f, 0.19f),
            GpuArcAccent = matrix ? (grey ? ToGpu(GreyAccent) : (0.17f, 0.94f, 0.49f)) : (0.1f, 0.68f, 0.94f),
            GpuCritical = matrix ? (grey ? ToGpu(GreyHotInk.AccentColor) : (0.29f, 0.95f, 0.64f)) : (1f, 0.125f, 0.125f),
            GpuWarning = matrix ? (grey ? ToGpu(GreyHotInk.AccentColor) : (0.29f, 0.95f, 0.64f)) : (0.88f, 0.65f, 0.25f),
            GpuHot = matrix ? (grey ? ToGpu(GreyHotInk.AccentColor) : (0.29f, 0.95f, 0.64f)) : (1f, 0.34f, 0.2f),
        };
    }

    /// <summary>
    /// Makes a glow stroke from the colour's RGB at the given alpha, ignoring the colour's own
    /// alpha, with round caps and joins. The pen is frozen so cached palettes can share it.
    /// Example: GlowPen(TsRed, 200, 3) gives a 3-wide stroke of ARGB (200, 0xCC, 0, 0).
    /// </summary>
    internal static Pen GlowPen(Color color, byte alpha, double width)
    {
        var pen = new Pen(SdrPalette.Solid(Color.FromArgb(alpha, color.R, color.G, color.B)), width)
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
            LineJoin = PenLineJoin.Round,
        };
        pen.Freeze();
        return pen;
    }

    /// <summary>Grey conversion for the Grey Glow skin:
    /// R=G=B = round(.2126r + .7152g + .0722b), alpha kept.</summary>
    private static Color Grey(Color c)
    {
        // The coefficients add up to 1, so the sum stays within 0 to 255 and the byte cast cannot
        // wrap. Math.Round rounds halves to even. Example: MatrixAccent (43, 240, 125) gives 9.14
        // + 171.65 + 9.03 = 189.81, which rounds to 190.
        byte l = (byte)Math.Round(0.2126 * c.R + 0.7152 * c.G + 0.0722 * c.B);
        return Color.FromArgb(c.A, l, l, l);
    }

    /// <summary>Colour as a normalized (R, G, B) triple.</summary>
    internal static (float R, float G, float B) ToGpu(Color c)
    {
        // Alpha is dropped. Example: InstrumentAccent (74, 157, 255) becomes about (0.29, 0.62,
        // 1.0).
        return (c.R / 255f, c.G / 255f, c.B / 255f);
    }

    /// <summary>Colour as a normalized (R, G, B) triple.</summary>
    internal static (float R, float G, float B) ToGpuTs(Color c)
    {
        // This uses the same arithmetic as ToGpu. The black plate builder uses it for every one of
        // its GPU triples.
        return (c.R / 255f, c.G / 255f, c.B / 255f);
    }
}
