/*
 * Speaks Hamlib's rigctl text protocol to a mock radio over TCP. Frequency, mode and PTT are read
 * and set, and dump_state and chk_vfo answer. q ends the session, and that client's PTT is dropped
 * with it.
 */
using FT710Remote.Cat;
using FT710Remote.Radio;

namespace FT710Remote.Tests.Cat;

public class RigctlTcpServerTests
{
    [Fact]
    public async Task HamlibCommandsReadAndSetTheRadioAndQuitReleasesPtt()
    {
        var radio = new RadioService();
        radio.Connect(mock: true);
        await using var server = new RigctlTcpServer(radio);
        await server.StartAsync(CatLine.FreePort());
        using var hamlib = CatLine.Tcp(server.Port);

        Assert.Equal("14195000\n", hamlib.Ask("f\n", "\n"));
        Assert.Equal("RPRT 0\n", hamlib.Ask("F 14074000\n", "\n"));
        Assert.Equal("14074000\n", hamlib.Ask("f\n", "\n"));
        Assert.Equal("RPRT 0\n", hamlib.Ask("M CW 500\n", "\n"));
        // A mode read answers two lines, the mode and a passband of 0, so it is read up to "\n0\n"
        // rather than the first newline.
        Assert.Equal("CW\n0\n", hamlib.Ask("m\n", "\n0\n"));
        Assert.Equal("RPRT 0\n", hamlib.Ask("M USB 2400\n", "\n"));
        Assert.Equal("USB\n0\n", hamlib.Ask("m\n", "\n0\n"));
        Assert.Equal("0\n", hamlib.Ask("t\n", "\n"));
        Assert.Equal("RPRT 0\n", hamlib.Ask("T 1\n", "\n"));
        Assert.Equal("1\n", hamlib.Ask("t\n", "\n"));
        Assert.Contains("ptt_type=1\n", hamlib.Ask("\\dump_state\n", "done\n"));
        Assert.Equal("CHKVFO 0\n", hamlib.Ask("\\chk_vfo\n", "\n"));

        // q closes the connection, and the client's PTT goes with it.
        Assert.Equal("", hamlib.Ask("q\n"));
        Assert.True(SpinWait.SpinUntil(() => !radio.State.Ptt, 3000));
        // The mock's command log shows the release reached the radio as TX0;.
        Assert.Contains("TX0;", radio.MockForTesting!.CommandLog);
        radio.Disconnect();
    }
}
