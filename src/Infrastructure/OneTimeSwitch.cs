using System.IO;

namespace FT710Remote.Infrastructure;

/// <summary>
/// The marker-file rule of the one-time switches (MatrixThemeDefault, InstrumentBlueDefault,
/// ObsidianDefault, DisplayDefaults124), as BlackLookDefault keeps it.
/// </summary>
internal static class OneTimeSwitch
{
    /// <summary>True at most once per marker, and never on a Dev build.</summary>
    public static bool Take(bool isDev, string marker, string what)
    {
        if (isDev)
            return false;
        try
        {
            // Written before returning true, so a crash while applying still counts as done.
            if (File.Exists(marker))
                return false;
            Directory.CreateDirectory(Path.GetDirectoryName(marker)!);
            File.WriteAllText(marker, $"{what} applied {UpdateService.CurrentVersion.ToString(3)} {DateTime.UtcNow:u}");
            return true;
        }
        catch
        {
            // A marker that can't be checked or written means no switch, so it never repeats.
            return false;
        }
    }
}
