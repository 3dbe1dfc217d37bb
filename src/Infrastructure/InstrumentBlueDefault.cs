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
    public static bool TakeOneTimeSwitch(bool isDev, string? path = null)
    {
        if (isDev)
            return false;
        var marker = path ?? DefaultPath;
        try
        {
            // Written before returning true, so a crash while applying still counts as done.
            if (File.Exists(marker))
                return false;
            Directory.CreateDirectory(Path.GetDirectoryName(marker)!);
            File.WriteAllText(marker, $"instrument blue default applied {UpdateService.CurrentVersion.ToString(3)} {DateTime.UtcNow:u}");
            return true;
        }
        catch
        {
            // A marker that can't be checked or written means no switch, so it never repeats.
            return false;
        }
    }
}
