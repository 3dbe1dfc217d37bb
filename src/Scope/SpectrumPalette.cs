using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Windows;
using System.Windows.Media;

namespace FT710Remote.Scope;

/// <summary>A selectable colour scheme. Two shapes: <see cref="PaletteShape.Ramp4"/> for four-stop
/// ramps and <see cref="PaletteShape.Ramp6"/> for six-stop ramps.</summary>
public sealed class SpectrumPalette
{
  private readonly Vector3[] _waterfallStops;
  private readonly Spec _spec;

  /// <summary>The palette's kind.</summary>
  public SpectrumPaletteKind Kind { get; }

  /// <summary>The shader id — the kind's enum value.</summary>
  public int ShaderId => (int)Kind;

  /// <summary>The ramp shape — <see cref="PaletteShape.Ramp4"/> or <see cref="PaletteShape.Ramp6"/>.</summary>
  public PaletteShape Shape { get; }

  /// <summary>True for the six-stop shape.</summary>
  public bool IsTwoColour => Shape == PaletteShape.Ramp6;

  /// <summary>The active ramp stops.</summary>
  public Vector3[] Stops { get; }

  /// <summary>This palette's built-in ramp — the «revert to default» target of <see cref="Endpoints"/>.</summary>
  public Vector3[] DefaultStops { get; }

  /// <summary>The four role colours, shape-resolved from the active stops.</summary>
  public PaletteEndpoints Endpoints => EndpointsOf(Shape, Stops);

  /// <summary>The endpoints of the built-in ramp — what the builder's reset button restores.</summary>
  public PaletteEndpoints DefaultEndpoints => EndpointsOf(Shape, DefaultStops);

  /// <summary>True when the palette was built with overridden endpoints.</summary>
  public bool IsOverridden { get; }

  /// <summary>The waterfall-appearance tuning — <see cref="WaterfallTuning.Default"/> for the built-ins.</summary>
  public WaterfallTuning Tuning { get; }

  /// <summary>256-entry 0xAARRGGBB table of the waterfall ramp.</summary>
  internal uint[] Lut { get; }

  /// <summary>GPU LUT blob: two tables of <see cref="GpuLutWidth"/> RGBA float entries — the
  /// spectrum ramp first, then the waterfall ramp under the calm top-band map.</summary>
  public const int GpuLutWidth = 1024;

  internal float[] GpuLut { get; }
  /// <summary>Trace strokes, frozen and built once per palette.</summary>
  internal Pen TraceCorePen { get; }
  internal Pen TraceGlowPen { get; }
  /// <summary>Spectrum area fill gradient (top → mid → low).</summary>
  internal Brush FillBrush { get; }

  /// <summary>Optional waterfall-surface background colour.</summary>
  public Color? Backdrop => _spec.Backdrop;

  private SpectrumPalette(SpectrumPaletteKind kind, PaletteShape shape, Vector3[] defaultStops, Vector3[] stops, Vector3[] waterfallStops,
    Spec spec, bool overridden, WaterfallTuning tuning)
  {
    Kind = kind;
    Shape = shape;
    DefaultStops = defaultStops;
    Stops = stops;
    _waterfallStops = waterfallStops;
    IsOverridden = overridden;
    _spec = spec;
    // Tuning must be clamped and assigned before the tables are built. EvaluateWaterfall and
    // EvaluateWaterfallCalm read Tuning, Stops, _waterfallStops and _spec, so every field they use
    // is set above this point.
    Tuning = tuning.Clamp();
    Lut = BuildLut(EvaluateWaterfall);
    GpuLut = BuildGpuLut(Evaluate, EvaluateWaterfallCalm);
    // Pens and brush are built once per palette and reused on every redraw.
    TraceCorePen = Pen(spec.TraceCore, 1.3);
    TraceGlowPen = Pen(spec.TraceGlow, 3.4);
    FillBrush = Fill(spec.FillTop, spec.FillMid, spec.FillLow);
  }

