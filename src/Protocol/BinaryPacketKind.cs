namespace FT710Remote.Protocol;

public enum BinaryPacketKind : byte
{
    /// <summary>One Opus frame, 48 kHz mono.</summary>
    Opus = 1,
    /// <summary>A <see cref="ScopeFrameCodec"/> frame.</summary>
    ScopeFrame = 2,
}
