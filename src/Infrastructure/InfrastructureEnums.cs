/*
 * Small enums for clock display, driver install results and the parts of a shown frequency.
 */
namespace FT710Remote.Infrastructure;

public enum ClockDisplay
{
    Off,
    LocalAndUtc,
    UtcOnly,
    LocalOnly
}

public enum DriverInstallOutcome
{
    Installed,
    Failed,
    Declined,
    Missing
}

internal enum FrequencyPart
{
    Digits,
    Separator,
    Hz
}
