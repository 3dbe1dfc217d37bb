using System.IO;
using System.Text.Json;

namespace FT710Remote.Infrastructure;

/// <summary>
/// Whether the memory row shows its buttons; shown unless turned off. Its own JSON file like
/// TabPanelSetting: missing or unreadable reads as the default, saved straight away on a change.
/// </summary>
public static class MemoryButtonsSetting
{
    private static volatile bool _value = true;

    public static bool ShowMemoryButtons
    {
        get => _value;
        set
        {
            if (_value == value)
            {
                return;
            }
            _value = value;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
                File.WriteAllText(SettingsPath, JsonSerializer.Serialize(new Preferences(value)));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Still applies for this session.
            }
        }
    }

    public static void Load()
    {
        try
        {
            _value = JsonSerializer.Deserialize<Preferences>(File.ReadAllText(SettingsPath))?.ShowMemoryButtons ?? true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            _value = true;
        }
    }

    internal static string SettingsPath { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FT710Remote", "memory-buttons.json");

    private sealed record Preferences(bool ShowMemoryButtons);
}
