using System.Text.Json;
using FT710Remote.Logbook;
using FT710Remote.Stubs;

namespace FT710Remote.Tests.Logbook;

public sealed class QrzLookupTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("qrz").FullName;
    private readonly QrzXmlServer _qrz = new();
    private readonly HamQthServer _hamQth = new();
    private readonly GeocoderServer _geocoder = new();
    /// <summary>
    /// These are the shared QRZ credentials. The HamQTH test adds its own login to this instance,
    /// which xUnit builds afresh for each test.
    /// </summary>
    private readonly LogbookSettings _settings = new() { QrzUsername = "G4TST", QrzPassword = "pass123" };

    public QrzLookupTests() => QrzLookupService.CachePath = Path.Combine(_folder, "qrz-cache.json");

    public void Dispose()
    {
        _qrz.Dispose();
        _hamQth.Dispose();
        _geocoder.Dispose();
        Environment.SetEnvironmentVariable("CONSOLE710_GEOCODER_URL", null);
        Directory.Delete(_folder, recursive: true);
    }

    private QrzLookupService Service(LogbookSettings settings) => new(() => settings, new StandInRoute(new()
    {
        ["xmldata.qrz.com"] = _qrz.BaseAddress,
        ["www.hamqth.com"] = _hamQth.BaseAddress,
    }));

    [Fact]
    public async Task ALookupLogsInAndLogsInAgainWhenTheSessionTimesOut()
    {
        var service = Service(_settings);

        // The call sign is given in lower case and the lookup still finds the station.
        var found = await service.LookupAsync("g4abc");
        Assert.Equal(QrzOutcome.Found, found.Outcome);
        Assert.Equal(("Alan Baker", "Canterbury", "Kent", "England", "223", "JO01mg", 51.28, "Full"),
            (found.Record!.Name, found.Record.Qth, found.Record.Region, found.Record.Country, found.Record.Dxcc, found.Record.Grid, found.Record.Lat, found.Record.LicenceClass));

        _qrz.ExpireSessions();
        // useCache: false forces a trip to the server after the sessions expire. The login count
        // of 2 shows that the service logged in again rather than failing.
        Assert.Equal(QrzOutcome.Found, (await service.LookupAsync("G4ABC", useCache: false)).Outcome);
        Assert.Equal(2, _qrz.Logins);

        Assert.Equal(QrzOutcome.NotFound, (await service.LookupAsync("ZZ9ZZZ")).Outcome);
    }

    [Fact]
    public async Task AWrongPasswordIsReported()
    {
        var result = await Service(new LogbookSettings { QrzUsername = "G4TST", QrzPassword = "wrong" }).LookupAsync("G4ABC");

        Assert.Equal(QrzOutcome.AuthFailed, result.Outcome);
        Assert.Equal("QRZ rejected the username or password. Check them in Logbook settings.", result.Message);
    }

    [Fact]
    public async Task AFoundStationIsCachedForThirtyDays()
    {
        var record = (await Service(_settings).LookupAsync("G4ABC")).Record!;

        // A restart without an account still answers from the cache.
        var cached = await Service(new LogbookSettings()).LookupAsync("G4ABC");
        Assert.Equal((QrzOutcome.Found, "From the local cache.", "Alan Baker"), (cached.Outcome, cached.Message, cached.Record!.Name));

        // Rewrites the cache with the same record aged 31 days. Because that is past the
        // thirty-day limit and there is no account, the lookup gives NoAccount instead of the
        // cached answer.
        File.WriteAllText(QrzLookupService.CachePath, JsonSerializer.Serialize(
            new Dictionary<string, QrzRecord> { ["G4ABC"] = record with { FetchedUtc = DateTime.UtcNow.AddDays(-31) } }));
        Assert.Equal(QrzOutcome.NoAccount, (await Service(new LogbookSettings()).LookupAsync("G4ABC")).Outcome);
    }

    [Fact]
    public async Task WithoutAGridTheStationIsPlacedFromHamQthOrElseItsTown()
    {
        Environment.SetEnvironmentVariable("CONSOLE710_GEOCODER_URL", _geocoder.BaseAddress.ToString());
        _settings.HamQthUsername = "G4TST";
        _settings.HamQthPassword = "hampass";
        var service = Service(_settings);

        var fromHamQth = await service.LookupAsync("JH1ABC");
        Assert.Equal("Found on QRZ; location from HamQTH.", fromHamQth.Message);
        Assert.Equal(("HamQTH", 35.61, 140.12, false), (fromHamQth.Record!.LocationSource, fromHamQth.Record.Lat, fromHamQth.Record.Lon, fromHamQth.Record.Approximate));

        var fromTown = (await service.LookupAsync("VK2XYZ")).Record!;
        // VK2XYZ is placed from its town, so the position is marked approximate at Town precision
        // and the record gains the four-character grid QF34.
        Assert.Equal((-35.12, 147.37, true, PlacePrecision.Town, "QF34"),
            (fromTown.Lat, fromTown.Lon, fromTown.Approximate, fromTown.ApproxFrom, fromTown.Grid));
    }
}
