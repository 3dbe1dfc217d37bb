/*
 * Tests how RadioService connects: to the simulated radio with its polling and shutdown, to a
 * serial port that needs a second baud rate, and to a port where another Yaesu model answers. The
 * constructor overloads take a transport factory, called with port and baud, and a portDiscovery
 * that returns no ports here.
 */
using FT710Remote.Cat;
using FT710Remote.Radio;

namespace FT710Remote.Tests.Radio;

public class RadioConnectionTests
{
    [Fact]
    public void SimulatedRadioConnectsPollsMetersAndDisconnects()
    {
        var radio = new RadioService();
        var states = new List<RadioState>();
        // StateChanged handlers receive RadioState snapshots, and the list keeps all of them for
        // the checks below.
        radio.StateChanged += states.Add;

        var state = radio.Connect(mock: true);
        var simulated = radio.MockForTesting!;

        Assert.True(state.Connected, state.LastError);
        Assert.Equal(("FT-710", "0800", "MOCK"), (state.Model, state.RadioId, state.Port));
        Assert.Equal((14_195_000L, 14_210_000L, "USB"), (state.VfoA, state.VfoB, state.Mode));
        // The receive defaults: RF gain fully open, squelch open, the knob on RF.
        Assert.Equal((255d, 0d, 0), (state.Controls["rf_gain"], state.Controls["squelch"], state.RfSqlVr));
        // The poll thread keeps the S meter moving, and each subscriber gets its own copy.
        Assert.True(SpinWait.SpinUntil(() => states.ToArray().Select(s => s.SMeter).Distinct().Count() > 2, 5000));
        Assert.NotSame(radio.State, states[^1]);

        radio.Disconnect();
        Assert.False(radio.State.Connected);
        // The poll thread has stopped: the radio hears nothing more.
        var heard = simulated.CommandLog.Count;
        // Gives a poll thread that is still running 600 ms to send something.
        Thread.Sleep(600);
        Assert.Equal(heard, simulated.CommandLog.Count);
    }

    [Fact]
    public void SerialPortIsProbedAtTheNextRateWhenTheFirstAnswersGarbage()
    {
        var opened = new List<int>();
        var radio = new RadioService((port, baud) =>
        {
            opened.Add(baud);
            // Only 19200 baud yields a working radio that answers ID 0800. Every other rate opens
            // a GarbledLine.
            return baud == 19200 ? new MockTransport("0800") : new GarbledLine();
        }, portDiscovery: () => []);

        var state = radio.Connect("COM7", baud: 38400);

        Assert.True(state.Connected, state.LastError);
        // Probing starts at the requested 38400 and moves on to 19200 after the garbage reply.
        Assert.Equal([38400, 19200], opened);
        Assert.Equal(("COM7", 19200), (state.Port, state.Baud));
        radio.Disconnect();
    }

    [Fact]
    public void AnotherYaesuOnThePortIsNamedAndRefused()
    {
        var identified = new List<(string Port, string Model)>();
        // Every port answers ID 0761, which the service names as an FTDX10.
        var radio = new RadioService((_, _) => new MockTransport("0761"), portDiscovery: () => []);
        radio.RadioIdentified += (port, model) => identified.Add((port, model));

        var state = radio.Connect("COM7");

        Assert.False(state.Connected);
        Assert.Contains("COM7 is connected to an FTDX10, not the FT-710", state.LastError);
        Assert.Equal([("COM7", "FTDX10")], identified);
    }

    /// <summary>A serial line at the wrong rate: every reply arrives as noise.</summary>
    private sealed class GarbledLine : ITransport
    {
        public bool IsOpen { get; private set; }
        public bool SupportsCwKeying => false;
        public void Open() => IsOpen = true;
        public void Close() => IsOpen = false;
        public void Dispose() => Close();
        public void SetCwKey(bool down) { }
        /// <summary>
        /// Returns the same unreadable reply to every command, whatever the timeout.
        /// </summary>
        public string Command(string cmd, bool expectReply = true, int timeoutMs = 600) => "\u00f8\u00e0?;";
    }
}