  // Default path: a palette IS its ramp.
  private SpectrumPalette(SpectrumPaletteKind kind, PaletteShape shape, Vector3[] stops, Vector3[] waterfallStops,
    Spec spec)
    : this(kind, shape, stops, stops, waterfallStops, spec, false, WaterfallTuning.Default) { }

  /// <summary>This palette with its editable role endpoints overridden.</summary>
  public SpectrumPalette WithEndpoints(PaletteEndpoints endpoints) =>
    new(Kind, Shape, DefaultStops, ApplyEndpoints(Shape, DefaultStops, endpoints), _waterfallStops, _spec, true, Tuning);

  /// <summary>This palette with the given waterfall tuning attached (clamped). Returns this
  /// instance when the clamped value is unchanged.</summary>
  public SpectrumPalette WithTuning(WaterfallTuning tuning)
  {
    var clamped = tuning.Clamp();
    // Returning the same instance avoids rebuilding both lookup tables and the pens when nothing
    // changed.
    return clamped == Tuning
      ? this
      : new(Kind, Shape, DefaultStops, Stops, _waterfallStops, _spec, IsOverridden, clamped);
  }

  /// <summary>
  /// Samples the active spectrum ramp; input is clamped to 0..1 inside Ramp4 and Ramp6.
  /// </summary>
  public Vector3 Evaluate(float n) => Shape == PaletteShape.Ramp6 ? Ramp6(n, Stops) : Ramp4(n, Stops);

  /// <summary>Waterfall colour for n: optional gamma, then the black-width remap around the
  /// native black point (0.1 for Ramp4 palettes without own waterfall stops, else 0.06), then the
  /// ramp faded to black below that point.</summary>
  public Vector3 EvaluateWaterfall(float n)
  {
    // Six-stop palettes, and palettes with their own waterfall stops, start colour at 0.06, while
    // the Ramp4 ramp only reaches its first stop at 0.1. The black point has to match the ramp
    // that is actually sampled below.
    var native = _waterfallStops is null && Shape == PaletteShape.Ramp4 ? 0.1f : 0.06f;
    // The clamp comes before Pow because a negative base would give NaN. A gamma of 1 skips the
    // clamp here, but BlackWidthRemap clamps right after.
    if (_spec.WaterfallGamma != 1f)
      n = MathF.Pow(Math.Clamp(n, 0f, 1f), _spec.WaterfallGamma);
    // The remap runs before the ramp and the near-black guard. Both of those then see the moved
    // point, so a wider black band darkens the colour and fades it too.
    n = BlackWidthRemap(n, native, Tuning.BlackWidth);
    return (_waterfallStops is null ? Evaluate(n) : Ramp6(n, _waterfallStops))
      * NearBlackGuard(n, native);
  }

  /// <summary>Waterfall colour after the calm top-band compression.</summary>
  public Vector3 EvaluateWaterfallCalm(float strength) =>
    EvaluateWaterfall(CalmCompress(strength, Tuning.Floor));

  /// <summary>Calm top-band compression: strengths are scaled by a factor that eases from
  /// <paramref name="floor"/> up to 1 between 0.12 and 0.42.</summary>
  internal static float CalmCompress(float strength, float floor)
  {
    strength = Math.Clamp(strength, 0f, 1f);
    // This eases over 0.12..0.42. With floor 0.5: strength 0.12 gives 0.06, 0.27 gives t = 0.5 and
    // factor 0.75, so 0.2025, and anything from 0.42 upward comes back unchanged.
    var t = Math.Clamp((strength - 0.12f) / 0.3f, 0f, 1f);
    var smooth = t * t * (3f - 2f * t);
    return strength * (floor + (1f - floor) * smooth);
  }

  /// <summary>Black-width remap: the point <paramref name="native"/>·<paramref name="scale"/> is moved
  /// to <paramref name="native"/>, linearly below and above it. Identity at scale 1.</summary>
  internal static float BlackWidthRemap(float n, float native, float scale)
  {
    n = Math.Clamp(n, 0f, 1f);
    if (scale == 1f)
      return n;
    // The clamp keeps a1 inside (0, 1), so neither division can be by zero. Example: native 0.06
    // at scale 2 gives a1 = 0.12. Then n = 0.12 maps to 0.06, n = 0.06 maps to 0.03, and n = 1
    // still maps to 1.
    var a1 = Math.Clamp(native * scale, 0.001f, 0.95f);
    if (n >= a1)
      return native + (n - a1) * (1f - native) / (1f - a1);
    return native * (n / a1);
  }

