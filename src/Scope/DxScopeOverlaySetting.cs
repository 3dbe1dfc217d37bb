using System.IO;
using System.Text.Json;

namespace FT710Remote.Scope;

/// <summary>Whether DX cluster spots are labelled on the scope; on by default. AppData\Local\FT710Remote\dx-scope.json.</summary>
public static class DxScopeOverlaySetting
{
    public const bool Default = true;

    private static volatile bool _enabled = Default;

    internal static string SettingsPath { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FT710Remote", "dx-scope.json");

    public static bool Enabled
    {
        get => _enabled;
        set
        {
            if (_enabled == value) return;
            _enabled = value;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
                File.WriteAllText(SettingsPath, JsonSerializer.Serialize(new Preferences(value)));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>A missing or bad file gives the default.</summary>
    public static void Load()
    {
        try
        {
            _enabled = JsonSerializer.Deserialize<Preferences>(File.ReadAllText(SettingsPath))?.Enabled ?? Default;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            _enabled = Default;
        }
    }

    private sealed record Preferences(bool? Enabled);
}
