using FT710Remote.Cw;

namespace FT710Remote.Tests.Cw;

public class HamSensePriorTests
{
    [Fact]
    public void CallsignPriorsComeFromTheCtyPrefixesAndTheHistory()
    {
        // A listed prefix with a full suffix is a call, with a one-letter suffix a short call; a
        // prefix cty.dat doesn't list is no call at all.
        Assert.Equal(2, HamSenseCtc.CallKind("JA1ABC"));
        Assert.Equal(1, HamSenseCtc.CallKind("DL1A"));
        Assert.Equal(0, HamSenseCtc.CallKind("QX1ABC"));

        var history = new HamSenseCtc.History();
        var weights = new HamSenseCtc.Weights();
        var ctc = new HamSenseCtc(weights, history);
        Assert.Equal(weights.Call, ctc.WordScore("JA1ABC", HamSenseCtc.WordSet.EmptySet));
        history.Add("JA1ABC");
        Assert.Equal(weights.Call + weights.Repeat, ctc.WordScore("JA1ABC", HamSenseCtc.WordSet.EmptySet));
        Assert.Equal(weights.Oov + weights.OovPerChar * 6, ctc.WordScore("QX1ABC", HamSenseCtc.WordSet.EmptySet));
    }
}
