namespace FT710Remote.Infrastructure;

/// <summary>
/// How the previous run ended when it did not close normally: when it started, a one-line
/// account of the stop, and whether it is worth a problem report (not when Windows itself went
/// down, a power cut for instance).
/// </summary>
public sealed record UncleanShutdown(DateTime StartedUtc, string Headline, bool WorthReporting);
