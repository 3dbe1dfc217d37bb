/*
 * Keeps one preference, whether the tuned frequency stays centred, in a JSON file under the user's
 * local application data folder. Load must run for the saved value to take effect. Until then the
 * field stays false. A missing, unreadable or malformed file reads as false. The setter writes
 * only when the value changes, and a failed write is ignored, so the file can lag behind the
 * in-memory value.
 */
using System.IO;
using System.Text.Json;

namespace FT710Remote.Scope;

public static class ScopeTuningSetting
{
    public const bool Default = false;
    internal static string SettingsPath { get; } = Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.LocalApplicationData), "FT710Remote", "scope-tuning.json");
    private static volatile bool _centred;
    private sealed record Preferences(bool KeepTunedFrequencyCentred);
    public static bool KeepTunedFrequencyCentred
    {
        get => _centred;
        set { if (_centred == value) return; _centred = value; Save(); }
    }
    public static void Load() => _centred = Read(SettingsPath);
    internal static bool Read(string path)
    {
        // A document that deserialises to null, or has the property false, also yields false
        // through the == true comparison.
        try { return JsonSerializer.Deserialize<Preferences>(File.ReadAllText(path))?.KeepTunedFrequencyCentred == true; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return false; }
    }
    private static void Save()
    {
        try {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(new Preferences(_centred)));
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
