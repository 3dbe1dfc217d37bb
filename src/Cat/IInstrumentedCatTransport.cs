namespace FT710Remote.Cat;

/// <summary>
/// Optional instrumentation exposing the timestamps of the last CAT write and reply.
/// Both null means no traffic yet.
/// </summary>
public interface IInstrumentedCatTransport
{
    /// <summary>
    /// Stamps are null until a write or reply has happened.
    /// </summary>
    CatTimingStamp? LastWriteStamp { get; }
    CatTimingStamp? LastReplyStamp { get; }
}
