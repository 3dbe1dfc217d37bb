/*
 * Each test connects a fresh RadioService to the simulated radio and disconnects it in Dispose, so
 * the writes of one test don't reach the next. Some writes show in State at once. Others are
 * checked with Eventually, which spins for up to four seconds until the poll reads the change
 * back. CommandLog holds the exact CAT strings sent, so the tests also check the wire format.
 */
using FT710Remote.Cat;
using FT710Remote.Radio;

namespace FT710Remote.Tests.Radio;

/// <summary>The writes the console makes, on the simulated radio, read back through the poll.</summary>
public sealed class RadioControlTests : IDisposable
{
    private readonly RadioService _radio = new();
    private readonly MockTransport _simulated;

    public RadioControlTests()
    {
        Assert.True(_radio.Connect(mock: true).Connected);
        _simulated = _radio.MockForTesting!;
    }

    public void Dispose() => _radio.Disconnect();

    private static void Eventually(Func<bool> condition, string what) =>
        Assert.True(SpinWait.SpinUntil(condition, 4000), what);

    [Fact]
    public void FrequencyModeAndVfos()
    {
        _radio.SetFrequency('a', 7_074_000);
        // A mode change keeps the tuned frequency although the radio moves it.
        _radio.SetMode("CW");
        // VfoA still holds 7,074,000 after the switch to CW, and the log holds MD03 from the mode
        // change.
        Assert.Equal(("CW", 7_074_000L), (_radio.State.Mode, _radio.State.VfoA));
        Assert.Contains("MD03;", _simulated.CommandLog);

        _radio.SetActiveVfo('b');
        // VFO selection shows in State only after a poll reads it back.
        Eventually(() => _radio.State.ActiveVfo == 'b', "VFO B selected");
        _radio.CopyVfoAToB();
        Eventually(() => _radio.State.VfoB == 7_074_000, "VFO A copied to B");
        _radio.SetFrequency('b', 7_030_000);
        // B was active and holds 7,030,000, and the swap makes A active again.
        _radio.SwapVfo();
        Eventually(() => _radio.State.ActiveVfo == 'a', "swapped back to VFO A");
        _radio.SetSplit(true);
        Eventually(() => _radio.State.Split, "split on");
    }

    [Fact]
    public void ReceiveFilterClarifierAgcAndVox()
    {
        _radio.SetFilterWidth(11);
        // The queued width of 20 supersedes the 11 written just before, and the poll must read
        // back 20 with a 300 Hz shift.
        _radio.QueueReceivePassband(20, 300);
        Eventually(() => _radio.State is { FilterIdx: 20, IfShiftHz: 300 }, "width and shift read back");

        _radio.SetClarOffset(-120);
        _radio.SetRit(true);
        Eventually(() => _radio.State is { ClarOffset: -120, RitOn: true, XitOn: false }, "RIT on at -120 Hz");
        _radio.SetXit(true);
        // RIT and XIT can be on together. ClarClear then zeroes the offset and turns both off.
        Eventually(() => _radio.State is { RitOn: true, XitOn: true }, "XIT on beside RIT");
        _radio.ClarClear();
        Eventually(() => _radio.State is { ClarOffset: 0, RitOn: false, XitOn: false }, "clarifier cleared");

        _radio.SetAgc(3);
        _radio.SetVox(true);
        _radio.SetVoxGain(70);
        Eventually(() => _radio.State is { Agc: 3, VoxOn: true, VoxGain: 70 }, "AGC and VOX");
    }

    [Fact]
    public void LevelControlsWriteInTheirOwnFormatAndReadBack()
    {
        foreach (var (name, value) in new[] { ("af_gain", 200d), ("tx_power", 35d), ("mic_gain", 60d), ("contour_frequency", 800d) })
        {
            _radio.SetControl(name, value);
            // Each level reads back at once, without waiting for the poll.
            Assert.Equal(value, _radio.State.Controls[name]);
        }
        Assert.Contains("PC035;", _simulated.CommandLog);
        // Power and contour frequency are written in different command formats.
        Assert.Contains("CO010800;", _simulated.CommandLog);

        // The DNR level carries its switch: zero turns DNR off.
        _radio.SetControl("dnr_level", 7);
        Assert.Equal((7d, 1d), (_radio.State.Controls["dnr_level"], _radio.State.Controls["dnr"]));
        _radio.SetControl("dnr_level", 0);
        Assert.Equal(0d, _radio.State.Controls["dnr"]);
        Assert.Contains("NR00;", _simulated.CommandLog);

        // An unknown control name sets LastError instead of throwing.
        _radio.SetControl("no_such_control", 1);
        Assert.Contains("not settable", _radio.State.LastError);
    }

    [Fact]
    public void PttIsReleasedAndConfirmedAndRefusedWhilePoweredOff()
    {
        _radio.SetPtt(true);
        Assert.True(_radio.State.Ptt);
        Assert.Contains("TX1;", _simulated.CommandLog);
        _radio.SetPtt(false);
        // The release counts as done only when TransmitActivityPending clears, which happens once
        // the radio confirms it.
        Eventually(() => !_radio.TransmitActivityPending, "the radio confirmed the release");
        Assert.False(_radio.State.Ptt);

        _radio.SetRadioPower(false);
        Eventually(() => _radio.State.Powered == false, "radio off");
        Assert.Throws<InvalidOperationException>(() => _radio.SetPtt(true));
        // No TX1 follows the power-off command in the log, so the refusal comes before any CAT
        // write.
        Assert.DoesNotContain("TX1;", _simulated.CommandLog.SkipWhile(c => c != "PS0;"));
    }

    [Fact]
    public void TunerAndAtuTune()
    {
        _radio.SetTuner(true);
        Eventually(() => _radio.State.Tuner == 1, "tuner on");
        _radio.Tune();
        // Tune is checked by its command only, and no tuner state is polled for it.
        Assert.Contains("AC003;", _simulated.CommandLog);
        _radio.SetTuner(false);
        Eventually(() => _radio.State.Tuner == 0, "tuner off");
    }
}
