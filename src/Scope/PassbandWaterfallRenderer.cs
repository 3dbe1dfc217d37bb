namespace FT710Remote.Scope
{
    public enum WaterfallSamplingMode
    {
        Point,
        RfFaithful,
        RfSmooth2x
    }

    public enum PassbandStyle
    {
        Standard,
        FrostedGlass,
        IceGlass,
        /// <summary>No glass: the plain passband layout.</summary>
        Clean
    }

    public enum SpectrumPaletteKind
    {
        Blue, Purple, Red, Green, Orange,
        SdrBlueGreen, Yaesu, DeepRedBlue,
        RedBlue, BlueRed, SdrGreenBlue, Cyan,
        /// <summary>
        /// InstrumentBlue is pinned to 14, so no member has value 13 and TsBlack becomes 15; stored
        /// numbers depend on this.
        /// </summary>
        MatrixGreen, InstrumentBlue = 14,
        TsBlack,
        /// <summary>Experimental kinds; their retired names are read back as InstrumentBlue.</summary>
        GreyBlue, FlexBlue,
        /// <summary>Kinds whose SOLID spectrum follows the palette's colours.</summary>
        Thermal, Volcanic, Forest, Metallic, GalaxyCool, GalaxyHot
    }
}
