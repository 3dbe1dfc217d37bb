/*
 * Checks two kinds of persisted setting. One-time switches use up a marker file. Layout settings
 * keep their values behind a static SettingsPath that is pointed at a folder before Load. Values
 * are stored through the property setters. Pointing at another folder and back shows what was
 * really written.
 */
using FT710Remote.Infrastructure;

namespace FT710Remote.Tests.Infrastructure;

public class OneTimeSettingsTests
{
    [Fact]
    public void EachOneTimeSwitchIsTakenOnceAndNeverOnADevBuild()
    {
        var folder = Directory.CreateTempSubdirectory("switches").FullName;
        // Each switch is called with a flag and a marker path.
        Func<bool, string?, bool>[] switches =
            [MatrixThemeDefault.TakeOneTimeSwitch, InstrumentBlueDefault.TakeOneTimeSwitch, ObsidianDefault.TakeOneTimeSwitch, DisplayDefaults124.TakeOneTimeSwitch];
        foreach (var take in switches)
        {
            // Each switch gets a fresh marker, so none sees another's.
            var marker = Path.Combine(folder, Guid.NewGuid() + ".txt");
            // With true the switch returns false and leaves the marker unused, since the next call
            // with false still returns true. After that, the marker makes every call return false.
            Assert.Equal((false, true, false), (take(true, marker), take(false, marker), take(false, marker)));
        }
        Directory.Delete(folder, true);
    }

    [Fact]
    public void EachLayoutSettingIsKeptForTheNextStart()
    {
        var folder = Directory.CreateTempSubdirectory("layout").FullName;
        void PointAt(string name)
        {
            LayoutStyleSetting.SettingsPath = Path.Combine(folder, name, "layout-style.json");
            MemoryButtonsSetting.SettingsPath = Path.Combine(folder, name, "memory-buttons.json");
            CwMemorySourceSetting.SettingsPath = Path.Combine(folder, name, "cw-memory-source.json");
            MemorySourceSetting.SettingsPath = Path.Combine(folder, name, "memory-source.json");
            // Load must follow each path change, because Read looks only at the static properties.
            LayoutStyleSetting.Load(); MemoryButtonsSetting.Load(); CwMemorySourceSetting.Load(); MemorySourceSetting.Load();
        }
        (string, bool, bool, FlexPlacement, bool, bool, bool) Read() => (LayoutStyleSetting.Style, LayoutStyleSetting.IsFlex, LayoutStyleSetting.ExperimentalAllowed,
            LayoutStyleSetting.Placement, MemoryButtonsSetting.ShowMemoryButtons, CwMemorySourceSetting.UseRadioMemories, MemorySourceSetting.UseRadioMemories);

        PointAt("saved");
        Assert.Equal(("Classic", false, false, FlexPlacement.Default, true, false, false), Read());
        LayoutStyleSetting.Style = "Flex";
        // A FlagScale of 9 is above the maximum, and it is read back clamped to MaxFlagScale.
        LayoutStyleSetting.Placement = FlexPlacement.Default with { FlagDocked = false, FlagX = 120, FlagScale = 9 };
        MemoryButtonsSetting.ShowMemoryButtons = false;
        CwMemorySourceSetting.UseRadioMemories = true;
        MemorySourceSetting.UseRadioMemories = true;

        PointAt("none");
        // An empty folder gives the defaults, which shows the values were not just held in memory.
        Assert.Equal(("Classic", false, false, FlexPlacement.Default, true, false, false), Read());
        PointAt("saved");
        var kept = FlexPlacement.Default with { FlagDocked = false, FlagX = 120, FlagScale = FlexPlacement.MaxFlagScale };
        // IsFlex follows Style being "Flex", while ExperimentalAllowed stays false.
        Assert.Equal(("Flex", true, false, kept, false, true, true), Read());
        Directory.Delete(folder, true);
    }
}
