/*
 * Tests both kinds of memory: PC memories that MemoryStore keeps in a JSON file, empty slots
 * included, and the radio's own channels read over CAT from the simulated radio with their tags.
 */
using FT710Remote.Radio;

namespace FT710Remote.Tests.Radio;

public sealed class MemoryTests
{
    [Fact]
    public void PcMemoriesAreSavedAndRecalled()
    {
        var store = new MemoryStore(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "memories.json"));
        var channels = new MemoryChannel?[6];
        channels[0] = new MemoryChannel(14_250_000, "USB", 9, -100);
        channels[4] = new MemoryChannel(7_030_000, "CW");
        // The null-forgiving operator only silences the nullable warning. The empty slots are
        // saved as nulls and must load back equal.
        store.Save(channels!);

        Assert.Equal(channels, store.Load());
    }

    [Fact]
    public async Task RadioMemoriesAreReadWithTheirTags()
    {
        var radio = new RadioService();
        radio.Connect(mock: true);
        try
        {
            // MR answer: channel, 9-digit frequency, clarifier sign/offset and flags, then the mode code.
            radio.MockForTesting!.MemoryChannels[1] = ("014250000+0000002" + "0000", "NET");
            radio.MockForTesting.MemoryChannels[12] = ("007030000+0000003" + "0000", "");

            var memories = await radio.ReadRadioMemoriesAsync(CancellationToken.None);

            Assert.Equal(
                [new RadioMemoryChannel(1, 14_250_000, "USB", "NET"), new RadioMemoryChannel(12, 7_030_000, "CW", "")],
                memories);
        }
        finally { radio.Disconnect(); }
    }
}
