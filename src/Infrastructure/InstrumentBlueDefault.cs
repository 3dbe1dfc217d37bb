using System.IO;

namespace FT710Remote.Infrastructure;

/// <summary>
/// One-time switch to the Instrument Blue theme (theme 7) and its palette for installed copies,
/// made once per installation like BlackLookDefault: a marker file records it.
/// </summary>
public static class InstrumentBlueDefault
{
    private static readonly string DefaultPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "FT710Remote", "theme-default-instrument-blue.txt");

    /// <summary>True at most once per installation, and never on a Dev build.</summary>
    public static bool TakeOneTimeSwitch(bool isDev, string? path = null) =>
        OneTimeSwitch.Take(isDev, path ?? DefaultPath, "instrument blue default");
}
