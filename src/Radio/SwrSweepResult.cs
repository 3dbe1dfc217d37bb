namespace FT710Remote.Radio;

/// <summary>
/// What an SWR sweep measured: the plotted points, the lowest reading, the measured run below 2:1
/// around it (first and last frequency), and why the sweep stopped early, if it did.
/// </summary>
public sealed record SwrSweepResult(
    IReadOnlyList<SwrPoint> Points,
    SwrPoint? Best,
    (long, long)? TwoToOneRange,
    string? Error);