  /// <summary>Smoothstep fade from black at 0 to full colour at <paramref name="native"/>.</summary>
  internal static float NearBlackGuard(float n, float native)
  {
    // With native 0.1, n = 0.05 gives toe 0.5 and a factor of 0.5. Any n at or above native gives
    // 1, so only the black band is faded.
    var toe = Math.Clamp(n / native, 0f, 1f);
    return toe * toe * (3f - 2f * toe);
  }

  /// <summary>Four-stop ramp: black → c0 below 0.1, c0 → c1 → c2 up to 0.9, then eased into c3.</summary>
  internal static Vector3 Ramp4(float n, Vector3[] c)
  {
    n = Math.Clamp(n, 0f, 1f);
    // Below 0.1 the ramp fades up from pure black, so zero strength is always black whatever c[0]
    // is.
    if (n < 0.1f)
      return Vector3.Lerp(Vector3.Zero, c[0], n / 0.1f);
    if (n < 0.48f)
      return Vector3.Lerp(c[0], c[1], (n - 0.1f) / 0.38f);
    if (n < 0.9f)
      return Vector3.Lerp(c[1], c[2], (n - 0.48f) / 0.42f);
    // The last span is squared so the tip colour arrives late. At n = 0.95 the blend toward c3 is
    // only 0.25.
    return Vector3.Lerp(c[2], c[3], MathF.Pow((n - 0.9f) / 0.1f, 2f));
  }

  /// <summary>Six-stop ramp: black → c0 below 0.06, then through c1..c4, eased into c5 above 0.78.</summary>
  internal static Vector3 Ramp6(float n, Vector3[] c)
  {
    n = Math.Clamp(n, 0f, 1f);
    if (n < 0.06f) return Vector3.Lerp(Vector3.Zero, c[0], n / 0.06f);
    if (n < 0.24f) return Vector3.Lerp(c[0], c[1], (n - 0.06f) / 0.18f);
    if (n < 0.42f) return Vector3.Lerp(c[1], c[2], (n - 0.24f) / 0.18f);
    if (n < 0.58f) return Vector3.Lerp(c[2], c[3], (n - 0.42f) / 0.16f);
    if (n < 0.78f) return Vector3.Lerp(c[3], c[4], (n - 0.58f) / 0.20f);
    // The top span uses exponent 1.6. At n = 0.89 the blend toward c5 is 0.5^1.6, about 0.33.
    return Vector3.Lerp(c[4], c[5], MathF.Pow((n - 0.78f) / 0.22f, 1.6f));
  }

  // ── Editable role endpoints ─────────────────────────────────────────────────────────────

  /// <summary>The four role colours, shape-resolved — the Endpoints read side.</summary>
  internal static PaletteEndpoints EndpointsOf(PaletteShape shape, Vector3[] s) =>
    shape == PaletteShape.Ramp6
      ? new(s[0], s[2], s[4], s[5])
      : new(s[0], s[2], s[0], s[2]);           // the Ramp4 adapter pairs (A == B)

