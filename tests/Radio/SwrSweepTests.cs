using FT710Remote.Cat;
using FT710Remote.Radio;
using FT710Remote.Stubs.Radio;

namespace FT710Remote.Tests.Radio;

public sealed class SwrSweepTests : IDisposable
{
    // Short points: the stand-in's meters answer at once.
    private static readonly SwrSweepTiming Quick = new(5, 2, 5);
    private RadioService? _radio;

    // An antenna resonant at 14.175 MHz, 2:1 over 100 kHz; the sweep's points sit 20 kHz apart
    // from 60 kHz below to 60 kHz above it. The radio's ATU is in line.
    private (SwrSweep Sweep, MockTransport Radio) Connect()
    {
        var mock = new MockTransport();
        mock.Open();
        mock.Command("AC001;", false);
        var meters = new MeteredRadio(mock, 14_175_000, 100_000);
        _radio = new RadioService(mockTransportFactory: () => meters);
        Assert.True(_radio.Connect(mock: true).Connected);
        return (new SwrSweep(_radio), meters.Radio);
    }

    public void Dispose() => _radio?.Disconnect();

    [Theory]
    // The method goes by name: theory data of the program's own enums is not discovered now that
    // the program is an executable.
    [InlineData(nameof(SwrSweepMethod.KeyPerPoint), 7)]
    [InlineData(nameof(SwrSweepMethod.ContinuousTx), 1)]
    public async Task SweepFindsTheResonanceAndRestoresTheRadio(string methodName, int keyDowns)
    {
        var method = Enum.Parse<SwrSweepMethod>(methodName);
        var (sweep, radio) = Connect();
        var reported = new ProgressLog<SwrPoint>();

        var result = await sweep.RunAsync("20 m", 14_115_000, 14_235_000, 20_000, 10, reported,
            CancellationToken.None, method, Quick);

        Assert.Null(result.Error);
        Assert.Equal(7, result.Points.Count);
        Assert.Equal(result.Points, reported.Items);
        Assert.Equal(14_175_000, result.Best!.Hz);
        Assert.Equal((14_135_000L, 14_215_000L), result.TwoToOneRange);
        Assert.Equal(keyDowns, radio.CommandLog.Count(c => c == "TX1;"));
        Assert.Contains("AC000;", radio.CommandLog);
        // Transmit released; frequency, mode, power and ATU as they were.
        Assert.Equal("TX0;", radio.Command("TX;"));
        Assert.Equal("FA014195000;", radio.Command("FA;"));
        Assert.Equal("MD02;", radio.Command("MD0;"));
        Assert.Equal("PC050;", radio.Command("PC;"));
        Assert.Equal("AC001;", radio.Command("AC;"));
    }

    [Fact]
    public async Task CancellingStopsTheSweepAndReleasesTransmit()
    {
        var (sweep, radio) = Connect();
        using var cancel = new CancellationTokenSource();

        var result = await sweep.RunAsync("20 m", 14_115_000, 14_235_000, 20_000, 10,
            new ProgressLog<SwrPoint>(_ => cancel.Cancel()), cancel.Token, SwrSweepMethod.ContinuousTx, Quick);

        Assert.Equal("Sweep stopped.", result.Error);
        Assert.Single(result.Points);
        Assert.Equal("TX0;", radio.Command("TX;"));
    }
}
