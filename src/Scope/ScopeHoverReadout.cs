using System.Drawing;

namespace FT710Remote.Scope;

/// <summary>The frequency under the pointer, drawn in a pill beside it.</summary>
public static class ScopeHoverReadout
{
    private const float OffsetDip = 12f;
    private const float HeightDip = 14f;
    private const float PaddingDip = 10f;

    /// <summary>Width of the readout's text in device pixels.</summary>
    public static float EstimateTextWidth(string text, float dpi) =>
        TunedFrequencyCallout.EstimateTextWidth(text, dpi);

    /// <summary>
    /// The pill opens up and to the right of the pointer and moves to the other side of it where
    /// the panel's edge is in the way. Null when it is off or the panel is smaller than the pill.
    /// </summary>
    public static RectangleF? Layout(bool enabled, float x, float y, float width, float height, float textWidth, float dpi)
    {
        float pillWidth = textWidth + PaddingDip * dpi;
        float pillHeight = HeightDip * dpi;
        float offset = OffsetDip * dpi;
        if (!enabled || pillWidth > width || pillHeight > height) return null;
        float left = x + offset + pillWidth <= width ? x + offset : x - offset - pillWidth;
        float top = y - offset - pillHeight >= 0f ? y - offset - pillHeight : y + offset;
        return new RectangleF(Math.Clamp(left, 0f, width - pillWidth), Math.Clamp(top, 0f, height - pillHeight),
            pillWidth, pillHeight);
    }
}