  /// <summary>A palette's native ramp with its endpoints overridden. Stops 0/2 (and 4/5 for Ramp6)
  /// take the endpoint colours; the interior stops keep their native offset, shifted by the
  /// neighbouring spans.</summary>
  internal static Vector3[] ApplyEndpoints(PaletteShape shape, Vector3[] d, PaletteEndpoints e)
  {
    // The clone keeps the built-in array untouched; DefaultStops must stay the reset target.
    var s = (Vector3[])d.Clone();
    s[0] = Clamp01(e.ADark);
    s[2] = Clamp01(e.ALight);
    // The middle stop moves by the average shift of its two neighbours. If stop 0 moves +0.1 and
    // stop 2 moves +0.3 on a channel, stop 1 moves +0.2. The ramp's interior shape is kept.
    s[1] = Clamp01(d[1] + (s[0] - d[0] + (s[2] - d[2])) * 0.5f);
    if (shape == PaletteShape.Ramp4)
    {
      // The Ramp4 adapter reports B as a copy of A, so BDark and BLight are ignored for four-stop
      // ramps.
      s[3] = Clamp01(d[3] + (s[2] - d[2]));         // last stop rides the same span
      return s;
    }
    s[4] = Clamp01(e.BDark);
    s[5] = Clamp01(e.BLight);
    // Stop 3 sits between the A-light and B-dark stops, so it takes the average of their shifts.
    s[3] = Clamp01(d[3] + (s[2] - d[2] + (s[4] - d[4])) * 0.5f);  // splits the A/B spans
    return s;
  }

  /// <summary>
  /// Turns RGB triples into stops. The stop count decides which ramp shape the array is valid for:
  /// Ramp4 reads indices 0..3, Ramp6 reads 0..5.
  /// </summary>
  private static Vector3[] S(params (float, float, float)[] c)
  {
    var s = new Vector3[c.Length];
    for (var i = 0; i < c.Length; i++)
    {
      var (r, g, b) = c[i];
      s[i] = new Vector3(r, g, b);
    }

    return s;
  }

  /// <summary>
  /// An unknown kind, such as an out-of-range stored integer, falls back to Blue instead of
  /// throwing.
  /// </summary>
  public static SpectrumPalette For(SpectrumPaletteKind kind) => _byKind.TryGetValue(kind, out var p) ? p : _byKind[SpectrumPaletteKind.Blue];

  public static IReadOnlyList<SpectrumPalette> All => _all;

  /// <summary>
  /// Static initialisers run in text order. This array has to be declared before _all, or the Yaesu
  /// entry would get null and fall back to the shared ramp.
  /// </summary>
  private static readonly Vector3[] YaesuWaterfallStops =
  S((0.0f, 0.010f, 0.120f), (0.02f, 0.120f, 0.550f), (0.08f, 0.320f, 0.950f),
    (0.28f, 0.620f, 1.000f), (0.62f, 0.880f, 1.000f), (0.920f, 1.000f, 1.0f));

