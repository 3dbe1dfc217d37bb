using System.IO;
using System.Text.Json;
using FT710Remote.Themes;

namespace FT710Remote.Scope;

/// <summary>
/// The scope's layout choices: where the spectrum/waterfall seam sits, whether the frequency scale
/// rides the seam, the grid (chosen per theme; unset follows the theme), and the SOLID spectrum
/// with its depth, colours, live floor and transmit mountain. Read by the renderer every frame;
/// every Set saves. AppData\Local\FT710Remote\scope-layout.json.
/// </summary>
public static class ScopeLayoutSetting
{
    public const float DefaultSolidDepth = 0.35f;
    public const float MinSeam = 0.15f, MaxSeam = 0.85f;

    private static readonly object Gate = new();
    private static volatile Preferences _p = new();

    internal static string SettingsPath { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FT710Remote", "scope-layout.json");

    /// <summary>The dragged seam as a share of the panel height; null until one is dragged.</summary>
    public static float? Seam => _p.Seam;
    public static bool ScaleAtSeam => _p.ScaleAtSeam;
    /// <summary>The grid choice stored for the active theme; null when none is.</summary>
    public static bool? Grid => _p.Grid.TryGetValue(ThemeManager.Index, out var on) ? on : null;
    public static bool SolidSpectrum => _p.SolidSpectrum;
    public static float SolidDepth => _p.SolidDepth;
    public static int SolidColours => _p.SolidColours;
    public static bool SolidLiveFloor => _p.SolidLiveFloor;
    public static bool TxMountain => _p.TxMountain;

    public static void SetSeam(float seam) => Update(p => p with { Seam = Math.Clamp(seam, MinSeam, MaxSeam) });
    public static void SetScaleAtSeam(bool on) => Update(p => p with { ScaleAtSeam = on });
    public static void SetGrid(bool on) =>
        Update(p => p with { Grid = new Dictionary<int, bool>(p.Grid) { [ThemeManager.Index] = on } });
    public static void SetSolidSpectrum(bool on) => Update(p => p with { SolidSpectrum = on });
    public static void SetSolidDepth(double depth) => Update(p => p with { SolidDepth = (float)Math.Clamp(depth, 0, 1) });
    public static void SetSolidColours(int index) => Update(p => p with { SolidColours = Math.Max(0, index) });
    public static void SetSolidLiveFloor(bool on) => Update(p => p with { SolidLiveFloor = on });
    public static void SetTxMountain(bool on) => Update(p => p with { TxMountain = on });

    /// <summary>A missing or bad file gives the defaults; a missing key its own default.</summary>
    public static void Load()
    {
        Preferences loaded;
        try
        {
            loaded = JsonSerializer.Deserialize<Preferences>(File.ReadAllText(SettingsPath)) ?? new();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            loaded = new();
        }
        // Out-of-range values from an edited file go through the same bounds as the setters.
        _p = loaded with
        {
            Seam = loaded.Seam is { } seam ? Math.Clamp(seam, MinSeam, MaxSeam) : null,
            Grid = loaded.Grid ?? new(),
            SolidDepth = Math.Clamp(loaded.SolidDepth, 0f, 1f),
            SolidColours = Math.Max(0, loaded.SolidColours),
        };
    }

    /// <summary>The whole record is swapped, so the render thread reads one consistent set.</summary>
    private static void Update(Func<Preferences, Preferences> change)
    {
        lock (Gate)
        {
            _p = change(_p);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
                File.WriteAllText(SettingsPath, JsonSerializer.Serialize(_p));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }

    private sealed record Preferences
    {
        public float? Seam { get; init; }
        public bool ScaleAtSeam { get; init; }
        public Dictionary<int, bool> Grid { get; init; } = new();
        public bool SolidSpectrum { get; init; }
        public float SolidDepth { get; init; } = DefaultSolidDepth;
        public int SolidColours { get; init; }
        public bool SolidLiveFloor { get; init; } = true;
        public bool TxMountain { get; init; } = true;
    }
}
