using System.IO;
using System.Text.Json;

namespace FT710Remote.Propagation;

/// <summary>
/// Remembers whether the MUF map is drawn as a globe or as a flat map. It is kept
/// separately from the main settings so a mode picked in the map survives a restart.
/// </summary>
public static class PropagationMapSetting
{
    public const bool Default = true;
    private static string _path = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "FT710Remote", "propagation-view.json");

    private static bool? _globe;

    /// <summary>
    /// Changing the path clears the cache so the next get reads the new file.
    /// </summary>
    internal static string SettingsPath { get => _path; set { _path = value; _globe = null; } }

    public static bool Globe
    {
        get
        {
            // Once read or set, the cached value answers every later get; the file is read at most
            // once per path.
            if (_globe is { } set) return set;
            bool v = Read(SettingsPath); _globe = v; return v;
        }
        set
        {
            // Setting the same value again writes nothing, so toggling the view repeatedly costs
            // no disk I/O.
            if (_globe == value) return;
            _globe = value; Save();
        }
    }

    internal static bool Read(string path)
    {
        // A missing file, an unreadable one, bad JSON or a literal null all fall back to Default,
        // so a damaged file never stops the screen.
        try { return JsonSerializer.Deserialize<Preferences>(File.ReadAllText(path))?.Globe ?? Default; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { return Default; }
    }

    private static void Save()
    {
        try
        {
            // Creates the folder on first save; a write that fails is dropped and the in-memory
            // choice still holds for this run.
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(new Preferences(_globe ?? Default)));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    private sealed record Preferences(bool Globe);
}