  private static readonly SpectrumPalette[] _all =
  {
    // Blue — deep blue → blue → pale lavender tip.
    new(SpectrumPaletteKind.Blue, PaletteShape.Ramp4,
      S((0f, 6f / 255, 255f / 255), (0f, 0.2133625f, 255f / 255), (0f, 74f / 255, 255f / 255),
        (0.637f, 0.607196f, 255f / 255)),
      null, new(
        TraceCore: Color.FromRgb(210, 235, 255),
        TraceGlow: Color.FromArgb(120, 40, 140, 255),
        FillTop: Color.FromArgb(170, 30, 120, 255),
        FillMid: Color.FromArgb(60, 15, 70, 170),
        FillLow: Color.FromArgb(10, 8, 40, 80)
      )),
    // Purple — deep purple → purple → magenta → lavender tip.
    new(SpectrumPaletteKind.Purple, PaletteShape.Ramp4,
      S((10.2f / 255, 0f, 22.95f / 255), (89.25f / 255, 0f, 178.5f / 255), (255f / 255, 12.75f / 255, 229.5f / 255),
        (255f / 255, 191.25f / 255, 255f / 255)),
      null, new(
        TraceCore: Color.FromRgb(240, 200, 255),
        TraceGlow: Color.FromArgb(120, 170, 40, 255),
        FillTop: Color.FromArgb(170, 160, 30, 235),
        FillMid: Color.FromArgb(60, 80, 15, 120),
        FillLow: Color.FromArgb(10, 30, 8, 55)
      )),
    // Red — inky red → dim red → clear red → rose tip.
    new(SpectrumPaletteKind.Red, PaletteShape.Ramp4,
      S((20.4f / 255, 0f, 0f), (140.25f / 255, 0f, 0f), (255f / 255, 12.75f / 255, 12.75f / 255),
        (255f / 255, 178.5f / 255, 178.5f / 255)),
      null, new(
        TraceCore: Color.FromRgb(255, 210, 210),
        TraceGlow: Color.FromArgb(120, 255, 40, 40),
        FillTop: Color.FromArgb(170, 240, 35, 35),
        FillMid: Color.FromArgb(60, 120, 20, 20),
        FillLow: Color.FromArgb(10, 45, 10, 10)
      )),
    // Green — deep green → green → bright green → pale green tip.
    new(SpectrumPaletteKind.Green, PaletteShape.Ramp4,
      S((0f, 15.3f / 255, 2.55f / 255), (0f, 0.5f, 0.08f), (51f / 255, 255f / 255, 38.25f / 255),
        (191.25f / 255, 255f / 255, 178.5f / 255)),
      null, new(
        TraceCore: Color.FromRgb(215, 255, 215),
        TraceGlow: Color.FromArgb(120, 40, 220, 50),
        FillTop: Color.FromArgb(170, 35, 210, 55),
        FillMid: Color.FromArgb(60, 18, 100, 28),
        FillLow: Color.FromArgb(10, 8, 40, 14)
      )),
    // Orange — deep orange → orange → bright orange → pale peak tip.
    new(SpectrumPaletteKind.Orange, PaletteShape.Ramp4,
      S((15.3f / 255, 5.1f / 255, 0f), (153f / 255, 56.1f / 255, 0f), (255f / 255, 0.62f, 0f),
        (255f / 255, 234.6f / 255, 127.5f / 255)),
      null, new(
        TraceCore: Color.FromRgb(255, 235, 200),
        TraceGlow: Color.FromArgb(120, 255, 140, 20),
        FillTop: Color.FromArgb(170, 240, 150, 25),
        FillMid: Color.FromArgb(60, 120, 72, 12),
        FillLow: Color.FromArgb(10, 45, 28, 6)
      )),
    // SDR Blue/Green — the classic SDR ramp: deep blue → cyan → green.
    new(SpectrumPaletteKind.SdrBlueGreen, PaletteShape.Ramp6,
      S((0f, 6.375f / 255, 33.15f / 255), (5.1f / 255, 0.19f, 163.2f / 255),
        (15.3f / 255, 107.1f / 255, 255f / 255), (25.5f / 255, 198.9f / 255, 204f / 255),
        (56.1f / 255, 234.6f / 255, 86.7f / 255), (102f / 255, 255f / 255, 117.3f / 255)),
      null, new(
        TraceCore: Color.FromRgb(200, 255, 215),
        TraceGlow: Color.FromArgb(120, 80, 240, 130),
        FillTop: Color.FromArgb(170, 30, 120, 255),
        FillMid: Color.FromArgb(60, 15, 70, 170),
        FillLow: Color.FromArgb(10, 8, 40, 80)
      )),
    // Yaesu — dark red → red → pale pink, with its own navy → cyan → white waterfall ramp.
    new(SpectrumPaletteKind.Yaesu, PaletteShape.Ramp6,
      S((0.1f, 0f, 0.01f), (0.45f, 0.01f, 0.03f),
        (0.85f, 0.04f, 0.06f), (1f, 0.14f, 0.14f),
        (1f, 0.4f, 0.42f), (1f, 0.82f, 0.84f)),
      YaesuWaterfallStops,
      new(
        TraceCore: Color.FromRgb(255, 225, 228),
        TraceGlow: Color.FromArgb(120, 255, 80, 85),
        FillTop: Color.FromArgb(170, 235, 40, 45),
        FillMid: Color.FromArgb(60, 110, 15, 25),
        FillLow: Color.FromArgb(10, 40, 6, 10)
      )),
    // Deep Red / Blue — deep navy → blue → violet → red → pale pink.
    new(SpectrumPaletteKind.DeepRedBlue, PaletteShape.Ramp6,
      S((5.1f / 255, 5.1f / 255, 35.7f / 255), (20.4f / 255, 35.7f / 255, 158.1f / 255),
        (102f / 255, 35.7f / 255, 204f / 255), (178.5f / 255, 20.4f / 255, 114.75f / 255),
        (242.25f / 255, 25.5f / 255, 45.9f / 255), (255f / 255, 140.25f / 255, 127.5f / 255)),
      null, new(
        TraceCore: Color.FromRgb(255, 215, 215),
        TraceGlow: Color.FromArgb(120, 255, 80, 95),
        FillTop: Color.FromArgb(170, 235, 30, 50),
        FillMid: Color.FromArgb(60, 90, 20, 120),
        FillLow: Color.FromArgb(10, 20, 10, 60)
      )),
    // Red / Blue — navy → blue → violet → dark red → red.
    new(SpectrumPaletteKind.RedBlue, PaletteShape.Ramp6,
      S((5.1f / 255, 5.1f / 255, 25.5f / 255), (30.6f / 255, 33.15f / 255, 153f / 255),
        (38.25f / 255, 45.9f / 255, 229.5f / 255), (58.65f / 255, 33.15f / 255, 153f / 255),
        (76.5f / 255, 15.3f / 255, 33.15f / 255), (147.9f / 255, 33.15f / 255, 0.09f)),
      null, new(
        TraceCore: Color.FromRgb(190, 70, 60),
        TraceGlow: Color.FromArgb(110, 150, 38, 30),
        FillTop: Color.FromArgb(200, 120, 30, 28),
        FillMid: Color.FromArgb(150, 55, 32, 150),
        FillLow: Color.FromArgb(60, 30, 40, 220)
      )),
    // Blue / Red — the reversed chain: dark red → red → violet → deep blue → blue.
    new(SpectrumPaletteKind.BlueRed, PaletteShape.Ramp6,
      S((25.5f / 255, 5.1f / 255, 5.1f / 255), (112.2f / 255, 28.05f / 255, 38.25f / 255),
        (147.9f / 255, 33.15f / 255, 0.09f), (76.5f / 255, 25.5f / 255, 114.75f / 255),
        (38.25f / 255, 45.9f / 255, 216.75f / 255), (38.25f / 255, 45.9f / 255, 229.5f / 255)),
      null, new(
        TraceCore: Color.FromRgb(110, 130, 255),
        TraceGlow: Color.FromArgb(110, 45, 60, 230),
        FillTop: Color.FromArgb(200, 38, 46, 230),
        FillMid: Color.FromArgb(150, 80, 25, 110),
        FillLow: Color.FromArgb(60, 110, 28, 38)
      )),
    // SDR Green/Blue — deep green → green → light green → cyan → blue → light blue.
    new(SpectrumPaletteKind.SdrGreenBlue, PaletteShape.Ramp6,
      S((20.4f / 255, 114.75f / 255, 40.8f / 255), (56.1f / 255, 234.6f / 255, 86.7f / 255),
        (86.7f / 255, 255f / 255, 112.2f / 255), (25.5f / 255, 198.9f / 255, 204f / 255),
        (15.3f / 255, 107.1f / 255, 255f / 255), (102f / 255, 0.62f, 255f / 255)),
      null, new(
        TraceCore: Color.FromRgb(200, 220, 255),
        TraceGlow: Color.FromArgb(120, 60, 130, 245),
        FillTop: Color.FromArgb(170, 30, 170, 60),
        FillMid: Color.FromArgb(60, 12, 80, 30),
        FillLow: Color.FromArgb(10, 5, 35, 12)
      )),
    // Cyan Signal — near-black → deep teal → bright cyan → clear pale blue tip.
    new(SpectrumPaletteKind.Cyan, PaletteShape.Ramp4,
      S((0f, 8.925f / 255, 11.475f / 255), (0f, 102f / 255, 117.3f / 255), (30.6f / 255, 224.4f / 255, 234.6f / 255),
        (198.9f / 255, 255f / 255, 255f / 255)),
      null, new(
        TraceCore: Color.FromRgb(205, 250, 252),
        TraceGlow: Color.FromArgb(120, 30, 215, 220),
        FillTop: Color.FromArgb(170, 20, 200, 210),
        FillMid: Color.FromArgb(60, 8, 95, 100),
        FillLow: Color.FromArgb(10, 4, 40, 44)
      )),
    // Matrix Green — near-black → deep green → vivid mid green → pale green/white hot.
    new(SpectrumPaletteKind.MatrixGreen, PaletteShape.Ramp4,
      S((2.55f / 255, 15.3f / 255, 6.375f / 255), (10.2f / 255, 79.05f / 255, 30.6f / 255), (40.8f / 255, 219.3f / 255, 114.75f / 255),
        (158.1f / 255, 255f / 255, 214.2f / 255)),
      null, new(
        TraceCore: Color.FromRgb(200, 255, 225),
        TraceGlow: Color.FromArgb(120, 40, 220, 120),
        FillTop: Color.FromArgb(170, 35, 205, 105),
        FillMid: Color.FromArgb(60, 12, 100, 48),
        FillLow: Color.FromArgb(10, 5, 44, 20)
      )),
    // Instrument Blue — navy → blue → blue-white, on a dark navy backdrop.
    new(SpectrumPaletteKind.InstrumentBlue, PaletteShape.Ramp6,
      S((6f / 255, 21f / 255, 48f / 255), (10f / 255, 42f / 255, 94f / 255),
        (16f / 255, 72f / 255, 154f / 255), (30f / 255, 111f / 255, 214f / 255),
        (74f / 255, 157f / 255, 255f / 255), (227f / 255, 240f / 255, 255f / 255)),
      null, new(
        TraceCore: Color.FromRgb(221, 235, 255),
        TraceGlow: Color.FromArgb(110, 47, 134, 240),
        FillTop: Color.FromArgb(150, 74, 157, 255),
        FillMid: Color.FromArgb(60, 26, 78, 168),
        FillLow: Color.FromArgb(10, 8, 28, 64),
        Backdrop: Color.FromRgb(6, 10, 18),
        WaterfallGamma: 1.35f)),
    // TS-Black — navy → mid blue → light blue → cyan → green → yellow.
    new(SpectrumPaletteKind.TsBlack, PaletteShape.Ramp6,
      S((10f / 255, 15f / 255, 107f / 255),
        (13f / 255, 46f / 255, 217f / 255), (30f / 255, 110f / 255, 255f / 255),
        (0f, 205f / 255, 238f / 255), (43f / 255, 235f / 255, 125f / 255),
        (250f / 255, 240f / 255, 70f / 255)),
      null, new(
        TraceCore: Color.FromRgb(216, 246, 255),
        TraceGlow: Color.FromArgb(110, 0, 205, 238),
        FillTop: Color.FromArgb(160, 30, 110, 255),
        FillMid: Color.FromArgb(70, 13, 46, 217),
        FillLow: Color.FromArgb(14, 10, 15, 107),
        Backdrop: Color.FromRgb(1, 2, 1),
        WaterfallGamma: 0.6f))
  };

