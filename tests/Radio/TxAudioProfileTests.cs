/*
 * Exercises the TX-audio sessions against the simulated radio: modulation source, the USB
 * modulation route, the FM mic profile and ESSB. Each test gets its own connected service and
 * temporary folder from the constructor. `Dispose` disconnects the service and deletes the folder.
 * Sessions save the operator's originals to a JSON file in that folder while a profile is on. They
 * delete it after a restore, and a new session's `BeginConnection` restores from a file left
 * behind. Several tests build a second session or service to check that recovery.
 */
using FT710Remote.Cat;
using FT710Remote.Radio;

namespace FT710Remote.Tests.Radio;

/// <summary>The TX audio profiles the console puts on the simulated radio over CAT, and takes off again.</summary>
public sealed class TxAudioProfileTests : IDisposable
{
    private readonly RadioService _radio = new();
    private readonly MockTransport _simulated;
    private readonly DirectoryInfo _folder = Directory.CreateTempSubdirectory("tx-profiles-");

    public TxAudioProfileTests()
    {
        Assert.True(_radio.Connect(mock: true).Connected);
        // `_simulated` is the same mock the service talks to, so the test can set and read stored
        // registers directly.
        _simulated = _radio.MockForTesting!;
    }

    public void Dispose()
    {
        _radio.Disconnect();
        _folder.Delete(true);
    }

    private string FileIn(string name) => Path.Combine(_folder.FullName, name);

    /// <summary>
    /// Reads nine consecutive EQ registers. For example, first = 2 yields EX030302 through
    /// EX030310, and first = 11 yields EX030311 through EX030319.
    /// </summary>
    private int[] Registers(int first) =>
        Enumerable.Range(first, 9).Select(n => _simulated.TxEqRegister($"EX0303{n:D2}")).ToArray();

    private static readonly int[] FactoryEq = [0, 0, 5, 0, 0, 5, 0, 0, 5];

    [Fact]
    public void ModSourceGoesToUsbForTheModeGroupAndBack()
    {
        _simulated.SetStoredModSource("EX010114", 2);
        var session = new ModSourceSession(_radio, snapshotPath: FileIn("mod-source-originals.json"));

        // The session notes the original source the first time a mode group is switched to USB,
        // then persists it to the snapshot path.
        Assert.True(session.ApplyUsb("USB"));
        // LSB shares USB's register: its original is not re-read as USB.
        Assert.True(session.ApplyUsb("LSB"));
        // The source now reads 1, while the original kept for LSB is still the stored 2.
        Assert.Equal((1, 2), (_simulated.ModSource("EX010114"), session.OriginalSourceForModeForTesting("LSB")));
        Assert.True(File.Exists(FileIn("mod-source-originals.json")));

        Assert.True(session.Restore("PC microphone stop"));
        Assert.Equal(2, _simulated.ModSource("EX010114"));
        Assert.False(File.Exists(FileIn("mod-source-originals.json")));
    }

    [Fact]
    public void ModSourceLeftOnUsbByACrashIsRestoredByTheNextSession()
    {
        _simulated.SetStoredModSource("EX010214", 3);
        var crashed = new ModSourceSession(_radio, snapshotPath: FileIn("mod-source-originals.json"));
        // `ForCrashRestore` is static. It is cleared again after use so the registration does not
        // carry into other tests.
        ModSourceSession.ForCrashRestore = crashed;
        crashed.ApplyUsb("AM");
        // The link is gone when the crash handler runs, so the original stays on disk.
        _radio.Disconnect();
        // The restore attempt is made after the link is down, so the radio cannot be written and
        // the snapshot file must survive.
        ModSourceSession.ForCrashRestore?.TryRestoreForCrash(TimeSpan.FromSeconds(1));
        ModSourceSession.ForCrashRestore = null;

        var restarted = new RadioService();
        restarted.Connect(mock: true);
        // The new service starts with the source on 1 (USB), as a crash would leave it.
        // `BeginConnection` must put back the 3 kept in the file and then delete the file.
        restarted.MockForTesting!.SetStoredModSource("EX010214", 1);
        new ModSourceSession(restarted, snapshotPath: FileIn("mod-source-originals.json")).BeginConnection();
        Assert.Equal(3, restarted.MockForTesting.ModSource("EX010214"));
        Assert.False(File.Exists(FileIn("mod-source-originals.json")));
        restarted.Disconnect();
    }

