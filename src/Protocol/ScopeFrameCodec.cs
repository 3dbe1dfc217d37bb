using System.Buffers.Binary;
using FT710Remote.Scope;

namespace FT710Remote.Protocol;

/// <summary>
/// A scope frame's payload (little-endian): centre, span and window left edge in Hz (int64 each;
/// a left edge of 0 means none was given), first and last bin (uint16 each), then one byte per bin.
/// </summary>
public static class ScopeFrameCodec
{
    private const int HeaderLength = 28;

    public static byte[] Encode(ScopeFrameMessage frame)
    {
        var bytes = new byte[HeaderLength + frame.Bins.Length];
        BinaryPrimitives.WriteInt64LittleEndian(bytes, frame.CenterHz);
        BinaryPrimitives.WriteInt64LittleEndian(bytes.AsSpan(8), frame.SpanHz);
        BinaryPrimitives.WriteInt64LittleEndian(bytes.AsSpan(16), frame.WindowLeftHz ?? 0);
        BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(24), (ushort)frame.FirstBin);
        BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(26), (ushort)frame.LastBin);
        frame.Bins.CopyTo(bytes, HeaderLength);
        return bytes;
    }

    /// <summary>The frame as the scope takes it (levels 0..1); false for a payload too short to hold one.</summary>
    public static bool TryDecode(ReadOnlySpan<byte> bytes, out ScopeFrameData frame)
    {
        frame = default;
        if (bytes.Length < HeaderLength) return false;
        var left = BinaryPrimitives.ReadInt64LittleEndian(bytes[16..]);
        var bins = new float[bytes.Length - HeaderLength];
        for (var i = 0; i < bins.Length; i++) bins[i] = bytes[HeaderLength + i] / 255f;
        frame = new ScopeFrameData(BinaryPrimitives.ReadInt64LittleEndian(bytes),
            BinaryPrimitives.ReadInt64LittleEndian(bytes[8..]), left == 0 ? null : left,
            BinaryPrimitives.ReadUInt16LittleEndian(bytes[24..]), BinaryPrimitives.ReadUInt16LittleEndian(bytes[26..]),
            bins, false);
        return true;
    }
}