  /// <summary>
  /// This relies on _all being initialised first. ToDictionary throws on a duplicate Kind, so every
  /// entry in _all needs a distinct kind.
  /// </summary>
  private static readonly Dictionary<SpectrumPaletteKind, SpectrumPalette> _byKind = _all.ToDictionary(p => p.Kind);

  // Per-channel clamp to 0..1.
  internal static Vector3 Clamp01(Vector3 v) => Vector3.Clamp(v, Vector3.Zero, Vector3.One);

  // ── Lookup tables, brushes & pens ────────────────────────────────────────────────────────

  private static uint[] BuildLut(Func<float, Vector3> ramp)
  {
    var lut = new uint[256];
    for (var i = 0; i < 256; i++)
    {
      // The cast truncates instead of rounding, so 0.999 becomes 254. Channels above 1 would spill
      // into the next byte. Stops are kept within 0..1 by Clamp01 or the built-in tables, and the
      // guard factor is never above 1.
      var c = ramp(i / 255f);
      lut[i] = 0xFF000000u
               | ((uint)(c.X * 255f) << 16)
               | ((uint)(c.Y * 255f) << 8)
               | (uint)(c.Z * 255f);
    }

    return lut;
  }

  private static float[] BuildGpuLut(Func<float, Vector3> spectrum, Func<float, Vector3> waterfall)
  {
    // Layout: 2 tables × 1024 entries × 4 floats, which is 8192 floats. The waterfall table starts
    // at float offset 4096.
    var lut = new float[GpuLutWidth * 2 * 4];
    for (var table = 0; table < 2; table++)
    {
      var ramp = table == 0 ? spectrum : waterfall;
      for (var i = 0; i < GpuLutWidth; i++)
      {
        // Dividing by width − 1 makes the last entry sample exactly 1.0, so both ends of the ramp
        // are present.
        var c = ramp(i / (GpuLutWidth - 1f));
        var o = (table * GpuLutWidth + i) * 4;
        lut[o] = c.X;
        lut[o + 1] = c.Y;
        lut[o + 2] = c.Z;
        lut[o + 3] = 1f;
      }
    }

    return lut;
  }

