using System.IO;
using System.Text.Json;

namespace FT710Remote.Scope;

/// <summary>
/// Scope surface preference: retro-lab or night-sky backdrop inside the phosphor frame.
/// Process-wide like the palette setting.
/// </summary>
public static class ScopeBackgroundSetting
{
    /// <summary>Fires when the surface preference changes.</summary>
    public static event Action? Changed;

    /// <summary>True = night sky, false = retro lab. Persisted.</summary>
    public static bool NightSky
    {
        get => _nightSky;
        set
        {
            // A repeated value neither saves nor raises Changed.
            if (_nightSky == value)
                return;
            _nightSky = value;
            Save();
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// Re-reads the persisted surface preference. Safe to call more than once.
    /// </summary>
    public static void Load()
    {
        try
        {
            // A file containing JSON null deserialises to null, and the current value is kept.
            var prefs = JsonSerializer.Deserialize<Preferences>(File.ReadAllText(SettingsPath));
            if (prefs != null)
            {
                // Load assigns the field directly, so it neither re-saves nor raises Changed;
                // listeners that are already attached are not told.
                _nightSky = prefs.NightSky;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // Missing or unreadable file - keep defaults.
        }
    }

    static void Save()
    {
        try
        {
            var path = SettingsPath;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, JsonSerializer.Serialize(new Preferences(_nightSky)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Persistence is best-effort: the in-memory choice still applies.
        }
    }

    /// <summary>
    /// This file is separate from spectrum.json, so the two settings classes never overwrite each
    /// other's file.
    /// </summary>
    static readonly string SettingsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "FT710Remote", "background.json");

    static volatile bool _nightSky = false;

    sealed record Preferences(bool NightSky);
}
