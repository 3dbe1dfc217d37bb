using System.IO;

namespace FT710Remote.Infrastructure;

/// <summary>
/// One-time switch to the Obsidian theme (theme 10) and the TS Black palette for installed
/// copies, made once per installation like BlackLookDefault: a marker file records it.
/// </summary>
public static class ObsidianDefault
{
    private static readonly string DefaultPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "FT710Remote", "theme-default-obsidian.txt");

    /// <summary>True at most once per installation, and never on a Dev build.</summary>
    public static bool TakeOneTimeSwitch(bool isDev, string? path = null) =>
        OneTimeSwitch.Take(isDev, path ?? DefaultPath, "obsidian default");
}
