/*
 * Checks that each scope and meter display setting writes to a file and reads it back. PointAt
 * repoints every setting's static SettingsPath into one folder and reloads them. The test writes
 * values into one folder, switches to an empty one to see the defaults, then switches back to see
 * the saved values again. The settings are static, so the folder last pointed at holds for
 * everything that follows.
 */
using FT710Remote.Scope;

namespace FT710Remote.Tests.Scope;

public class ScopeDisplaySettingsTests
{
    private static void PointAt(string folder)
    {
        string In(string name) => Path.Combine(folder, name);
        // The paths must all be set before the Load calls below, or a setting would reload from
        // its previous file.
        RenderFrameRateSetting.SettingsPath = In("render.json");
        ScopeLayoutSetting.SettingsPath = In("scope-layout.json");
        WaterfallSamplingSetting.SettingsPath = In("waterfall-sampling.json");
        DxScopeOverlaySetting.SettingsPath = In("dx-scope.json");
        AudioDisplayVisibilitySetting.SettingsPath = In("audio-displays.json");
        ScopeEffectSetting.SettingsPath = In("scope-effects.json");
        TunedFrequencyCalloutSetting.SettingsPath = In("callout.json");
        PassbandStyleSetting.SettingsPath = In("passband.json");
        MatrixRainSetting.SettingsPath = In("matrix-rain.json");
        MeterFaceSetting.SettingsPath = In("meters.json");
        // AudioDisplayVisibilitySetting is not loaded here. The assertions call its Load
        // themselves and use the value it returns.
        RenderFrameRateSetting.Load(); ScopeLayoutSetting.Load(); WaterfallSamplingSetting.Load();
        DxScopeOverlaySetting.Load(); ScopeEffectSetting.Load(); TunedFrequencyCalloutSetting.Load();
        PassbandStyleSetting.Load(); MatrixRainSetting.Load(); MeterFaceSetting.Load();
    }

    [Fact]
    public void EachDisplaySettingReloadsWhatWasSetAndAnEmptyFolderGivesTheDefaults()
    {
        // Two separate temporary folders: one receives the writes, and one stays empty so its
        // reload shows the defaults.
        string saved = Directory.CreateTempSubdirectory("ft710-display-").FullName;
        string empty = Directory.CreateTempSubdirectory("ft710-display-").FullName;
        PointAt(saved);
        RenderFrameRateSetting.Set(25);
        ScopeLayoutSetting.SetSeam(0.95f);
        ScopeLayoutSetting.SetGrid(false);
        ScopeLayoutSetting.SetSolidDepth(0.6);
        ScopeLayoutSetting.SetTxMountain(false);
        WaterfallSamplingSetting.Set(WaterfallSamplingMode.RfSmooth2x);
        DxScopeOverlaySetting.Enabled = false;
        AudioDisplayVisibilitySetting.Save(false);
        ScopeEffectSetting.Set(ScopeEffectSetting.Defaults with { LightningEnabled = true });
        // Set then Save, so the file holds the effect with lightning turned on.
        ScopeEffectSetting.Save();
        TunedFrequencyCalloutSetting.Enabled = false;
        PassbandStyleSetting.Style = PassbandStyle.Clean;
        MatrixRainSetting.SpeedPercent = 500;
        MeterFaceSetting.Style = MeterFaceStyle.Needle;
        MeterFaceSetting.Dx101Face = ObsidianMeterFace.Bars;

        PointAt(empty);
        // With no files, every setting reports its default.
        Assert.Equal((60, true), (RenderFrameRateSetting.Fps, RenderFrameRateSetting.LayeredRenderer));
        Assert.Equal(((float?)null, (bool?)null, 0.35f, true), (ScopeLayoutSetting.Seam, ScopeLayoutSetting.Grid,
            ScopeLayoutSetting.SolidDepth, ScopeLayoutSetting.TxMountain));
        Assert.Equal(WaterfallSamplingMode.RfFaithful, WaterfallSamplingSetting.Current);
        Assert.True(DxScopeOverlaySetting.Enabled && AudioDisplayVisibilitySetting.Load() && TunedFrequencyCalloutSetting.Enabled);
        Assert.Equal(ScopeEffectSetting.Defaults, ScopeEffectSetting.Current);
        Assert.Equal(PassbandStyle.Standard, PassbandStyleSetting.Style);
        Assert.Equal(100, MatrixRainSetting.SpeedPercent);
        // The meter faces keep what they hold when there is no file; change them here so the reload shows.
        MeterFaceSetting.Style = MeterFaceStyle.Glow;
        MeterFaceSetting.Dx101Face = ObsidianMeterFace.Analog;

        PointAt(saved);
        // The reload expects values as the settings hold them: 25 fps reads back as 30, a seam of
        // 0.95 as 0.85, and a speed of 500 % as MatrixRainSetting.MaxSpeedPercent.
        Assert.Equal(30, RenderFrameRateSetting.Fps);
        Assert.Equal(((float?)0.85f, (bool?)false, 0.6f, false), (ScopeLayoutSetting.Seam, ScopeLayoutSetting.Grid,
            ScopeLayoutSetting.SolidDepth, ScopeLayoutSetting.TxMountain));
        Assert.Equal(WaterfallSamplingMode.RfSmooth2x, WaterfallSamplingSetting.Current);
        Assert.False(DxScopeOverlaySetting.Enabled || AudioDisplayVisibilitySetting.Load() || TunedFrequencyCalloutSetting.Enabled);
        Assert.True(ScopeEffectSetting.Current.LightningEnabled);
        Assert.Equal(PassbandStyle.Clean, PassbandStyleSetting.Style);
        Assert.Equal(MatrixRainSetting.MaxSpeedPercent, MatrixRainSetting.SpeedPercent);
        // Dx101Face was set to Bars and is checked here through GlassThemeFace.
        Assert.Equal((MeterFaceStyle.Needle, ObsidianMeterFace.Bars), (MeterFaceSetting.Style, MeterFaceSetting.GlassThemeFace));
    }
}
