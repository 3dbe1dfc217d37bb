/*
 * Holds four colour endpoints, a dark and a light one for each of palettes A and B, as an
 * immutable value; the indexer reads one by enum and With returns a copy with one replaced.
 */
using System.Numerics;

namespace FT710Remote.Scope;

public readonly record struct PaletteEndpoints(Vector3 ADark, Vector3 ALight, Vector3 BDark, Vector3 BLight)
{
    /// <summary>
    /// Any endpoint value other than the first three reads BLight.
    /// </summary>
    public Vector3 this[PaletteEndpoint e] => e switch
    { PaletteEndpoint.ADark => ADark, PaletteEndpoint.ALight => ALight, PaletteEndpoint.BDark => BDark, _ => BLight };

    public PaletteEndpoints With(PaletteEndpoint e, Vector3 value) => e switch
    {
        PaletteEndpoint.ADark => this with { ADark = value },
        PaletteEndpoint.ALight => this with { ALight = value },
        PaletteEndpoint.BDark => this with { BDark = value },
        _ => this with { BLight = value },
    };
}
