/*
 * Runs ScopeDiagnostics.RunAsync on three radios at once and checks what it reports for each. A
 * radio on a real-looking port whose scope streams gets SC00 and is healthy. A mock-connected demo
 * radio gets SC10. A radio whose scope reader is unplugged gets SC01, is unhealthy, and is sent to
 * a driver reinstall. The Radio helper builds each service around the scope reader it is given.
 */
using FT710Remote.Cat;
using FT710Remote.Radio;
using FT710Remote.Scope;
using FT710Remote.Stubs.Scope;

namespace FT710Remote.Tests.Scope;

public class ScopeDiagnosticsTests
{
    /// <summary>
    /// The second transport factory is null and the scope factory returns the supplied reader. The
    /// other factories give fresh MockTransports.
    /// </summary>
    private static RadioService Radio(SimulatedScopeReader reader) =>
        new((_, _) => new MockTransport(), null, () => new MockTransport(), () => [], () => reader, () => true);

    [Fact]
    public async Task TheScopeCheckNamesFlowingFramesTheDemoAndAMissingDriver()
    {
        var reader = new SimulatedScopeReader(14_074_000, 100_000, 14_074_000, TimeSpan.FromMilliseconds(10));
        var unplugged = new SimulatedScopeReader(14_074_000, 100_000, 14_074_000, TimeSpan.FromMilliseconds(10)) { Plugged = false };
        var streaming = Radio(reader);
        // The demo radio shares the streaming radio's reader, but connects with mock: true instead
        // of a port.
        var demo = Radio(reader);
        var silent = Radio(unplugged);
        streaming.Connect("COM7");
        demo.Connect(mock: true);
        silent.Connect("COM8");

        // Task.WhenAll returns results in argument order, so results[0..2] are streaming, demo and
        // silent.
        var results = await Task.WhenAll(
            ScopeDiagnostics.RunAsync(streaming), ScopeDiagnostics.RunAsync(demo), ScopeDiagnostics.RunAsync(silent));

        Assert.Equal(("SC00", true, ScopeFix.None), (results[0].Code, results[0].Healthy, results[0].Fix));
        Assert.Contains("running=True", results[0].Report);
        Assert.Equal(("SC10", ScopeFix.None), (results[1].Code, results[1].Fix));
        // Here no FTDI library loads, so a scope that sends nothing is sent to the driver install.
        Assert.Equal(("SC01", false, ScopeFix.ReinstallDrivers), (results[2].Code, results[2].Healthy, results[2].Fix));
        streaming.Disconnect();
        silent.Disconnect();
    }
}
