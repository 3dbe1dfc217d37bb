/*
 * Checks the view model's pieces that need no WPF. It covers the equality that decides when the
 * VFO rows rebuild, the CB channel plans for each region, channel and free-tune nudging with
 * rollover, and how Quick CQ chooses its source. It also covers how memory slots from the mock
 * radio, and those held on the PC, describe themselves.
 */
using FT710Remote.Radio;
using FT710Remote.ViewModels;

namespace FT710Remote.Tests.ViewModels;

/// <summary>The WPF-free pieces the main view model builds its display and tuning from.</summary>
public sealed class MainViewModelPartsTests
{
    [Fact]
    public void VfoRowsRebuildOnlyWhenAnInputDiffers()
    {
        // Builds a context that differs only in region, so the equality checks below isolate that
        // one input.
        VfoFieldsContext Context(CbRegion region) => new(true, "USB", "USB", 14_074_000, 7_074_000,
            9, -1, 4, 4, 3, 1000, true, region, CbTuningMode.Channelized, false);
        VfoFieldsContext? last = Context(CbRegion.UK);

        // The == operator compares by value, so two separately built contexts with the same inputs
        // are equal, and the rows need no rebuild.
        Assert.True(last == Context(CbRegion.UK));
        Assert.False(last == Context(CbRegion.CEPT));
        // VfoField compares by value, so a list of the same label and text pairs counts as
        // unchanged.
        Assert.True(new[] { new VfoField("", "USB"), new VfoField("STEP", "1 kHz") }
            .SequenceEqual([new VfoField("", "USB"), new VfoField("STEP", "1 kHz")]));
        Assert.False(new[] { new VfoField("STEP", "1 kHz") }.SequenceEqual([new VfoField("STEP", "10 Hz")]));
    }

    [Fact]
    public void CbChannelsFollowEachRegionsPlan()
    {
        Assert.Equal((27_385_000, "FM"), CbBand.Definition(CbRegion.CEPT, 38));
        Assert.Equal(23, CbBand.Channel(CbRegion.USA, 27_255_000));   // 23 sits above 24 and 25
        Assert.Equal((27_601_250, "FM"), CbBand.Definition(CbRegion.UK, 1));
        Assert.Equal(41, CbBand.Channel(CbRegion.UK, 26_965_000));    // the UK's upper bank is CEPT
        Assert.Equal(26_565_000, CbBand.Definition(CbRegion.DE, 41).FrequencyHz);
        Assert.Equal((26_960_000, "AM"), CbBand.Definition(CbRegion.PL, 1));
        Assert.Equal((80, 40), (CbBand.ChannelCount(CbRegion.DE), CbBand.ChannelCount(CbRegion.USA)));
        // 27_555_000 is not a CEPT channel, so Channel returns null rather than the nearest
        // channel.
        Assert.Null(CbBand.Channel(CbRegion.CEPT, 27_555_000));
        Assert.Equal("11m UK", CbBand.Label(CbRegion.UK));
    }

    [Fact]
    public void CbNudgeMovesByChannelRollsOverAndFreeTunesByTheStep()
    {
        // CEPT channel 22 at 27_225_000 steps to 27_255_000, the next channel in plan order, not
        // 27_235_000.
        Assert.Equal(27_255_000, CbBand.NudgeFrequency(CbRegion.CEPT, CbTuningMode.Channelized, 27_225_000, 1, 1000));
        // CEPT channel 40 at 27_405_000 rolls over to channel 1 at 26_965_000.
        Assert.Equal(26_965_000, CbBand.NudgeFrequency(CbRegion.CEPT, CbTuningMode.Channelized, 27_405_000, 1, 1000));
        // From the UK's last channel, a step up wraps to 26_965_000, the start of the UK's CEPT
        // bank.
        Assert.Equal(26_965_000, CbBand.NudgeFrequency(CbRegion.UK, CbTuningMode.Channelized, 27_991_250, 1, 1000));
        // Off the plan, a nudge lands on the next channel in its direction.
        Assert.Equal(27_405_000, CbBand.NudgeFrequency(CbRegion.CEPT, CbTuningMode.Channelized, 27_410_000, -1, 1000));
        // In free tune, a delta of 2 with a 1000 Hz step moves the frequency by 2 kHz: 27_555_000
        // becomes 27_557_000.
        Assert.Equal(27_557_000, CbBand.NudgeFrequency(CbRegion.CEPT, CbTuningMode.FreeTune, 27_555_000, 2, 1000));
        // A region change keeps the channel number; one past the new plan folds into it.
        Assert.Equal((19, 27_185_000, "AM"), CbBand.PlanSelection(CbRegion.CEPT, CbRegion.USA, 27_185_000));
        // UK channel 41 is one past CEPT's 40 channels, so it lands on CEPT channel 1.
        Assert.Equal((1, 26_965_000, "FM"), CbBand.PlanSelection(CbRegion.UK, CbRegion.CEPT, 26_965_000));
    }

    [Fact]
    public void QuickCqSendsTheRadioMemoryInCwAndTheRecordingOtherwise()
    {
        // A CW mode with the second argument true uses the radio's memory. CW with false has no
        // source. A voice mode uses the recording regardless.
        Assert.Equal(CqMessagePath.CwRadioMemory, CqMessageRouter.Choose("CW-L", true));
        Assert.Equal(CqMessagePath.Unavailable, CqMessageRouter.Choose("CW", false));
        Assert.Equal(CqMessagePath.VoiceRecording, CqMessageRouter.Choose("USB", false));
    }

    [Fact]
    public async Task MemorySlotsShowWhatTheyHold()
    {
        var radio = new RadioService();
        // Connect(mock: true) sets MockForTesting, which the lines below fill with memory
        // channels.
        radio.Connect(mock: true);
        try
        {
            radio.MockForTesting!.MemoryChannels[1] = ("014250000+0000002" + "0000", "NET");
            radio.MockForTesting.MemoryChannels[12] = ("007030000+0000003" + "0000", "");
            // Only the two filled channels come back, in channel order.
            var slots = (await radio.ReadRadioMemoriesAsync(CancellationToken.None)).Select(c => new MemorySlotViewModel(c)).ToList();

            // Channel 12 has no name, so its slot is labelled by its zero-padded number.
            Assert.Equal(["NET", "CH 012"], slots.Select(s => s.Name));
            Assert.Equal(["14.250.000 USB", "7.030.000 CW"], slots.Select(s => s.Description));
            Assert.Equal(new MemoryChannel(7_030_000, "CW"), slots[1].Channel);
        }
        finally { radio.Disconnect(); }

        // A PC-held slot, built from a number alone, starts out empty.
        var pc = new MemorySlotViewModel(3);
        Assert.Equal(("M3", "Empty", false), (pc.Name, pc.Description, pc.HasChannel));
        // Applying a channel fills the slot, but it stays marked as not from the radio.
        pc.Apply(new MemoryChannel(28_400_000, "USB", 9));
        Assert.Equal(("28.400.000 USB", true, false), (pc.Description, pc.HasChannel, pc.IsRadioChannel));
    }
}
