using System;
using System.Buffers.Binary;

namespace FT710Remote.Scope;

/// <summary>
/// Decodes one 4096-byte reader frame (README, "Scope frame layout"). Little-endian header:
/// centre, span and left edge in Hz (uint32 each, a left edge of 0 means none), first and last
/// bin (uint16 each) and a flag byte whose bit 0 marks a transmit frame. The bins follow at
/// offset 32, one byte each, 0..255. The reader has already checked the trailer at 4092.
/// </summary>
internal static class ScopeFrameDecoder
{
    private const int BinOffset = 32;

    public static ScopeFrameData Decode(byte[] buf)
    {
        var header = buf.AsSpan();
        uint left = BinaryPrimitives.ReadUInt32LittleEndian(header[8..]);
        var bins = new float[ScopeSignalProcessor.BinCount];
        // Each byte is one 8-bit level step: 255 is full scale.
        for (int i = 0; i < bins.Length; i++)
            bins[i] = buf[BinOffset + i] / 255f;
        return new ScopeFrameData(
            BinaryPrimitives.ReadUInt32LittleEndian(header),
            BinaryPrimitives.ReadUInt32LittleEndian(header[4..]),
            left == 0 ? null : left,
            BinaryPrimitives.ReadUInt16LittleEndian(header[12..]),
            BinaryPrimitives.ReadUInt16LittleEndian(header[14..]),
            bins,
            (buf[16] & 1) != 0);
    }
}
