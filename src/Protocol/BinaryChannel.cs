namespace FT710Remote.Protocol;

/// <summary>Which stream a media packet belongs to.</summary>
public enum BinaryChannel : byte
{
    /// <summary>Receive audio, station to client.</summary>
    Rx = 1,
    /// <summary>Microphone audio, client to station.</summary>
    Tx = 2,
    Scope = 3,
}
