/*
 * Tests BandStack: recalling the last position per band with a separate CW slot, the band plan's
 * CW sections, and saving through BandStackStore. Remember returns whether anything changed, which
 * tells the caller whether there is anything to save. Tuning is stored under keys from TuningKey,
 * which folds every CW mode into one key per band.
 */
using FT710Remote.Radio;

namespace FT710Remote.Tests.Radio;

public sealed class BandStackTests
{
    [Fact]
    public void BandRecallsThePositionLeftAndKeepsItsCwPositionApart()
    {
        var stack = new BandStack();
        var cw = new BandStackEntry(14_030_000, "CW", 3);
        Assert.True(stack.Remember("20", new BandStackEntry(14_250_000, "USB", 9)));
        // A CW entry fills the band's CW slot. The USB entry that follows replaces the general
        // position without touching that slot.
        Assert.True(stack.Remember("20", cw));
        Assert.True(stack.Remember("20", new BandStackEntry(14_200_000, "USB", 9)));
        Assert.False(stack.Remember("20", new BandStackEntry(14_200_000, "USB", 9)));   // unchanged: nothing to save

        Assert.Equal(new BandStackEntry(14_200_000, "USB", 9), stack.Recall("20"));
        Assert.Equal(cw, stack.RecallCw("20"));
        // A band that was never given a CW entry recalls null.
        Assert.Null(stack.RecallCw("40"));
    }

    [Fact]
    public void CwSectionComesFromTheBandPlan()
    {
        Assert.True(BandStack.InCwSection("20", 14_030_000));
        Assert.False(BandStack.InCwSection("20", 14_250_000));
        Assert.False(BandStack.HasCwSection("GEN"));
    }

    [Fact]
    public void SavedStackLoadsBackAndABadFileGivesAnEmptyStack()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "band-stack.json");
        var stack = new BandStack();
        stack.Remember("40", new BandStackEntry(7_020_000, "CW-L", null));
        stack.RememberTuning(BandStack.TuningKey("40", "CW-L"), new BandTuning(10, 2));
        new BandStackStore(path).Save(stack);

        var loaded = new BandStackStore(path).Load();
        Assert.Equal(new BandStackEntry(7_020_000, "CW-L", null), loaded.RecallCw("40"));
        Assert.Equal(new BandTuning(10, 2), loaded.RecallTuning("40|CW"));   // every CW mode shares the band's CW key
        Assert.Null(loaded.RecallTuning(BandStack.TuningKey("40", "LSB")));

        File.WriteAllText(path, "{ not json");
        // A broken file loads as an empty stack rather than throwing.
        Assert.Null(new BandStackStore(path).Load().Recall("40"));
    }
}
