using System.IO;
using System.Text.Json;

namespace FT710Remote.Scope;

/// <summary>Whether the audio spectrum and oscilloscope displays are shown; on by default. AppData\Local\FT710Remote\audio-displays.json.</summary>
public static class AudioDisplayVisibilitySetting
{
    public const bool Default = true;

    internal static string SettingsPath { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FT710Remote", "audio-displays.json");

    /// <summary>The stored choice; a missing or bad file gives the default.</summary>
    public static bool Load()
    {
        try
        {
            return JsonSerializer.Deserialize<Preferences>(File.ReadAllText(SettingsPath))?.Show ?? Default;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return Default;
        }
    }

    public static void Save(bool show)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(new Preferences(show)));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    private sealed record Preferences(bool? Show);
}
