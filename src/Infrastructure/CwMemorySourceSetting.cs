using System.IO;
using System.Text.Json;

namespace FT710Remote.Infrastructure;

/// <summary>
/// Whether the CW memories are the radio's own keyer memories rather than the PC's (the
/// default). Its own JSON file like TabPanelSetting: missing or unreadable reads as the
/// default, saved straight away on a change.
/// </summary>
public static class CwMemorySourceSetting
{
    private static volatile bool _value = false;

    public static bool UseRadioMemories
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
            _value = JsonSerializer.Deserialize<Preferences>(File.ReadAllText(SettingsPath))?.UseRadioMemories ?? false;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            _value = false;
        }
    }

    internal static string SettingsPath { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FT710Remote", "cw-memory-source.json");

    private sealed record Preferences(bool UseRadioMemories);
}
