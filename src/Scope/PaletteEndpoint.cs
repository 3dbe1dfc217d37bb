/*
 * Indexes palette endpoints 0 to 3, the dark and light ends of A and B.
 */
namespace FT710Remote.Scope
{
    public enum PaletteEndpoint
    {
        ADark   = 0,
        ALight  = 1,
        BDark   = 2,
        BLight  = 3,
    }
}
