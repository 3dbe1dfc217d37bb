/*
 * Checks CW memory text on two paths. PC memories are saved to a JSON file, expanded with the
 * worked call, own call and contest tokens, and keyed through the keyboard view model on a mock
 * radio. Radio memory slots are written and read back over CAT. Each test connects the mock radio
 * and disconnects it before it ends.
 */
using FT710Remote.Cat;
using FT710Remote.Cw;
using FT710Remote.Radio;
using FT710Remote.ViewModels;

namespace FT710Remote.Tests.Cw;

public sealed class CwMemoryTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("cw-memories-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public async Task PcContestMemoryIsExpandedWithTheContestTokensAndKeyed()
    {
        var path = Path.Combine(_folder, "cw-pc-memories.json");
        (PcCwMemorySettings.Load(path) with { ContestSet = true }).Save(path);
        var memories = PcCwMemorySettings.Load(path);
        var exchange = memories.ActiveItems.Single(m => m.Label == "Exchange").Template;

        // No call worked yet, or no contest open: nothing to send.
        Assert.Null(memories.Expand(exchange, "", "K1XYZ", tokens: ("015", "MA")));
        Assert.Null(memories.Expand(exchange, "DL1ABC", "K1XYZ"));
        // The worked call comes back upper-cased. The exchange sends the cut report 5NN, while
        // RstForLog keeps the full 599 for the log.
        var text = memories.Expand(exchange, "dl1abc", "K1XYZ", tokens: ("015", "MA"))!;
        Assert.Equal("DL1ABC 5NN 015 MA", text);
        Assert.Equal("599", memories.RstForLog);

        var radio = new RadioService();
        radio.Connect(mock: true);
        radio.SetMode("CW");
        var keyboard = new CwKeyboardViewModel(radio, () => null, null, null, new CwKeyingPortPreferences())
            { SidetoneEnabled = false, Wpm = 60 };
        // Events from connecting and setting the mode are cleared, so the count below covers only
        // this text.
        radio.CwKeyingMockForTesting!.CwKeyEvents.Clear();
        Assert.True(await keyboard.SendTextAsync(text));
        // Each Morse element gives one key-down event, so the down count must equal the pattern
        // lengths summed over every character sent.
        Assert.Equal(text.Sum(c => MorseCode.Pattern(c).Length), radio.CwKeyingMockForTesting.CwKeyEvents.Count(e => e.Down));
        radio.Disconnect();
    }

    [Fact]
    public void RadioCwMemoriesAreWrittenAndReadBackOverCat()
    {
        // The memory editor's calls: five slots read on opening, each written on saving.
        var radio = new RadioService();
        radio.Connect(mock: true);
        // The stored text is upper-cased and loses its trailing semicolon. The command log shows
        // it went out as KM with the slot number in front.
        Assert.Equal("CQ TEST DE K1XYZ", radio.WriteCwMemoryText(2, "cq test de k1xyz;"));
        Assert.Contains("KM2CQ TEST DE K1XYZ;", radio.MockForTesting!.CommandLog);
        Assert.Equal(["", "CQ TEST DE K1XYZ", "", "", ""], Enumerable.Range(1, 5).Select(radio.ReadCwMemoryText));
        radio.Disconnect();
        // Once disconnected, a read gives null instead of text.
        Assert.Null(radio.ReadCwMemoryText(2));
    }
}
