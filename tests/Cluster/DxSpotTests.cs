/*
 * Checks DxSpot parsing of live "DX de" lines and of history lines, with calls upper-cased, kHz
 * turned into Hz, band and mode filled in, and null for lines that are not spots or whose
 * frequency is out of range. It also checks BandPlan's choice of mode from the comment or the
 * frequency.
 */
using FT710Remote.Cluster;

namespace FT710Remote.Tests.Cluster;

public class DxSpotTests
{
    [Fact]
    public void LiveSpotLineIsReadWithBandAndMode()
    {
        // 14025.5 kHz becomes 14,025,500 Hz; the lower-case spotter and DX call come back
        // upper-cased, and the trailing CR LF is not left on the time.
        var spot = DxSpot.Parse("DX de ea4xyz:    14025.5  ja1abc       up 2                   0832Z\r\n");
        Assert.NotNull(spot);
        Assert.Equal(("EA4XYZ", 14_025_500L, "JA1ABC", "up 2", "0832Z"),
            (spot.Spotter, spot.FrequencyHz, spot.DxCall, spot.Comment, spot.SpotTime));
        Assert.Equal(("20m", "CW", "CW"), (spot.Band, spot.Mode, spot.ModeCategory));
        Assert.False(spot.Historic);
    }

    [Fact]
    public void HistoryLineIsReadAndMarkedHistoric()
    {
        // In a history line the spotter comes last, inside angle brackets, and the date before the
        // time is not kept.
        var spot = DxSpot.ParseHistory("  7047.5  VK2DEF      5-Jan-2024 1915Z  OLIVIA 8/250          <W1AW>");
        Assert.NotNull(spot);
        Assert.Equal(("W1AW", 7_047_500L, "VK2DEF", "OLIVIA 8/250", "1915Z"),
            (spot.Spotter, spot.FrequencyHz, spot.DxCall, spot.Comment, spot.SpotTime));
        Assert.True(spot.Historic);
        Assert.Equal(("40m", "DATA", "Digital"), (spot.Band, spot.Mode, spot.ModeCategory));
    }

    [Theory]
    [InlineData("Hello K1ABC, this is the cluster")]
    [InlineData("DX de K1ABC:    50.0  JA1XYZ  too low 1234Z")]
    [InlineData("DX de K1ABC:    460000.0  JA1XYZ  too high 1234Z")]
    public void LinesThatAreNotSpotsGiveNull(string line) => Assert.Null(DxSpot.Parse(line));

    [Theory]
    [InlineData(14_250_000, "", "USB")]
    [InlineData(3_750_000, "", "LSB")]
    [InlineData(14_076_000, "", "DATA")]
    [InlineData(29_600_000, "", "FM")]
    [InlineData(14_030_000, "FT8 CW", "DATA")]
    [InlineData(7_150_000, "ssb", "LSB")]
    public void ModeComesFromTheCommentBeforeTheBandPlan(long hz, string comment, string mode) =>
        Assert.Equal(mode, BandPlan.ModeFor(hz, comment));
}
