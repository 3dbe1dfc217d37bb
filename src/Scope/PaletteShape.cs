/*
 * Chooses between the Ramp4 and Ramp6 palette shapes.
 */
namespace FT710Remote.Scope
{
    public enum PaletteShape
    {
        Ramp4,
        Ramp6
    }
}
