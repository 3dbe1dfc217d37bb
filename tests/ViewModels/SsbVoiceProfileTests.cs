using FT710Remote.Radio;

namespace FT710Remote.Tests.ViewModels;

/// <summary>The one-press SSB voices, sent to the simulated radio and read back.</summary>
public sealed class SsbVoiceProfileTests
{
    [Fact]
    public void DxProfileIsSentInSsbAndReadsBackFromTheRadio()
    {
        var radio = new RadioService();
        Assert.Equal(SsbProfileApplyStatus.NotConnected, SsbVoiceProfile.Dx.Apply(radio).Status);
        radio.Connect(mock: true);
        try
        {
            radio.SetMode("FM");
            Assert.Equal(new SsbProfileApplyResult(false, SsbProfileApplyStatus.WrongMode), SsbVoiceProfile.Dx.Apply(radio));

            radio.SetMode("USB");
            Assert.True(SsbVoiceProfile.Dx.Apply(radio).Ok);

            // Read back the way the console verifies it: TX BPF, then the EQ registers.
            Assert.Equal(SsbVoiceProfile.Dx.TxBpfIndex, radio.ReadTxBpf());
            radio.ReadTxEq();
            foreach (var band in SsbVoiceProfile.Dx.Bands)
                Assert.Equal((band.FreqIdx, band.LevelDb, band.Bwth),
                    (radio.State.TxEq[$"eq{band.Band + 1}f"], radio.State.TxEq[$"eq{band.Band + 1}l"], radio.State.TxEq[$"eq{band.Band + 1}b"]));
            Assert.Equal((1, SsbVoiceProfile.Dx.ProcessorLevel), (radio.ReadControlValue("processor"), radio.ReadControlValue("proc_level")));
            // The MIC EQ used with the processor off is left alone.
            Assert.Equal(0, radio.MockForTesting!.TxEqRegister("EX030303"));
        }
        finally { radio.Disconnect(); }
    }
}
