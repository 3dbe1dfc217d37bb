namespace FT710Remote.Scope;

/// <summary>The meter face of the glass themes (Obsidian, 101 Black): segmented bars or the analog dial.</summary>
public enum ObsidianMeterFace
{
    Bars,
    Analog
}
