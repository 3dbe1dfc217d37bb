namespace FT710Remote.Infrastructure;

/// <summary>
/// Whether the CW memories are the radio's own keyer memories rather than the PC's (the
/// default).
/// </summary>
public static class CwMemorySourceSetting
{
    private static readonly BoolSettingFile Setting = new("cw-memory-source.json", nameof(UseRadioMemories), false);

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
