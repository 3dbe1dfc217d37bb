// Stands in for the FT4222 USB scope reader (src/Scope/Ft4222ScopeReader.cs): the radio's
// SPI spectrum stream that needs the FT-710, its FTDI driver and LibFT4222 on Windows.
// It makes 4096-byte frames in the layout README's "Scope frame layout" gives (a noise floor
// plus one carrier, with the FF 01 EE 01 trailer) and passes them through ScopeFrameDecoder.
using System.Buffers.Binary;
using FT710Remote.Scope;

namespace FT710Remote.Stubs.Scope;

internal sealed class SimulatedScopeReader : IScopeReader
{
    private readonly long _centerHz;
    private readonly long _spanHz;
    private readonly long _carrierHz;
    private readonly TimeSpan _interval;
    private Thread? _thread;
    private volatile bool _run;

    public SimulatedScopeReader(long centerHz, long spanHz, long carrierHz, TimeSpan interval)
    {
        _centerHz = centerHz;
        _spanHz = spanHz;
        _carrierHz = carrierHz;
        _interval = interval;
    }

    public event Action<ScopeFrameData>? FrameReady;
    public string Status { get; private set; } = "idle";
    public bool IsStreaming { get; private set; }
    public long FrameCount { get; private set; }

    /// <summary>The simulated USB cable: unplugging ends the stream and makes Start fail.</summary>
    public volatile bool Plugged = true;

    public bool Start()
    {
        if (!Plugged) { Status = "simulated scope unplugged"; return false; }
        _run = true;
        _thread = new Thread(Run) { IsBackground = true, Name = "simulated-scope" };
        _thread.Start();
        Status = "streaming"; IsStreaming = true;
        return true;
    }

    public void Stop()
    {
        _run = false;
        if (_thread is { } thread && thread != Thread.CurrentThread) thread.Join(2000);
        _thread = null;
        IsStreaming = false;
        if (Status == "streaming") Status = "stopped";
    }

    public void Dispose() => Stop();

    private void Run()
    {
        var random = new Random();
        var buf = new byte[4096];
        while (_run)
        {
            if (!Plugged) { Status = "simulated scope unplugged"; break; }
            Encode(buf, random);
            FrameCount++;
            FrameReady?.Invoke(ScopeFrameDecoder.Decode(buf));
            Thread.Sleep(_interval);
        }
        IsStreaming = false;
    }

    // Header (no transmit flag), bins at 32 (noise near 60/255, the carrier 200/255 with falling shoulders), trailer.
    private void Encode(byte[] buf, Random random)
    {
        Array.Clear(buf);
        int bins = ScopeSignalProcessor.BinCount;
        long left = _centerHz - _spanHz / 2;
        BinaryPrimitives.WriteUInt32LittleEndian(buf, (uint)_centerHz);
        BinaryPrimitives.WriteUInt32LittleEndian(buf.AsSpan(4), (uint)_spanHz);
        BinaryPrimitives.WriteUInt32LittleEndian(buf.AsSpan(8), (uint)left);
        BinaryPrimitives.WriteUInt16LittleEndian(buf.AsSpan(12), 0);
        BinaryPrimitives.WriteUInt16LittleEndian(buf.AsSpan(14), (ushort)(bins - 1));
        int carrier = (int)((_carrierHz - left) * (bins - 1) / _spanHz);
        for (int i = 0; i < bins; i++)
        {
            int level = 60 + random.Next(-8, 9);
            int distance = Math.Abs(i - carrier);
            if (distance < 4) level = Math.Max(level, 200 - distance * 40);
            buf[32 + i] = (byte)level;
        }
        buf[4092] = 0xFF; buf[4093] = 0x01; buf[4094] = 0xEE; buf[4095] = 0x01;
    }
}
