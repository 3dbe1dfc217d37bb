/*
 * Exercises QrzLogbookUploader against a local QrzLogbookServer, with StandInRoute sending
 * requests for logbook.qrz.com to that server's address. Each uploader reads its settings through
 * a delegate, so a test can build one uploader per key. The tests cover a first insert, a
 * duplicate, a key check, a refused key, and the wording QRZ uses to refuse accounts without the
 * XML subscription.
 */
using FT710Remote.Logbook;
using FT710Remote.Radio;
using FT710Remote.Stubs;

namespace FT710Remote.Tests.Logbook;

public sealed class QrzLogbookUploadTests : IDisposable
{
    private readonly QrzLogbookServer _server = new();

    public void Dispose() => _server.Dispose();

    private QrzLogbookUploader Uploader(LogbookSettings settings) =>
        new(() => settings, new StandInRoute(new() { ["logbook.qrz.com"] = _server.BaseAddress }));

    [Fact]
    public async Task AQsoIsInsertedOnceAndTheKeyIsChecked()
    {
        var settings = new LogbookSettings { MyCall = "G4TST", QrzLogbookKey = "A1B2-C3D4-E5F6-0718" };
        var qso = new LogEntry(new DateTime(2025, 3, 14, 12, 30, 0, DateTimeKind.Utc), "JA1ABC", 14_025_000, "CW", "599", "599", "");
        var uploader = Uploader(settings);

        var sent = await uploader.InsertAsync(qso);
        Assert.Equal(QrzUploadOutcome.Sent, sent.Outcome);
        Assert.NotNull(sent.LogId);
        // A second insert of the same contact 20 seconds later comes back as AlreadyThere rather
        // than as a new entry.
        Assert.Equal(QrzUploadOutcome.AlreadyThere, (await uploader.InsertAsync(qso with { Utc = qso.Utc.AddSeconds(20) })).Outcome);
        // TestAsync reports the logbook count, which is one after the single accepted insert.
        Assert.Equal("Key accepted for G4TST (1 QSOs in the logbook).", await uploader.TestAsync(settings));

        var badKey = new LogbookSettings { QrzLogbookKey = "0000-0000-0000-0000" };
        var refused = await Uploader(badKey).InsertAsync(qso);
        Assert.Equal(QrzUploadOutcome.Rejected, refused.Outcome);
        Assert.StartsWith("QRZ didn't accept the Logbook API key (invalid api key)", refused.Message);
        Assert.Equal("QRZ refused the key: invalid api key", await Uploader(badKey).TestAsync(badKey));
    }

    [Fact]
    public void QrzsRefusalForAccountsWithoutTheXmlSubscriptionIsRecognised() =>
        Assert.True(QrzLogbookUploader.IsSubscriptionRefusal(
            "Logbook API currently only available to QRZ XML subscribers (or higher)."));
}
