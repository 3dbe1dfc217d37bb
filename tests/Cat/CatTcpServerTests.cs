/*
 * Runs the CAT TCP server against a mock radio and two clients. Reads come back as CAT replies,
 * and a set is seen only through the next read. PTT keyed by one client survives another client's
 * release until the holder disconnects. It also checks which raw commands the classifier counts as
 * awaiting a reply.
 */
using FT710Remote.Cat;
using FT710Remote.Radio;

namespace FT710Remote.Tests.Cat;

public class CatTcpServerTests
{
    [Fact]
    public async Task ClientsReachTheRadioAndADroppedClientReleasesItsPtt()
    {
        var radio = new RadioService();
        radio.Connect(mock: true);
        await using var server = new CatTcpServer(radio);
        await server.StartAsync(CatLine.FreePort());

        using var first = CatLine.Tcp(server.Port);
        Assert.Equal("FA014195000;", first.Ask("FA;"));
        Assert.Equal("MD02;", first.Ask("MD0;"));
        // A set gets no reply; the next read shows it.
        first.Send("FA014074000;");
        Assert.Equal("FA014074000;", first.Ask("FA;"));

        first.Send("TX1;");
        Assert.Equal("TX1;", first.Ask("TX;"));
        // While the first client holds PTT, a second client's release is refused.
        using var second = CatLine.Tcp(server.Port);
        second.Send("TX0;");
        Assert.Equal("TX1;", second.Ask("TX;"));

        // Closing the holder's connection is what clears PTT; the spin wait gives the server time
        // to notice the drop.
        first.Dispose();
        Assert.True(SpinWait.SpinUntil(() => !radio.State.Ptt, 3000));
        Assert.Equal("TX0;", second.Ask("TX;"));
        radio.Disconnect();
    }

    [Fact]
    public void ReadsWithTheirSelectorAwaitAReplyWhileSetsAndActionsDoNot()
    {
        Assert.True(CatCommandClassifier.ExpectsReply("IF;"));
        Assert.True(CatCommandClassifier.ExpectsReply("rm5;"));
        Assert.True(CatCommandClassifier.ExpectsReply("EX030102;"));
        // EX030102; is a menu read and awaits a reply; one more digit, EX0301021;, makes it a set
        // that gets none.
        Assert.False(CatCommandClassifier.ExpectsReply("EX0301021;"));
        Assert.False(CatCommandClassifier.ExpectsReply("SV;"));
    }
}
