using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace FT710Remote.Scope;

/// <summary>
/// The scope's presentation rate (30 or 60 frames a second) and whether it draws through the
/// layered renderer. AppData\Local\FT710Remote\render.json.
/// </summary>
public static class RenderFrameRateSetting
{
    public const int DefaultFps = 60;

    private static volatile int _fps = DefaultFps;
    private static volatile bool _layered = true;

    internal static string SettingsPath { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FT710Remote", "render.json");

    public static int Fps => _fps;

    /// <summary>The layered renderer (energy, bloom and composite passes); off draws the single pass.</summary>
    public static bool LayeredRenderer => _layered;

    /// <summary>30 and below is 30 frames a second, anything above is 60.</summary>
    public static int Normalize(int fps) => fps <= 30 ? 30 : 60;

    /// <summary>Stopwatch ticks between frames at the given rate.</summary>
    public static long IntervalTicks(int fps) => Stopwatch.Frequency / Normalize(fps);

    /// <summary>Stores the rate as normalised; an unchanged rate writes nothing.</summary>
    public static void Set(int fps)
    {
        fps = Normalize(fps);
        if (_fps == fps) return;
        _fps = fps;
        Save();
    }

    /// <summary>A missing or bad file gives the defaults: 60 fps, layered.</summary>
    public static void Load()
    {
        try
        {
            var p = JsonSerializer.Deserialize<Preferences>(File.ReadAllText(SettingsPath));
            _fps = Normalize(p?.Fps ?? DefaultFps);
            _layered = p?.LayeredRenderer ?? true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            _fps = DefaultFps;
            _layered = true;
        }
    }

    private static void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(new Preferences(_fps, _layered)));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    private sealed record Preferences(int? Fps = null, bool? LayeredRenderer = null);
}
