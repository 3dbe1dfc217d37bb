// Stands in for the radio's transmit meters (CAT RM4 ALC, RM5 power output, RM6 SWR), which the
// simulated radio Cat/MockTransport does not answer. It wraps a MockTransport: while that radio
// transmits, RM5 gives the power set by PC, RM4 the ALC that holds a full-drive carrier down to that
// power (none at 100 W), and RM6 the SWR of an antenna resonant at one frequency with a given 2:1
// bandwidth, read at the active VFO's frequency. Everything else goes to the MockTransport.
using FT710Remote.Cat;

namespace FT710Remote.Stubs.Radio;

internal sealed class MeteredRadio : ITransport
{
    // The radio's meter scales: reading → raw 0-255 meter value.
    private static readonly (double Value, int Raw)[] PowerScale =
        [(0, 0), (5, 35), (25, 94), (50, 147), (75, 176), (100, 205)];
    private static readonly (double Value, int Raw)[] SwrScale =
        [(1, 0), (1.2, 26), (1.5, 52), (2, 89), (3, 126), (4, 173), (5, 236), (25, 255)];

    private readonly long _resonantHz;
    private readonly double _q;

    public MeteredRadio(MockTransport radio, long resonantHz, long twoToOneBandwidthHz)
    {
        Radio = radio;
        _resonantHz = resonantHz;
        // A series-resonant 50 Ω antenna reaches 2:1 where Q·(f/f0 − f0/f) = 1/√2.
        _q = resonantHz / (twoToOneBandwidthHz * Math.Sqrt(2));
    }

    public MockTransport Radio { get; }

    public bool IsOpen => Radio.IsOpen;
    public bool SupportsCwKeying => Radio.SupportsCwKeying;
    public void Open() => Radio.Open();
    public void Close() => Radio.Close();
    public void Dispose() => Radio.Dispose();
    public void SetCwKey(bool down) => Radio.SetCwKey(down);

    public string Command(string cmd, bool expectReply = true, int timeoutMs = 600)
    {
        var body = cmd.TrimEnd(';');
        if (body is not ("RM4" or "RM5" or "RM6")) return Radio.Command(cmd, expectReply, timeoutMs);

        var transmitting = Radio.Command("TX;") is "TX1;" or "TX2;";
        var raw = !transmitting ? 0
            : body == "RM5" ? ToRaw(PowerScale, int.Parse(Radio.Command("PC;")[2..5]))
            : body == "RM4" ? (int)Math.Round(255 * (1 - int.Parse(Radio.Command("PC;")[2..5]) / 100.0))
            : ToRaw(SwrScale, Swr(ActiveFrequency()));
        return $"{body}{raw:D3};";
    }

    private long ActiveFrequency()
    {
        var op = Radio.Command("VS;") == "VS1;" ? "FB" : "FA";
        return long.Parse(Radio.Command(op + ";")[2..^1]);
    }

    private double Swr(long hz)
    {
        var f = (double)hz / _resonantHz;
        var x = _q * (f - 1 / f);   // reactance over resistance
        var gamma = Math.Abs(x) / Math.Sqrt(4 + x * x);
        return (1 + gamma) / (1 - gamma);
    }

    private static int ToRaw((double Value, int Raw)[] scale, double value)
    {
        if (value <= scale[0].Value) return scale[0].Raw;
        for (var i = 1; i < scale.Length; i++)
        {
            if (value > scale[i].Value) continue;
            var (lowValue, lowRaw) = scale[i - 1];
            var (highValue, highRaw) = scale[i];
            return (int)Math.Round(lowRaw + (highRaw - lowRaw) * (value - lowValue) / (highValue - lowValue));
        }
        return scale[^1].Raw;
    }
}
