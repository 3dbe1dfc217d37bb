using FT710Remote.Cat;
using FT710Remote.Radio;

namespace FT710Remote.Tests.Cat;

public class CatSerialShareTests
{
    [Fact]
    public async Task AProgramOnTheOtherEndOfAPtyGetsTheRadiosReplies()
    {
        using var pty = new PtyPair();
        var radio = new RadioService();
        radio.Connect(mock: true);
        // A pseudo-terminal refuses DTR and RTS, which the share raises: here the port opens with
        // both low. Everything after the open is the share's own path.
        await using var share = new CatSerialShare(radio)
        {
            OpenPort = serial => { serial.DtrEnable = false; serial.RtsEnable = false; serial.Open(); },
        };

        Assert.Empty(share.Start([pty.Left]));
        using var program = CatLine.Serial(pty.Right);

        Assert.Equal("ID0800;", program.Ask("ID;"));
        program.Send("FA007074000;");
        Assert.Equal("FA007074000;", program.Ask("FA;"));
        radio.Disconnect();
    }

    [Fact]
    public async Task APortThatVanishedIsOpenedAgainWhenItComesBack()
    {
        var folder = Path.Combine(Path.GetTempPath(), "pty-again-" + Guid.NewGuid().ToString("N"));
        var radio = new RadioService();
        radio.Connect(mock: true);
        await using var share = new CatSerialShare(radio)
        {
            OpenPort = serial => { serial.DtrEnable = false; serial.RtsEnable = false; serial.Open(); },
        };
        using (var gone = new PtyPair(folder))
            Assert.Empty(share.Start([gone.Left]));
        // The pair is gone: its port is closed and let go.
        Assert.True(SpinWait.SpinUntil(() => share.OpenPorts.Count == 0, 5000));

        using var pty = new PtyPair(folder);
        Assert.Empty(share.Start([pty.Left]));
        using var program = CatLine.Serial(pty.Right);
        Assert.Equal("ID0800;", program.Ask("ID;"));
        await share.StopAsync();
        radio.Disconnect();
    }
}