  private static Pen Pen(Color color, double thickness)
  {
    var p = new Pen(new SolidColorBrush(color), thickness) { LineJoin = PenLineJoin.Round };
    // Frozen pens and brushes cannot change. WPF can then share them across threads and skip
    // change tracking on every redraw.
    p.Freeze();
    return p;
  }

  private static Brush Fill(Color top, Color mid, Color low)
  {
    var b = new LinearGradientBrush { StartPoint = new(0, 0), EndPoint = new(0, 1) };
    b.GradientStops.Add(new(top, 0));
    // The mid stop sits at 60 % of the height, so the top colour fades over most of the fill area.
    b.GradientStops.Add(new(mid, 0.6));
    b.GradientStops.Add(new(low, 1));
    b.Freeze();
    return b;
  }

  /// <summary>«#RRGGBB» text of a 0..1 colour vector.</summary>
  public static string ToHex(Vector3 v) => $"#{Byte(v.X):X2}{Byte(v.Y):X2}{Byte(v.Z):X2}";

  // ===== custom-palette endpoint editor =====
  // Quantized means round-to-nearest 0..255 bytes.

  public static int Byte(float channel) => (int)MathF.Round(Math.Clamp(channel, 0f, 1f) * 255f);

  /// <summary>
  /// Snaps each channel to the nearest byte level, so a colour survives a ToHex / TryParseHex round
  /// trip unchanged.
  /// </summary>
  public static Vector3 Quantize(Vector3 v) => new(Byte(v.X) / 255f, Byte(v.Y) / 255f, Byte(v.Z) / 255f);

