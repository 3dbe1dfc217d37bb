using FT710Remote.Cluster;
using FT710Remote.Scope;

namespace FT710Remote.Tests.Scope;

public class ScopeOverlayLayoutTests
{
    [Fact]
    public void ScaleCalloutHoverAndSpotLabelsArePlacedInsideTheWindow()
    {
        // 14.000-14.100 MHz across 1000 px with labels at least 85 px apart: a tick every 10 kHz.
        var ticks = FrequencyScale.Ticks(14_000_000, 100_000, 1000, 85);
        Assert.Equal(11, ticks.Length);
        Assert.Equal((0.1, "14.010"), ticks[1]);

        // The callout opens away from a passband right of the marker, unless the edge is in the way.
        string text = TunedFrequencyCallout.FormatText(14_074_000);
        Assert.Equal("14.074.000 MHz", text);
        float textWidth = TunedFrequencyCallout.EstimateTextWidth(text, 1f);
        var left = TunedFrequencyCallout.Layout(true, 1000, 400, 700, 700, textWidth, 1f, true)!.Value;
        Assert.True(left.FlipLeft && left.TextLeft + left.TextWidth <= 700 && left.TextTop + left.TextHeight <= 400);
        Assert.False(TunedFrequencyCallout.Layout(true, 1000, 400, 20, 20, textWidth, 1f, true)!.Value.FlipLeft);

        // The hover pill flips to stay inside the panel at its bottom-right corner.
        var hover = ScopeHoverReadout.Layout(true, 990, 5, 1000, 600, textWidth, 1f)!.Value;
        Assert.True(hover.Right <= 990 && hover.Top >= 5);

        // Spots close together stack in rows; one outside the window gets no label; an old one fades.
        var now = DateTime.UtcNow;
        DxSpot Spot(long hz, string call, int minutesAgo) => new(now.AddMinutes(-minutesAgo), "G4ABC", hz, call, "", "");
        var labels = DxScopeOverlayLayout.Place(
            [Spot(14_074_000, "DL1AAA", 0), Spot(14_074_200, "JA1BBB", 24), Spot(14_200_000, "VK2CCC", 0)],
            14_000_000, 100_000, 1000, now);
        Assert.Equal(["DL1AAA", "JA1BBB"], labels.Select(label => label.Spot.DxCall));
        Assert.Equal(740, labels[0].FrequencyX, 6);
        Assert.True(labels[1].Top > labels[0].Top && labels[1].Opacity < labels[0].Opacity);
    }
}