    [Fact]
    public void UsbRoutePreparesEachModeGroupWithItsOwnGain()
    {
        // The gains are read through lambdas, so later changes to these locals are what
        // `ApplyGainChange` picks up.
        int sharedGain = 70, fmGain = 40;
        var modSource = new ModSourceSession(_radio, snapshotPath: FileIn("mod-source-originals.json"));
        var route = new UsbModulationRoute(_radio, modSource, () => sharedGain, () => fmGain, () => true);

        // Preparing USB also prepares LSB, which shares its register. FM still needs its own
        // preparation.
        route.Prepare("USB");
        Assert.True(route.IsPrepared("LSB"));
        Assert.True(route.NeedsPreparationOnModeEntry("FM"));
        route.Prepare("FM");
        Assert.Equal((1, 70, 1, 40), (_simulated.ModSource("EX010114"), _simulated.UsbModGain("EX010115"),
            _simulated.ModSource("EX010313"), _simulated.UsbModGain("EX010314")));

        // The SSB slider moved while in USB: only the SSB gain is written.
        sharedGain = 35;
        Assert.True(route.ApplyGainChange("USB", fmGainChanged: false));
        Assert.Equal((35, 40), (_simulated.UsbModGain("EX010115"), _simulated.UsbModGain("EX010314")));

        // The PC microphone stops: the sources go back and the route starts over.
        modSource.Restore("PC microphone stop");
        // `Restore` puts the sources back and `Reset` clears the route's prepared state. After
        // both, USB is no longer prepared and both sources read 0 again.
        route.Reset();
        Assert.Equal((0, 0), (_simulated.ModSource("EX010114"), _simulated.ModSource("EX010313")));
        Assert.False(route.IsPrepared("USB"));
    }

    [Fact]
    public void UsbRouteIsNotPreparedWhileTransmitting()
    {
        var route = new UsbModulationRoute(_radio, new ModSourceSession(_radio), () => 70, () => 40, () => true);
        _radio.SetPtt(true);

        // While transmitting, preparation throws `ModulationChangeDeferredException` and the
        // source stays on its initial 0.
        Assert.Throws<ModulationChangeDeferredException>(() => route.Prepare("USB"));
        Assert.Equal(0, _simulated.ModSource("EX010114"));

        _radio.SetPtt(false);
        // The wait is for pending transmit activity to clear after PTT is released; preparing too
        // early could be deferred again.
        Assert.True(SpinWait.SpinUntil(() => !_radio.TransmitActivityPending, 4000));
        route.Prepare("USB");
        Assert.Equal(1, _simulated.ModSource("EX010114"));
    }

    [Fact]
    public void FmMicProfileIsAppliedAndTheOperatorsValuesPutBack()
    {
        _radio.SetMode("FM");
        // Each session here gets a do-nothing `settle` callback.
        var profile = new FmMicProfileSession(_radio, FileIn("fm-profile-originals.json"), settle: _ => { });

        Assert.Equal(FmMicProfileOutcome.Applied, profile.EnsureApplied().Outcome);
        // EQ1 200 Hz +2, EQ2 700 Hz -2, EQ3 2400 Hz +3: frequency steps of 100 Hz above each band's base.
        Assert.Equal([2, 2, 5, 1, -2, 5, 10, 3, 5], Registers(2));
        Assert.Equal((10, 1), (_radio.ReadControlValue("mic_gain"), _radio.ReadControlValue("mic_eq")));
        Assert.True(File.Exists(FileIn("fm-profile-originals.json")));

        Assert.Equal(FmMicProfileOutcome.Restored, profile.Restore("leaving FM for USB").Outcome);
        Assert.Equal(FactoryEq, Registers(2));
        Assert.Equal((50, 0), (_radio.ReadControlValue("mic_gain"), _radio.ReadControlValue("mic_eq")));
        Assert.False(File.Exists(FileIn("fm-profile-originals.json")));
    }

