using FT710Remote.Cat;
using FT710Remote.Radio;

namespace FT710Remote.Tests.Radio;

public sealed class RadioMenuCatalogTests
{
    private static MockTransport OpenRadio()
    {
        var radio = new MockTransport("0800");
        radio.Open();
        return radio;
    }

    [Fact]
    public void CataloguedItemAnswersItsDefaultAndAnUnknownAddressGetsNoReply()
    {
        var radio = OpenRadio();
        // Nothing seeded: a choice answers its first option.
        Assert.Equal("EX0102130;", radio.Command("EX010213;"));
        Assert.Null(radio.Command("EX999999;"));
        Assert.Null(RadioMenuCatalog.Find("999999"));
    }

    [Fact]
    public void WrittenValueIsKeptAndReadBack()
    {
        var radio = OpenRadio();
        Assert.Null(radio.Command("EX030405;"));   // VOX SELECT stays silent until it holds a value
        var item = RadioMenuCatalog.Find("030405")!;
        radio.Command("EX030405" + item.Encode("2", out _) + ";", false);
        var answer = radio.Command("EX030405;");
        Assert.Equal("EX0304052;", answer);
        Assert.Equal("REAR", item.Describe(answer[8..].TrimEnd(';')));
    }

    [Fact]
    public void ValuesAreCheckedAndShownByTheItemsRules()
    {
        var level = RadioMenuCatalog.Find("030303")!;   // MIC EQ 1 LEVEL, -20..10 dB
        Assert.Equal("-05", level.Encode("-5", out _));
        Assert.Null(level.Encode("11", out var error));
        Assert.Equal("Enter -20–10.", error);

        var ssbBpf = RadioMenuCatalog.Find("010113")!;   // the wide SSB filter is written as 6, not 5
        Assert.Equal("6", ssbBpf.Encode("6", out _));
        Assert.Null(ssbBpf.Encode("5", out _));

        var radio = OpenRadio();
        radio.SetTxEqRegister("EX030305", 3);   // MIC EQ 2 FREQ, index 3 above 600 Hz
        Assert.Equal("900 Hz", RadioMenuCatalog.Find("030305")!.Describe(radio.Command("EX030305;")[8..^1]));
    }
}
