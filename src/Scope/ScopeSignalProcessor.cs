namespace FT710Remote.Scope;

/// <summary>
/// Shape of the radio's scope signal.
/// </summary>
public static class ScopeSignalProcessor
{
    /// <summary>Bins in one scope frame.</summary>
    public const int BinCount = 850;
}
