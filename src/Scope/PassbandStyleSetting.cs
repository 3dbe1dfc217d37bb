using System.IO;

namespace FT710Remote.Scope;

/// <summary>
/// The selected overlay appearance. Persisted as the enum name so the file survives
/// reordering the members later. Saved only on an explicit change.
/// </summary>
public static class PassbandStyleSetting
{
    /// <summary>Path the setting is stored at; a seam so tests pin a temporary file.</summary>
    internal static string SettingsPath { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "FT710Remote", "passband.json");

    /// <summary>Selected appearance. Read by the renderer on the render thread.</summary>
    private static volatile PassbandStyle _style = PassbandStyle.Standard;

    /// <summary>
    /// The setter saves on the caller's thread; the renderer only reads the field.
    /// </summary>
    public static PassbandStyle Style
    {
        get => _style;
        set
        {
            // Cast values outside the enum are ignored. Setting the current value writes nothing,
            // so only a real change touches the file.
            if (!Enum.IsDefined(value) || _style == value) return;
            _style = value;
            Save();
        }
    }

    /// <summary>Lower bound of the "Glass filter intensity" slider (0 %).</summary>
    public const int MinGlassPercent = 0;
    /// <summary>Upper bound of the slider (300 %) — the backdrop effect is scaled by it.</summary>
    public const int MaxGlassPercent = 300;
    /// <summary>The default glass opacity (100 %).</summary>
    public const int DefaultGlassPercent = 100;

    /// <summary>Whole-number percent (0‥300) of the glass effects, scaled linearly by 100 %.
    /// The Settings slider reads and writes this; changes persist.</summary>
    private static volatile int _glassPercent = DefaultGlassPercent;

    public static int GlassOpacityPercent
    {
        get => _glassPercent;
        set
        {
            // Clamping happens before the comparison, so setting 500 while already at 300 becomes
            // 300 and skips the save.
            value = Math.Clamp(value, MinGlassPercent, MaxGlassPercent);
            if (_glassPercent == value) return;
            _glassPercent = value;
            Save();
        }
    }

    /// <summary>Glass intensity as a 0‥3 multiplier for the shader: 1.0 is the design's unchanged look.</summary>
    public static float GlassOpacity => _glassPercent / 100f;

    public static void Load()
    {
        try
        {
            var p = System.Text.Json.JsonSerializer.Deserialize<Preferences>(
                File.ReadAllText(SettingsPath));
            // TryParse also accepts numeric text such as "7", so IsDefined rejects numbers outside
            // the enum. A null Style fails TryParse and falls back to Standard, as does a file
            // holding just "null".
            _style = Enum.TryParse(p?.Style, out PassbandStyle s) && Enum.IsDefined(s)
                ? s : PassbandStyle.Standard;

            // Clamped for older files stored before the 0‥300 range.
            _glassPercent = Math.Clamp(p?.GlassOpacityPercent ?? DefaultGlassPercent,
                MinGlassPercent, MaxGlassPercent);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                        or System.Text.Json.JsonException)
        {
            // A missing file raises FileNotFoundException, an IOException, so a first run lands
            // here and both values return to their defaults together.
            _style = PassbandStyle.Standard;
            _glassPercent = DefaultGlassPercent;
        }
    }

    /// <summary>
    /// Write failures are swallowed, and the new value stays in effect for this session only.
    /// </summary>
    private static void Save()
    {
        try
        {
            // CreateDirectory does nothing if the folder already exists, so it is safe on every
            // save.
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            File.WriteAllText(SettingsPath,
                System.Text.Json.JsonSerializer.Serialize(
                    new Preferences(_style.ToString(), _glassPercent)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    // Nullable so a settings file written before the slider existed still loads (null ⇒ default).
    private sealed record Preferences(string Style, int? GlassOpacityPercent = null);
}