    [Fact]
    public void FmMicProfileOriginalsSurviveACrashInTheirFile()
    {
        // This session is dropped without a restore, leaving its originals file behind, as a crash
        // would.
        new FmMicProfileSession(_radio, FileIn("fm-profile-originals.json"), settle: _ => { }).EnsureApplied();

        // The next start reads the profile's values off the radio, but restores the file's.
        var next = new FmMicProfileSession(_radio, FileIn("fm-profile-originals.json"), settle: _ => { });
        next.BeginConnection();
        // `IsActive` comes from the file left on disk, not from anything applied by this session.
        Assert.True(next.IsActive);
        Assert.Equal(FmMicProfileOutcome.Restored, next.Restore("leaving FM for USB").Outcome);
        Assert.Equal(FactoryEq, Registers(2));
        Assert.Equal(50, _radio.ReadControlValue("mic_gain"));
    }

    [Fact]
    public void EssbRadioOnlyIsAppliedWideAndRestoredAfterARestart()
    {
        // The mock is set to accept the wide TX filter, and the stored filter starts at 2 so the
        // restore can be checked against it.
        _simulated.AllowWideTxBpf = true;
        _simulated.StoredTxBpf = 2;
        _radio.SetControl("processor", 1);
        var essb = new EssbProfileSession(_radio, FileIn("essb-originals.json"), settle: _ => { });

        var applied = essb.Apply(EssbPreset.RadioOnly);
        Assert.Equal((EssbOutcome.Applied, true), (applied.Outcome, applied.Wide));
        Assert.Equal(6, _simulated.StoredTxBpf);
        Assert.Equal(EssbProfileSession.RadioOnlyProcEq, Registers(11));
        Assert.Equal((1, 25, 1), (_radio.ReadControlValue("processor"), _radio.ReadControlValue("proc_level"),
            _radio.ReadControlValue("mic_eq")));

        var restarted = new EssbProfileSession(_radio, FileIn("essb-originals.json"), settle: _ => { });
        restarted.BeginConnection();
        // The restarted session is active from the file, yet `Applied` is `Off` because it applied
        // nothing itself.
        Assert.Equal((true, EssbPreset.Off), (restarted.IsActive, restarted.Applied));
        Assert.Equal(EssbOutcome.Restored, restarted.Restore("recovered after restart").Outcome);
        Assert.Equal(2, _simulated.StoredTxBpf);
        Assert.Equal(FactoryEq, Registers(11));
        // The restore brings back the pre-apply originals: processor 1, proc level 12, mic EQ 0.
        Assert.Equal((1, 12, 0), (_radio.ReadControlValue("processor"), _radio.ReadControlValue("proc_level"),
            _radio.ReadControlValue("mic_eq")));
        Assert.False(File.Exists(FileIn("essb-originals.json")));
    }

    [Fact]
    public void EssbRestoresTheProcLevelOfAProcThatWasOff()
    {
        _radio.SetControl("processor", 0);
        var essb = new EssbProfileSession(_radio, FileIn("essb-originals.json"), settle: _ => { });

        Assert.Equal(EssbOutcome.Applied, essb.Apply(EssbPreset.RadioOnly).Outcome);
        Assert.Equal(EssbOutcome.Restored, essb.Restore("switched off").Outcome);
        // The proc level goes back to 12 even though the processor was off before the apply.
        Assert.Equal((0, 12), (_radio.ReadControlValue("processor"), _radio.ReadControlValue("proc_level")));
    }

    [Fact]
    public void EssbFallsBackTo3050HzWhenTheRadioRefusesTheWideFilter()
    {
        // `AllowWideTxBpf` is not set on this radio, so the wide filter is refused. The result
        // reports `Wide` false, the detail names 50-3050 Hz, and the stored filter reads 0.
        _simulated.StoredTxBpf = 2;
        var essb = new EssbProfileSession(_radio, FileIn("essb-originals.json"), settle: _ => { });

        var applied = essb.Apply(EssbPreset.Broadcast);
        Assert.Equal((EssbOutcome.Applied, false), (applied.Outcome, applied.Wide));
        Assert.Contains("50-3050 Hz is in use", applied.Detail);
        Assert.Equal(0, _simulated.StoredTxBpf);
    }
}
