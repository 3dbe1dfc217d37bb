using System.Text;
using Microsoft.Win32;

namespace FT710Remote.Audio;

/// <summary>
/// The audio report the owner copies for support, and the check for Windows lowering other
/// sounds during "communications activity", which would duck the radio's receive audio.
/// </summary>
public static class AudioDiagnostics
{
    /// <summary>
    /// Windows' Sound > Communications choice (HKCU UserDuckingPreference): 0 mutes other sounds,
    /// 1 (also when unset) lowers them by 80 %, 2 by 50 %, 3 does nothing. Null when nothing is
    /// lowered or the setting can't be read.
    /// </summary>
    public static string? CommunicationsDuckingWarning()
    {
        int preference;
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Multimedia\Audio");
            preference = key?.GetValue("UserDuckingPreference") is int value ? value : 1;
        }
        catch (Exception)
        {
            return null;
        }
        var effect = preference switch { 0 => "mutes", 2 => "lowers by 50 %", 3 => null, _ => "lowers by 80 %" };
        return effect is null ? null
            : $"Windows {effect} other sounds when it detects a call, which can duck the radio's audio. " +
              "In Sound settings > Communications, choose \"Do nothing\".";
    }

    /// <summary>The report: version, the status and technical lines, the selected and resolved
    /// endpoint IDs, the radio's hardware container, and the audio engine's recent events.</summary>
    public static string Build(string version, IReadOnlyDictionary<string, string?> identities,
        IEnumerable<string> details, IReadOnlyList<string> events, string? radioContainerId)
    {
        var report = new StringBuilder();
        report.AppendLine("710 Console audio report");
        report.AppendLine($"Version {version}, created {DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz}");
        report.AppendLine();
        foreach (var line in details) report.AppendLine(line);
        report.AppendLine();
        report.AppendLine("ENDPOINTS");
        foreach (var (name, id) in identities) report.AppendLine($"  {name}: {id ?? "(none)"}");
        report.AppendLine($"  FT-710 hardware container: {radioContainerId ?? "(not recorded)"}");
        report.AppendLine();
        report.AppendLine("RECENT AUDIO EVENTS");
        if (events.Count == 0) report.AppendLine("  (none)");
        foreach (var line in events) report.AppendLine("  " + line);
        return report.ToString();
    }
}
