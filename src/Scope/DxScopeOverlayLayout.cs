using FT710Remote.Cluster;

namespace FT710Remote.Scope;

/// <summary>
/// Places DX cluster spot labels over the scope: each spot in the window gets a label above its
/// frequency, in the first of a few rows where it does not overlap a neighbour, and fades with the
/// spot's age.
/// </summary>
public static class DxScopeOverlayLayout
{
    public const int Rows = 3;
    public const double LabelHeight = 12;
    private const double GlyphDip = 5.2, PaddingDip = 8, GapDip = 3, TopDip = 4;
    private static readonly TimeSpan FadeAge = TimeSpan.FromMinutes(30);

    /// <summary>
    /// Labels for the spots inside the window [<paramref name="leftHz"/>, + <paramref name="spanHz"/>]
    /// drawn <paramref name="width"/> DIPs wide, lowest frequency first. A spot that finds no free
    /// row gets no label.
    /// </summary>
    public static List<DxScopeSpotOverlay> Place(IEnumerable<DxSpot> spots, long leftHz, long spanHz,
        double width, DateTime nowUtc)
    {
        var placed = new List<DxScopeSpotOverlay>();
        if (spanHz <= 0 || width <= 0) return placed;
        var rowEnds = Enumerable.Repeat(double.NegativeInfinity, Rows).ToArray();
        foreach (var spot in spots.Where(s => s.FrequencyHz >= leftHz && s.FrequencyHz <= leftHz + spanHz)
                     .OrderBy(s => s.FrequencyHz))
        {
            double x = (double)(spot.FrequencyHz - leftHz) / spanHz * width;
            double labelWidth = spot.DxCall.Length * GlyphDip + PaddingDip;
            double left = Math.Clamp(x - labelWidth / 2, 0, Math.Max(0, width - labelWidth));
            int row = Array.FindIndex(rowEnds, end => left >= end + GapDip);
            if (row < 0) continue;
            rowEnds[row] = left + labelWidth;
            double age = (nowUtc - spot.ReceivedUtc) / FadeAge;
            placed.Add(new DxScopeSpotOverlay(spot, Math.Clamp(1 - age, 0.2, 1), x, left,
                TopDip + row * (LabelHeight + GapDip), labelWidth, LabelHeight));
        }
        return placed;
    }

    /// <summary>
    /// Brightness along a label's leader line, from the label (0) down to the seam (1): full at
    /// the label, fading to a fifth at the seam.
    /// </summary>
    public static double MarkerOpacity(double fraction) => 1 - 0.8 * Math.Clamp(fraction, 0, 1);
}
