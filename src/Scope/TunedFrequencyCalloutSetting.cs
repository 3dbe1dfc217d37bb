/*
 * Holds one process-wide on/off flag for the tuned-frequency callout and saves it as JSON in the
 * user's local application data folder. Load reads the file, falling back to Default when it is
 * missing, unreadable or invalid, and does not raise Changed. Setting Enabled to a new value
 * writes the file and then raises Changed. ResetForTests points the store at another file and
 * resets the flag.
 */
using System.IO;
using System.Text.Json;

namespace FT710Remote.Scope;

/// <summary>Whether the tuned-frequency callout is drawn on the scope.
/// Stored in a small JSON file, defaulting to on.</summary>
public static class TunedFrequencyCalloutSetting
{
    public const bool Default = true;

    /// <summary>
    /// Volatile so a read on another thread sees the latest written value.
    /// </summary>
    private static volatile bool _enabled = true;

    /// <summary>Raised on change so a caller holding a snapshot can refresh it.</summary>
    public static event Action? Changed;

    public static bool Enabled
    {
        get => _enabled;
        set
        {
            // Assigning the current value does nothing: no write and no event.
            if (_enabled == value) return;
            _enabled = value;
            Save();
            Changed?.Invoke();
        }
    }

    public static void Load()
    {
        bool value = Default;
        try
        {
            // A missing file throws FileNotFoundException, which is an IOException, and a JSON
            // null yields no object. In both cases Default is kept.
            if (JsonSerializer.Deserialize<Preferences>(File.ReadAllText(SettingsPath)) is { } p)
                value = p.TunedFrequencyCallout;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }

        _enabled = value;
    }

    private static void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            // If the write fails, the error is swallowed and only the in-memory value changes.
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(new Preferences(_enabled)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    internal static void ResetForTests(string path)
    {
        SettingsPath = path;
        _enabled = Default;
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }

    internal static string SettingsPath { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FT710Remote", "callout.json");

    /// <summary>
    /// The property name becomes the key stored in the JSON file.
    /// </summary>
    private sealed record Preferences(bool TunedFrequencyCallout);
}
