/*
 * Checks that SolarConditions.Parse reads an XML solar feed and that PropagationViewModel grades
 * it for display. The sample feed lists bands out of page order and leaves out some day or night
 * halves, to test ordering and gaps. Parse must throw on feeds without solardata values and on any
 * document that carries a DTD.
 */
using FT710Remote.Propagation;

namespace FT710Remote.Tests.Propagation;

public class SolarConditionsTests
{
    private const string Feed = """
        <?xml version="1.0" encoding="ISO-8859-1"?>
        <solar>
          <solardata>
            <updated> 06 Aug 2025 1200 GMT</updated>
            <solarflux>152</solarflux>
            <sunspots>118</sunspots>
            <aindex>12</aindex>
            <kindex>5</kindex>
            <xray>C2.1</xray>
            <geomagfield>MINOR STORM</geomagfield>
            <signalnoise>S2-S3</signalnoise>
            <calculatedconditions>
              <band name="30m-20m" time="day">Good</band>
              <band name="80m-40m" time="night">Good</band>
              <band name="80m-40m" time="day">Poor</band>
              <band name="6m" time="day">Fair</band>
            </calculatedconditions>
          </solardata>
        </solar>
        """;

    [Fact]
    public void FeedIsGradedForThePropagationPanel()
    {
        var now = new DateTime(2025, 8, 6, 12, 30, 0, DateTimeKind.Utc);
        var solar = SolarConditions.Parse(Feed);
        var view = new PropagationViewModel();
        // Update takes the current time separately from SolarCheckedUtc. Here both are half an
        // hour after the feed's own update time.
        view.Update(PropagationSnapshot.Empty with { Solar = solar, SolarCheckedUtc = now }, now);

        // The leading space and the GMT suffix in the updated element still parse to a UTC time.
        Assert.Equal(new DateTime(2025, 8, 6, 12, 0, 0, DateTimeKind.Utc), solar.UpdatedUtc);
        // SFI is shown as Neutral, while the other indices below each get a grade.
        Assert.Equal(("152", ConditionLevel.Neutral), (view.Sfi.Text, view.Sfi.Level));
        Assert.Equal(ConditionLevel.Fair, view.AIndex.Level);
        Assert.Equal(ConditionLevel.Poor, view.KIndex.Level);
        Assert.Equal(ConditionLevel.Fair, view.XRay.Level);
        Assert.Equal(ConditionLevel.Poor, view.Geomag.Level);
        // Page order first, whatever the feed's order; unknown groups after; a missing half is "-".
        Assert.Equal(new[] { "80-40m", "30-20m", "6m" }, view.Bands.Select(b => b.Band));
        Assert.Equal((ConditionLevel.Poor, ConditionLevel.Good), (view.Bands[0].Day.Level, view.Bands[0].Night.Level));
        // 30m-20m has only a day entry, so its night half shows a dash.
        Assert.Equal("-", view.Bands[1].Night.Text);
        Assert.Equal("12:00 UTC", view.SolarUpdatedText);
        Assert.Equal("", view.SolarStatusText);
    }

    [Theory]
    [InlineData("<solar><other/></solar>")]
    [InlineData("<solar><solardata><sunspots/></solardata></solar>")]
    [InlineData("<!DOCTYPE solar [<!ENTITY x \"y\">]><solar><solardata><solarflux>&x;</solarflux></solardata></solar>")]
    public void FeedWithoutDataOrWithADtdIsRefused(string xml) =>
        Assert.ThrowsAny<Exception>(() => SolarConditions.Parse(xml));
}
