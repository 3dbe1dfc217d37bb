namespace FT710Remote.Cat;

/// <summary>Priority of one CAT round trip.</summary>
public enum CatCommandPriority
{
    /// <summary>
    /// Priority orders CAT round trips against one another.
    /// </summary>
    Low,
    Normal,
    High,
    /// <summary>Other programs' commands and the console's own transmit switch.</summary>
    Medium,
    /// <summary>The console's routine traffic, which yields to Medium.</summary>
    Background
}
