namespace FT710Remote.Radio;

/// <summary>
/// How long a sweep point takes: the wait after tuning or keying before reading, then the number
/// of meter readings and the gap between them.
/// </summary>
public sealed record SwrSweepTiming(int SettleMilliseconds, int Samples, int SampleIntervalMilliseconds);
