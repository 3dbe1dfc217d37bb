/*
 * Drives the OmniRig-style rig object end to end. A mock RadioService sits behind a CatTcpServer
 * on a free port, an OmniRigBridge connects to that port, and OmniRigX.Rig1 reads and writes
 * through it. The tests poll with SpinWait because rig properties change as the bridge's polls
 * come back. The last test swaps the server for a listener that never replies.
 */
using FT710Remote.Cat;
using FT710Remote.OmniRig;
using FT710Remote.Radio;
using System.Net;
using System.Net.Sockets;

namespace FT710Remote.Tests.Cat;

public class OmniRigBridgeTests
{
    [Fact]
    public async Task TheOmniRigObjectReadsAndWritesTheRadioThroughTheRawCatServer()
    {
        var radio = new RadioService();
        radio.Connect(mock: true);
        await using var server = new CatTcpServer(radio);
        await server.StartAsync(CatLine.FreePort());
        using var bridge = new OmniRigBridge(server.Port);
        var rig = new OmniRigX(bridge).Rig1;

        // Status turns Online once the bridge reaches the radio through the server, and the next
        // assertion compares against the mock's starting values.
        Assert.True(SpinWait.SpinUntil(() => rig.Status == RigStatus.Online, 5000));
        Assert.Equal((14_195_000, 14_210_000, RigParam.SsbU, RigParam.VfoAA), (rig.FreqA, rig.FreqB, rig.Mode, rig.Vfo));
        Assert.True(rig.IsParamWriteable(RigParam.CwU));

        rig.FreqA = 7_074_000;
        rig.Mode = RigParam.CwU;
        // Writes travel asynchronously, so wait until the polled Freq and Mode echo them, then
        // confirm CW and 7,074,000 Hz on the radio itself.
        Assert.True(SpinWait.SpinUntil(() => (rig.Freq, rig.Mode) == (7_074_000, RigParam.CwU), 5000));
        Assert.Equal(("CW", 7_074_000L), (radio.State.Mode, radio.State.VfoA));
        radio.Disconnect();
    }

    [Fact]
    public async Task TheBridgeReadsFtAsTheTransmitVfo()
    {
        var radio = new RadioService();
        radio.Connect(mock: true);
        radio.SetActiveVfo('b');
        await using var server = new CatTcpServer(radio);
        await server.StartAsync(CatLine.FreePort());
        using var bridge = new OmniRigBridge(server.Port);
        var rig = new OmniRigX(bridge).Rig1;

        // VFO B receives and transmits: no split.
        Assert.True(SpinWait.SpinUntil(() => rig.Status == RigStatus.Online && (rig.Vfo, rig.Split) == (RigParam.VfoBB, RigParam.SplitOff), 5000),
            $"{rig.Vfo} {rig.Split}");
        radio.SetSplit(true);
        // Turning split on at the radio reaches the rig only by polling: receive stays on B while
        // transmit, read from FT, becomes A.
        Assert.True(SpinWait.SpinUntil(() => (rig.Vfo, rig.Split) == (RigParam.VfoBA, RigParam.SplitOn), 5000), $"{rig.Vfo} {rig.Split}");
        radio.Disconnect();
    }

    [Fact]
    public void ClosingDuringACustomCommandThatGetsNoReplyLeavesTheProgramRunning()
    {
        // A CAT port that accepts and never answers: the custom command waits its second, then a poll.
        var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        var bridge = new OmniRigBridge(((IPEndPoint)silent.LocalEndpoint).Port);
        using var socket = silent.AcceptSocket();
        byte[]? reply = null;
        bridge.SendCustom("XX;"u8.ToArray(), 5, ";", (_, r) => reply = r);
        var seen = new byte[256];
        var text = "";
        while (!text.Contains("XX;")) text += System.Text.Encoding.ASCII.GetString(seen, 0, socket.Receive(seen));

        bridge.Dispose();
        // The worker is still busy past the two seconds that Dispose waits, and then ends.
        Assert.True(SpinWait.SpinUntil(() => reply is not null, 3000));
        Thread.Sleep(1500);
        // After the extra wait the process is still running, and the callback got an empty array
        // as its no-answer reply.
        Assert.Empty(reply!);
        silent.Stop();
    }
}
