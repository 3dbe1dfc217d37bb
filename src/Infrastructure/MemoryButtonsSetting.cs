namespace FT710Remote.Infrastructure;

/// <summary>
/// Whether the memory row shows its buttons; shown unless turned off.
/// </summary>
public static class MemoryButtonsSetting
{
    private static readonly BoolSettingFile Setting = new("memory-buttons.json", nameof(ShowMemoryButtons), true);

    public static bool ShowMemoryButtons
    {
        get => Setting.Value;
        set => Setting.Value = value;
    }

    public static void Load() => Setting.Load();

    internal static string SettingsPath
    {
        get => Setting.SettingsPath;
        set => Setting.SettingsPath = value;
    }
}
