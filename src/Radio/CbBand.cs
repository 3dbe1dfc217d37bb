namespace FT710Remote.Radio;

/// <summary>
/// The 11 m channel plans by region: which frequency each channel number is, the mode the region
/// uses on it, and how a VFO nudge moves on the plan. Regions with more than 40 channels have a
/// second bank numbered 41 and up.
/// </summary>
public static class CbBand
{
    // The 40-channel plan shared by CEPT and the USA, in Hz. Channel 23 sits above 24 and 25.
    private static readonly long[] Cept =
    [
        26965000, 26975000, 26985000, 27005000, 27015000, 27025000, 27035000, 27055000, 27065000, 27075000,
        27085000, 27105000, 27115000, 27125000, 27135000, 27155000, 27165000, 27175000, 27185000, 27205000,
        27215000, 27225000, 27255000, 27235000, 27245000, 27265000, 27275000, 27285000, 27295000, 27305000,
        27315000, 27325000, 27335000, 27345000, 27355000, 27365000, 27375000, 27385000, 27395000, 27405000,
    ];

    // UK 27/81: 27.60125 MHz up in 10 kHz steps.
    private static readonly long[] Uk = [.. Enumerable.Range(0, 40).Select(i => 27601250L + i * 10000L)];

    // Germany's channels 41-80: 26.565 MHz up in 10 kHz steps.
    private static readonly long[] German = [.. Enumerable.Range(0, 40).Select(i => 26565000L + i * 10000L)];

    // Poland numbers the CEPT channels 5 kHz lower.
    private static readonly long[] Polish = [.. Cept.Select(hz => hz - 5000)];

    private static long[] Plan(CbRegion region) => region switch
    {
        CbRegion.UK => [.. Uk, .. Cept],
        CbRegion.DE => [.. Cept, .. German],
        CbRegion.PL => Polish,
        _ => Cept,
    };

    private static string Mode(CbRegion region) => region is CbRegion.USA or CbRegion.PL ? "AM" : "FM";

    public static int ChannelCount(CbRegion region) => Plan(region).Length;

    /// <summary>The region's name on the VFO row ("11m UK").</summary>
    public static string Label(CbRegion region) => "11m " + region;

    /// <summary>Channel n (from 1) of the region's plan and the mode the region uses.</summary>
    public static (long FrequencyHz, string PreferredMode) Definition(CbRegion region, int channel) =>
        (Plan(region)[channel - 1], Mode(region));

    /// <summary>The channel a frequency sits on exactly, or null off the plan.</summary>
    public static int? Channel(CbRegion region, long hz)
    {
        var index = Array.IndexOf(Plan(region), hz);
        return index < 0 ? null : index + 1;
    }

    /// <summary>
    /// One nudge of the VFO. Free tune moves by the step. Channelized moves by whole channels and
    /// rolls over at either end of the plan; off the plan it lands on the next channel frequency
    /// in the direction of the nudge (and stays put when there is none).
    /// </summary>
    public static long NudgeFrequency(CbRegion region, CbTuningMode mode, long hz, int direction, long stepHz)
    {
        if (mode == CbTuningMode.FreeTune) return hz + direction * stepHz;
        var plan = Plan(region);
        if (Channel(region, hz) is { } channel)
        {
            var index = ((channel - 1 + direction) % plan.Length + plan.Length) % plan.Length;
            return plan[index];
        }
        var ahead = direction > 0 ? plan.Where(f => f > hz) : plan.Where(f => f < hz);
        return !ahead.Any() ? hz : direction > 0 ? ahead.Min() : ahead.Max();
    }

    /// <summary>
    /// What to tune when the region changes: the channel the radio sits on in the old plan, folded
    /// into the new plan's range (channel 1 when it is off the old plan), with its frequency and
    /// mode in the new plan.
    /// </summary>
    public static (int Channel, long FrequencyHz, string Mode) PlanSelection(CbRegion from, CbRegion to, long hz)
    {
        var channel = (Channel(from, hz) ?? 1) - 1;
        channel = channel % ChannelCount(to) + 1;
        var (frequency, mode) = Definition(to, channel);
        return (channel, frequency, mode);
    }
}
