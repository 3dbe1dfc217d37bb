/*
 * Keeps the scope's lighting-effect preferences as one immutable record in a static field, and
 * loads and saves them as JSON under local application data. Load reads the file into a record
 * whose fields are all nullable, so any missing key falls back to its default, then clamps the
 * result through Normalize; a read, access or JSON failure gives the defaults. Set normalizes and
 * swaps the in-memory values without writing them, so Save must be called to persist them. Reset
 * restores the defaults and writes them.
 */
using System;
using System.IO;
using System.Text.Json;

namespace FT710Remote.Scope;

/// <summary>
/// Persists local, display-only lighting-effects preferences for the scope. Settings are
/// intentionally separate from radio state and are never transmitted to the radio.
/// </summary>
public static class ScopeEffectSetting
{
    /// <summary>
    /// Every default lies inside the ranges Normalize enforces, so Normalize leaves them unchanged.
    /// </summary>
    public static Values Defaults { get; } = new(
        BaselineEnabled: true,
        BaselineGlow: 0.32f,
        BaselineHazePx: 14f,
        BaselineCore: 0.36f,
        SignalGlow: 0.32f,
        SignalLightingEnabled: true,
        SignalShine: 0.18f,
        SignalBloom: 0.18f,
        CoreBrightness: 0.3f,
        EdgeGlow: 0.12f,
        PersistenceEnabled: true,
        PersistenceIntensity: 0.35f,
        PersistenceSeconds: 1.5f,
        PersistenceThreshold: 0.12f,
        LightningEnabled: false,
        LightningStrength: 0.35f,
        LightningFrequency: 0.2f);
    /// <summary>
    /// Load and Save read this on every call, and the setter is internal, so code in the same
    /// assembly can point both at another file.
    /// </summary>
    internal static string SettingsPath { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "FT710Remote",
        "scope-effects.json");
    /// <summary>
    /// The record is replaced as a whole and never changed in place, and volatile makes a swap on
    /// one thread visible to readers on other threads.
    /// </summary>
    private static volatile Values _current = Defaults;
    public static Values Current => _current;

    public static void Load()
    {
        try
        {
            // A missing file throws FileNotFoundException, which is an IOException, so the catch
            // below yields defaults; a file holding the JSON literal null gives a null result.
            var saved = JsonSerializer.Deserialize<Preferences>(File.ReadAllText(SettingsPath));
            // Only the non-null branch is normalized. For example, a file holding just
            // {"BaselineGlow": 0.9} gives BaselineGlow 0.6 after clamping, and every other field
            // keeps its default.
            _current = saved is null
                ? Defaults
                : Normalize(new Values(
                    saved.BaselineEnabled ?? Defaults.BaselineEnabled,
                    saved.BaselineGlow ?? Defaults.BaselineGlow,
                    saved.BaselineHazePx ?? Defaults.BaselineHazePx,
                    saved.BaselineCore ?? Defaults.BaselineCore,
                    saved.SignalGlow ?? Defaults.SignalGlow,
                    saved.SignalLightingEnabled ?? Defaults.SignalLightingEnabled,
                    saved.SignalShine ?? Defaults.SignalShine,
                    saved.SignalBloom ?? Defaults.SignalBloom,
                    saved.CoreBrightness ?? Defaults.CoreBrightness,
                    saved.EdgeGlow ?? Defaults.EdgeGlow,
                    saved.PersistenceEnabled ?? Defaults.PersistenceEnabled,
                    saved.PersistenceIntensity ?? Defaults.PersistenceIntensity,
                    saved.PersistenceSeconds ?? Defaults.PersistenceSeconds,
                    saved.PersistenceThreshold ?? Defaults.PersistenceThreshold,
                    saved.LightningEnabled ?? Defaults.LightningEnabled,
                    saved.LightningStrength ?? Defaults.LightningStrength,
                    saved.LightningFrequency ?? Defaults.LightningFrequency));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // Exceptions of other types are not caught here and propagate to the caller.
            _current = Defaults;
        }
    }

    /// <summary>
    /// This changes only memory; the file still holds the old values until Save runs.
    /// </summary>
    public static void Set(Values values) => _current = Normalize(values);

    public static void Reset()
    {
        _current = Defaults;
        Save();
    }

    public static void Save()
    {
        try
        {
            // CreateDirectory does nothing if the folder already exists. The null-forgiving
            // operator relies on SettingsPath having a parent directory.
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            // The Values properties carry the same names as the Preferences properties, so Load
            // can read this output back.
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(_current));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Effect preferences are display-only; keep the active in-memory values.
        }
    }

    /// <summary>
    /// Boolean fields pass through untouched. PersistenceSeconds has a floor of 0.1, so a saved 0
    /// becomes 0.1.
    /// </summary>
    internal static Values Normalize(Values value)
    {
        return value with
        {
            BaselineGlow = Math.Clamp(value.BaselineGlow, 0f, 0.6f),
            BaselineHazePx = Math.Clamp(value.BaselineHazePx, 0f, 30f),
            BaselineCore = Math.Clamp(value.BaselineCore, 0f, 0.6f),
            SignalGlow = Math.Clamp(value.SignalGlow, 0f, 0.6f),
            SignalShine = Math.Clamp(value.SignalShine, 0f, 1f),
            SignalBloom = Math.Clamp(value.SignalBloom, 0f, 1f),
            CoreBrightness = Math.Clamp(value.CoreBrightness, 0f, 1f),
            EdgeGlow = Math.Clamp(value.EdgeGlow, 0f, 1f),
            PersistenceIntensity = Math.Clamp(value.PersistenceIntensity, 0f, 0.7f),
            PersistenceSeconds = Math.Clamp(value.PersistenceSeconds, 0.1f, 4f),
            PersistenceThreshold = Math.Clamp(value.PersistenceThreshold, 0f, 0.6f),
            LightningStrength = Math.Clamp(value.LightningStrength, 0f, 1f),
            LightningFrequency = Math.Clamp(value.LightningFrequency, 0f, 1f),
        };
    }

    /// <summary>
    /// Because the record is immutable, callers change settings by building a copy with a with
    /// expression and passing it to Set.
    /// </summary>
    public sealed record Values(
        bool BaselineEnabled,
        float BaselineGlow,
        float BaselineHazePx,
        float BaselineCore,
        float SignalGlow,
        bool SignalLightingEnabled,
        float SignalShine,
        float SignalBloom,
        float CoreBrightness,
        float EdgeGlow,
        bool PersistenceEnabled,
        float PersistenceIntensity,
        float PersistenceSeconds,
        float PersistenceThreshold,
        bool LightningEnabled,
        float LightningStrength,
        float LightningFrequency);

    /// <summary>
    /// Each field defaults to null, so a key absent from the JSON stays null and picks up its
    /// default in Load instead of becoming false or 0.
    /// </summary>
    private sealed record Preferences(
        bool? BaselineEnabled = null,
        float? BaselineGlow = null,
        float? BaselineHazePx = null,
        float? BaselineCore = null,
        float? SignalGlow = null,
        bool? SignalLightingEnabled = null,
        float? SignalShine = null,
        float? SignalBloom = null,
        float? CoreBrightness = null,
        float? EdgeGlow = null,
        bool? PersistenceEnabled = null,
        float? PersistenceIntensity = null,
        float? PersistenceSeconds = null,
        float? PersistenceThreshold = null,
        bool? LightningEnabled = null,
        float? LightningStrength = null,
        float? LightningFrequency = null);
}