  public static PaletteEndpoints Quantize(PaletteEndpoints e) => new(
    Quantize(e.ADark), Quantize(e.ALight), Quantize(e.BDark), Quantize(e.BLight));

  /// <summary>6-hex «#RRGGBB» → a 0..1 colour vector (a malformed field simply doesn't apply).</summary>
  public static bool TryParseHex(string? hex, out Vector3 v)
  {
    // v is left at zero on every failure path, and callers keep their old colour when false is
    // returned.
    v = default;
    if (hex is null)
      return false;
    // TrimStart removes every leading '#', not just one.
    hex = hex.Trim().TrimStart('#');
    // HexNumber rejects signs and prefixes. With exactly six digits the value fits in 24 bits, so
    // the shifts below never see a negative number.
    if (hex.Length != 6 || !int.TryParse(hex, NumberStyles.HexNumber, null, out var bgr))
      return false;
    v = new Vector3(((bgr >> 16) & 0xFF) / 255f, ((bgr >> 8) & 0xFF) / 255f, (bgr & 0xFF) / 255f);
    return true;
  }

  /// <summary>
  /// Backdrop stays null and WaterfallGamma stays 1 unless a palette sets them. A gamma of 1 skips
  /// the Pow step in EvaluateWaterfall.
  /// </summary>
  private readonly record struct Spec(
    Color TraceCore,
    Color TraceGlow,
    Color FillTop,
    Color FillMid,
    Color FillLow,
    Color? Backdrop = default,
    float WaterfallGamma = 1f);
}
