/*
 * Declares meter face styles and the four meter kinds S, PO, SWR and ALC.
 */
namespace FT710Remote.Scope
{
    public enum MeterFaceStyle
    {
        Needle,
        Glow,
        Bars,
        Analog
    }

    public enum MeterKind
    {
        S,
        PO,
        SWR,
        ALC
    }
}
