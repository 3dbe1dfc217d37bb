using System.IO;

namespace FT710Remote.Infrastructure;

/// <summary>
/// One-time 1.2.4 display defaults for installed copies (the Bars meter face, the night sky
/// off), made once per installation like BlackLookDefault: a marker file records it.
/// </summary>
public static class DisplayDefaults124
{
    private static readonly string DefaultPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "FT710Remote", "display-defaults-1.2.4.txt");

    /// <summary>True at most once per installation, and never on a Dev build.</summary>
    public static bool TakeOneTimeSwitch(bool isDev, string? path = null) =>
        OneTimeSwitch.Take(isDev, path ?? DefaultPath, "1.2.4 display defaults");
}
