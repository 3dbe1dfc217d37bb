/*
 * Holds the Meters panel's face choice and each face's sub-choices as static state, persisted as
 * one JSON object in the file at SettingsPath. Every setter ignores an unchanged value; otherwise
 * it stores the value, rewrites the whole file through Save, and then raises Changed, so listeners
 * see values that are already saved. Load fills the fields from the file and raises nothing, so
 * call it before relying on the getters. Serialize and Preferences define the stored shape, and
 * the Parse helpers read single fields back from such text.
 */
namespace FT710Remote.Scope;

using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using FT710Remote.Themes;

/// <summary>
/// Which rendering the Meters panel uses, plus the choices of each face.
/// AppData\Local\FT710Remote\meters.json.
/// </summary>
public static class MeterFaceSetting
{
    /// <summary>
    /// Stays Bars until Load finds a parsable Face or the setter changes it.
    /// </summary>
    static MeterFaceStyle _style = MeterFaceStyle.Bars;

    internal static string SettingsPath { get; set; } =
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "FT710Remote", "meters.json");

    /// <summary>
    /// Null means never set: the getter then yields the enum's zero value, and Serialize writes
    /// null, which the Preferences attributes leave out of the file.
    /// </summary>
    static TsDialFace? _tsDial;

    static TsTxMeter? _tsTx;

    static ObsidianMeterFace? _obsidianFace;

    /// <summary>Null-backed: an absent key means "never set", which reads
    /// as Analog.</summary>
    static ObsidianMeterFace? _dx101Face;

    /// <summary>Which scale the glass theme face shows — S (default) or SWR.</summary>
    static bool _glassDialSwr;

    /// <summary>
    /// Raised after Save on every real change from a setter, never by Load.
    /// </summary>
    public static event Action? Changed;

    public static MeterFaceStyle Style
    {
        get => _style;
        set
        {
            if (_style == value) return;
            _style = value;
            Save();
            Changed?.Invoke();
        }
    }

    public static TsDialFace TsDial
    {
        get => _tsDial ?? default;
        set
        {
            if (_tsDial == value) return;
            _tsDial = value;
            Save();
            Changed?.Invoke();
        }
    }

    public static TsTxMeter TsTx
    {
        get => _tsTx ?? default;
        set
        {
            if (_tsTx == value) return;
            _tsTx = value;
            Save();
            Changed?.Invoke();
        }
    }

    public static ObsidianMeterFace ObsidianFace
    {
        get => _obsidianFace ?? default;
        set
        {
            if (_obsidianFace == value) return;
            _obsidianFace = value;
            Save();
            Changed?.Invoke();
        }
    }

    /// <summary>Defaults to Analog while never set.</summary>
    public static ObsidianMeterFace Dx101Face
    {
        get => _dx101Face ?? ObsidianMeterFace.Analog;
        set
        {
            if (_dx101Face == value) return;
            _dx101Face = value;
            Save();
            Changed?.Invoke();
        }
    }

    /// <summary>Which scale the glass theme face shows — S or SWR.</summary>
    public static bool GlassDialSwr
    {
        get => _glassDialSwr;
        set
        {
            if (_glassDialSwr == value) return;
            _glassDialSwr = value;
            Save();
            Changed?.Invoke();
        }
    }

    /// <summary>The face for the active theme — <see cref="ObsidianFace"/>
    /// on the Obsidian theme, <see cref="Dx101Face"/> otherwise.</summary>
    public static ObsidianMeterFace GlassThemeFace
    {
        // Reads and writes go to whichever backing face matches the theme at the moment of the
        // call, so the same value lands in a different field after a theme switch. The setter goes
        // through the property setters, so their equality check, Save and Changed all apply.
        get => ThemeManager.IsObsidian ? ObsidianFace : Dx101Face;
        set
        {
            if (ThemeManager.IsObsidian) ObsidianFace = value;
            else Dx101Face = value;
        }
    }

    public static void Load()
    {
        try
        {
            var p = JsonSerializer.Deserialize<Preferences>(File.ReadAllText(SettingsPath));
            // Enum.TryParse fails on a null or unknown name, so a missing or unreadable key leaves
            // that field at its current value instead of resetting it.
            if (Enum.TryParse(p?.Face, out MeterFaceStyle s)) _style = s;
            if (Enum.TryParse(p?.TsDial, out TsDialFace t)) _tsDial = t;
            if (Enum.TryParse(p?.TsTx, out TsTxMeter u)) _tsTx = u;
            if (Enum.TryParse(p?.ObsidianFace, out ObsidianMeterFace v)) _obsidianFace = v;
            if (Enum.TryParse(p?.Dx101Face, out ObsidianMeterFace d)) _dx101Face = d;
            // Anything but "SWR" reads as the S default.
            _glassDialSwr = p?.GlassScale == "SWR";
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { }
    }

    /// <summary>
    /// Face is always written, and the other keys are omitted when null. For example,
    /// Serialize(MeterFaceStyle.Bars, null) yields just {"Face":"Bars"}.
    /// </summary>
    sealed record Preferences(
        string Face,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? TsDial = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? TsTx = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? ObsidianFace = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Dx101Face = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? GlassScale = null);

    internal static string Serialize(MeterFaceStyle face, TsDialFace? tsDial, TsTxMeter? tsTx = null,
                                     ObsidianMeterFace? obsidianFace = null,
                                     ObsidianMeterFace? dx101Face = null,
                                     bool glassDialSwr = false) => JsonSerializer.Serialize(
        new Preferences(face.ToString(), tsDial?.ToString(), tsTx?.ToString(),
                        obsidianFace?.ToString(), dx101Face?.ToString(),
                        glassDialSwr ? "SWR" : null));

    /// <summary>
    /// Unlike Load, this does not catch a JsonException from malformed text. An absent or
    /// unparsable TsTx returns null.
    /// </summary>
    internal static TsTxMeter? ParseTsTx(string json) =>
        Enum.TryParse(JsonSerializer.Deserialize<Preferences>(json)?.TsTx, out TsTxMeter t) ? t : null;

    internal static TsDialFace? ParseTsDial(string json) =>
        Enum.TryParse(JsonSerializer.Deserialize<Preferences>(json)?.TsDial, out TsDialFace d) ? d : null;

    static void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            // Write failures are swallowed, so the in-memory value stays changed while the file
            // keeps its last written content.
            File.WriteAllText(SettingsPath, Serialize(_style, _tsDial, _tsTx, _obsidianFace, _dx101Face, _glassDialSwr));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
