/*
 * Runs the tune carrier against a `MeteredRadio`, which wraps a mock transport and answers meter
 * reads from a resonance and width given per test. Each test connects through `Connect`, keeping
 * the service so `Dispose` can disconnect it. It then drives `TuneCarrier` or PTT directly and
 * checks the reports, the result text and the mode, power and transmit state read back over CAT
 * afterwards.
 */
using FT710Remote.Cat;
using FT710Remote.Radio;
using FT710Remote.Stubs.Radio;

namespace FT710Remote.Tests.Radio;

public sealed class TuneCarrierTests : IDisposable
{
    private RadioService? _radio;

    // The simulated radio sits on 14.195 MHz.
    private (RadioService Service, MockTransport Radio) Connect(long resonantHz)
    {
        // The 200,000 passed here is the width; the resonance comes from each test.
        var meters = new MeteredRadio(new MockTransport(), resonantHz, 200_000);
        _radio = new RadioService(mockTransportFactory: () => meters);
        Assert.True(_radio.Connect(mock: true).Connected);
        return (_radio, meters.Radio);
    }

    public void Dispose() => _radio?.Disconnect();

    [Fact]
    public async Task TheSimulatedRadioIsRefusedUnlessAllowed()
    {
        var (service, radio) = Connect(14_195_000);

        // `AllowMock` is left unset, so the run must be refused before any key-down reaches the
        // command log.
        var result = await new TuneCarrier(service).RunAsync(
            TimeSpan.FromMilliseconds(500), 20, true, null, CancellationToken.None);

        Assert.False(result.Completed);
        Assert.Equal("Connect the radio first.", result.Message);
        Assert.DoesNotContain("TX1;", radio.CommandLog);
    }

    [Fact]
    public async Task CarrierReportsTheMetersAndRestoresModeAndPower()
    {
        var (service, radio) = Connect(14_195_000);
        var reports = new ProgressLog<TuneCarrierProgress>();

        // `AllowMock` lets the carrier run on the mock radio. The 20 passed to `RunAsync` matches
        // the 19–21 W band each report is checked against below.
        var result = await new TuneCarrier(service) { AllowMock = true }.RunAsync(
            TimeSpan.FromMilliseconds(700), 20, true, reports, CancellationToken.None);

        Assert.True(result.Completed, result.Message);
        Assert.NotEmpty(reports.Items);
        Assert.All(reports.Items, p =>
        {
            Assert.InRange(p.Watts, 19, 21);
            Assert.InRange(p.Swr, 1.0, 1.1);
        });
        // The log holds `MD03;` because the carrier switched mode while keyed. The reads that
        // follow show mode `MD02;` and power `PC050;` were put back and transmit released.
        Assert.Contains("MD03;", radio.CommandLog);
        Assert.Equal("TX0;", radio.Command("TX;"));
        Assert.Equal("MD02;", radio.Command("MD0;"));
        Assert.Equal("PC050;", radio.Command("PC;"));
    }

    [Fact]
    public void WhileTransmittingThePollReadsPowerAlcAndSwr()
    {
        var (service, _) = Connect(14_195_000);

        service.SetPtt(true);
        // The meters are read in turn, power, ALC, SWR; the SWR meter fills only past the ALC.
        Assert.True(SpinWait.SpinUntil(() => service.State is { PoMeter: not null, AlcMeter: not null, SwrMeter: not null }, 5000));
        service.SetPtt(false);
    }

    [Fact]
    public async Task HighSwrStopsTheCarrier()
    {
        // With resonance at 7.1 MHz while the radio sits on 14.195 MHz, the SWR is far out. The 5
        // s run is expected to stop in under 2 s.
        var (service, radio) = Connect(7_100_000);

        var result = await new TuneCarrier(service) { AllowMock = true }.RunAsync(
            TimeSpan.FromSeconds(5), 20, true, null, CancellationToken.None);

        Assert.False(result.Completed);
        Assert.StartsWith("Tune stopped: SWR", result.Message);
        Assert.True(result.Keyed < TimeSpan.FromSeconds(2));
        Assert.Equal("TX0;", radio.Command("TX;"));
    }
}
