using System.IO;

namespace FT710Remote.Infrastructure;

/// <summary>
/// One-time switch to the "Black Look" theme for installed copies. A marker
/// file records that the switch was made, so it happens only once.
/// </summary>
public static class BlackLookDefault
{
    /// <summary>Theme catalogue index of the Black Look.</summary>
    public const int ThemeIndex = 9;

    /// <summary>Glass transparency setting applied with the Black Look.</summary>
    public const int GlassPercent = 300;

    /// <summary>Contrast index applied with the Black Look.</summary>
    public const int ContrastIndex = 3;

    /// <summary>Spectrum and waterfall peak index applied with the Black Look.</summary>
    public const int PeakIndex = 1;

    /// <summary>
    /// The marker file name is fixed, so a later look switch needs a different file name to run
    /// again.
    /// </summary>
    private static readonly string DefaultPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "FT710Remote", "theme-default-1.4.12.txt");

    /// <summary>
    /// Whether the one-time switch should happen now. Returns true at most once
    /// per installation, and only on an installed (non-Dev) build.
    /// </summary>
    public static bool TakeOneTimeSwitch(bool isDev, string? path = null)
    {
        if (isDev)
            return false;
        var marker = path ?? DefaultPath;
        try
        {
            // The marker is written before returning true, so a crash while applying the theme
            // still counts as done.
            if (File.Exists(marker))
                return false;
            Directory.CreateDirectory(Path.GetDirectoryName(marker)!);
            File.WriteAllText(marker, $"black look default applied {UpdateService.CurrentVersion.ToString(3)} {DateTime.UtcNow:u}");
            return true;
        }
        catch
        {
            // If the marker cannot be checked or written, no switch is made, so it can never
            // repeat each launch.
            return false;
        }
    }
}
