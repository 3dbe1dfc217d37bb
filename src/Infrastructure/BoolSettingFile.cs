using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace FT710Remote.Infrastructure;

/// <summary>
/// One on/off preference in its own JSON file like TabPanelSetting: missing or unreadable reads as
/// the default, saved straight away on a change (MemoryButtonsSetting, MemorySourceSetting,
/// CwMemorySourceSetting).
/// </summary>
internal sealed class BoolSettingFile(string fileName, string key, bool defaultValue)
{
    private volatile bool _value = defaultValue;

    public string SettingsPath { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FT710Remote", fileName);

    public bool Value
    {
        get => _value;
        set
        {
            if (_value == value) return;
            _value = value;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
                File.WriteAllText(SettingsPath, new JsonObject { [key] = value }.ToJsonString());
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Still applies for this session.
            }
        }
    }

    public void Load()
    {
        try
        {
            _value = JsonNode.Parse(File.ReadAllText(SettingsPath))?[key]?.GetValue<bool>() ?? defaultValue;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException
                                       or InvalidOperationException or FormatException)
        {
            _value = defaultValue;
        }
    }
}
