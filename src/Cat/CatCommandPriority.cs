namespace FT710Remote.Cat;

/// <summary>Priority of one CAT round trip.</summary>
public enum CatCommandPriority
{
    /// <summary>
    /// Priority orders CAT round trips against one another.
    /// </summary>
    Low,
    Normal,
    High
}
