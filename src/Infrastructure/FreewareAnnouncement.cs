using System.IO;

namespace FT710Remote.Infrastructure;

/// <summary>
/// The announcement that 710 Console is free to use, shown once per installation while it is
/// switched on; a marker file records that it was shown.
/// </summary>
public static class FreewareAnnouncement
{
    private const bool Enabled = true;

    private static readonly string MarkerPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FT710Remote", "freeware-announcement.txt");

    /// <summary>A marker that can't be checked counts as shown, so it never repeats each launch.</summary>
    public static bool ShouldShow()
    {
        try
        {
            return Enabled && !File.Exists(MarkerPath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    internal static void MarkShown()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(MarkerPath)!);
            File.WriteAllText(MarkerPath, $"shown {UpdateService.CurrentVersion.ToString(3)} {DateTime.UtcNow:u}");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}
