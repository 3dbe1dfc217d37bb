/*
 * Two skins pass face drawing to the meter's own needle or glow routines, and report whether the
 * GPU needle host is used. The catalog returns one shared instance of each, chosen only by face
 * style.
 */
using System.Windows.Media;

namespace FT710Remote.Scope.Meters;

internal sealed class NeedleMeterSkin : IMeterSkin
{
    public bool UsesGpuNeedle => true;
    public void Render(DigitalMeterControl meter, DrawingContext dc) => meter.RenderNeedleFace(dc);
}

internal sealed class GlowMeterSkin : IMeterSkin
{
    public bool UsesGpuNeedle => false;
    public void Render(DigitalMeterControl meter, DrawingContext dc) => meter.RenderGlowFace(dc);
}

/// <summary>Maps a theme index and the face style to a skin.</summary>
internal static class MeterSkinCatalog
{
    private static readonly IMeterSkin Needle = new NeedleMeterSkin();
    private static readonly IMeterSkin Glow = new GlowMeterSkin();
    internal static IMeterSkin Resolve(int themeIndex, MeterFaceStyle face) =>
        face == MeterFaceStyle.Needle ? Needle : Glow;
}
