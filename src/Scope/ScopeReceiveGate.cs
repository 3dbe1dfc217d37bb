using System;

namespace FT710Remote.Scope;

/// <summary>
/// Decides which frames count as received spectrum. Frames taken while PTT is down, frames the
/// radio flags as transmit, and frames in the short hold after either are turned away, so the
/// receive display and waterfall never show the transmitted signal or its tail.
/// </summary>
internal sealed class ScopeReceiveGate
{
    /// <summary>How long after transmit frames still count as transmit.</summary>
    private static readonly long HoldTicks = TimeSpan.FromMilliseconds(300).Ticks;

    private long? _lastTransmitTicks;

    public bool Accept(in ScopeFrameData frame, bool ptt, long utcTicks)
    {
        if (ptt || frame.TransmitFlag)
        {
            _lastTransmitTicks = utcTicks;
            return false;
        }
        return _lastTransmitTicks is not { } last || utcTicks - last >= HoldTicks;
    }
}
