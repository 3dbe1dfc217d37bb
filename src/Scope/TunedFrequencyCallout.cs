using System.Globalization;

namespace FT710Remote.Scope;

/// <summary>
/// The tuned frequency re-drawn beside its marker on the scope: its text, the size of that text
/// and where the pill and its leader line go.
/// </summary>
public static class TunedFrequencyCallout
{
    /// <summary>Advance of one Consolas glyph at the callout's 10 DIP size.</summary>
    private const float GlyphDip = 5.5f;
    private const float PaddingDip = 10f;
    private const float LeaderDip = 14f;
    private const float HeightDip = 14f;

    /// <summary>"14.074.000": MHz, kHz and Hz in groups of three; empty for no frequency.</summary>
    public static string FormatDigits(long hz) =>
        hz <= 0 ? "" : $"{hz / 1_000_000}.{hz / 1000 % 1000:000}.{hz % 1000:000}";

    /// <summary>The callout's text: the digits and their unit.</summary>
    public static string FormatText(long hz) => FormatDigits(hz) + " MHz";

    /// <summary>Width of the text in device pixels, from the monospaced font's glyph advance.</summary>
    public static float EstimateTextWidth(string text, float dpi) =>
        text.Length * GlyphDip * dpi;

    /// <summary>
    /// The pill sits on a row just above the spectrum/waterfall seam, a leader's length beside the
    /// marker. It opens away from the passband: left when the passband lies right of the marker
    /// (<paramref name="passbandRightOfMarker"/>), right otherwise, and flips when that side has no
    /// room. Null when it is off or fits on neither side.
    /// </summary>
    public static TunedFrequencyCalloutLayout? Layout(bool enabled, float width, float seamY,
        float markerX, float leaderStartX, float textWidth, float dpi, bool passbandRightOfMarker)
    {
        float pillWidth = textWidth + PaddingDip * dpi;
        float leader = LeaderDip * dpi;
        float height = HeightDip * dpi;
        bool roomLeft = markerX - leader - pillWidth >= 0f;
        bool roomRight = markerX + leader + pillWidth <= width;
        if (!enabled || !(roomLeft || roomRight)) return null;
        bool left = passbandRightOfMarker ? roomLeft : !roomRight;
        float centerY = Math.Max(height / 2f, seamY - height / 2f - 4f * dpi);
        float leaderEnd = left ? markerX - leader : markerX + leader;
        return new TunedFrequencyCalloutLayout(left, leaderStartX, leaderEnd,
            left ? leaderEnd - pillWidth : leaderEnd, centerY - height / 2f, pillWidth, height, centerY);
    }
}
