namespace FT710Remote.Infrastructure;

/// <summary>
/// Whether the memory channels shown are the radio's own rather than the PC's (the default).
/// </summary>
public static class MemorySourceSetting
{
    private static readonly BoolSettingFile Setting = new("memory-source.json", nameof(UseRadioMemories), false);

    public static bool UseRadioMemories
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
