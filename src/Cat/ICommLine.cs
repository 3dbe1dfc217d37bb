namespace FT710Remote.Cat;

/// <summary>A serial line whose DTR and RTS outputs can be driven.</summary>
internal interface ICommLine : IDisposable
{
    /// <summary>
    /// Each call drives one output line on or off independently.
    /// </summary>
    void SetDtr(bool on);
    void SetRts(bool on);
}
