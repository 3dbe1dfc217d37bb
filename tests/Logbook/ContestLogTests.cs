/*
 * The first test saves a contest and marks it active, writes its log, then checks serials,
 * cut-number formatting, dupes, zones and moving files aside on delete. The second builds Cabrillo
 * text from the same entries and checks its header and QSO lines.
 */
using FT710Remote.Logbook;
using FT710Remote.Radio;

namespace FT710Remote.Tests.Logbook;

public sealed class ContestLogTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("contest-logs").FullName;
    private static readonly DateTime At = new(2025, 11, 29, 12, 30, 0, DateTimeKind.Utc);
    private static readonly LogEntry[] Log =
    [
        new(At, "JA1ABC", 14_025_000, "CW", "599", "599", "", ContestId: "CQ WW DX", Stx: 1, StxString: "001", SrxString: "25"),
        new(At.AddMinutes(1), "W6ABC", 7_025_000, "CW", "599", "599", "", ContestId: "CQ WW DX", Stx: 90, StxString: "090", SrxString: "03"),
    ];

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public void AContestLogCountsSerialsFindsDupesAndIsMovedAsideOnDelete()
    {
        new ContestLogInfo("CQ WW DX", CutNumbers: true, CreatedUtc: At).Save(_folder);
        ContestLogInfo.SaveActive(_folder, "CQ WW DX");
        var contest = ContestLogInfo.LoadAll(_folder).Single(c => c.Name == ContestLogInfo.LoadActive(_folder));
        new LogStore(contest.LogPath(_folder)).Save(Log);
        var entries = new LogStore(contest.LogPath(_folder)).Load();

        // The next serial is one above the highest sent serial, so 90 becomes 91.
        Assert.Equal(91, contest.NextSerial(entries));
        // With CutNumbers the CW form replaces 0 with T and 9 with N, so 91 is sent as TN1.
        Assert.Equal(("091", "TN1"), (contest.Nr(91), contest.Nr(91, forCw: true)));
        // Calls match without regard to case. 14.025 and 14.030 MHz share a band, and CW-R counts
        // with CW.
        Assert.Same(entries[0], contest.Dupe(entries, "ja1abc", 14_030_000, "CW-R"));
        // The same call on another band in another mode is no dupe.
        Assert.Null(contest.Dupe(entries, "JA1ABC", 14_230_000, "USB"));
        // CQ WW sends the CQ zone, IARU the ITU zone, both from cty.dat.
        Assert.Equal((25, 45), PrefixLocator.Zones("JA1ABC"));

        ContestLogInfo.SaveActive(_folder, "");
        // Saving an empty name clears the active contest.
        Assert.Equal("", ContestLogInfo.LoadActive(_folder));
        contest.Delete(_folder);
        Assert.Empty(ContestLogInfo.LoadAll(_folder));
        // Delete moves two files, starting with the contest name's slug, into a deleted folder
        // instead of removing them.
        Assert.Equal(2, Directory.GetFiles(Path.Combine(_folder, "deleted"), "cq-ww-dx-*").Length);
    }

    [Fact]
    public void CabrilloExportHasTheHeaderAndOneLinePerQso()
    {
        // For this name and this all-CW log the suggested id is CQ-WW-CW. The call and grid come
        // out upper-cased in the header.
        var details = new CabrilloDetails(Cabrillo.SuggestContestId("CQ WW DX", Log), "g4tst", Grid: "io91wm");

        // The entries are passed in reverse, yet the QSO lines come out in time order.
        var text = Cabrillo.Build(details, Log.Reverse());

        Assert.StartsWith("START-OF-LOG: 3.0\r\nCREATED-BY: 710 Console\r\nCONTEST: CQ-WW-CW\r\nCALLSIGN: G4TST\r\n", text);
        Assert.Contains("GRID-LOCATOR: IO91WM\r\nOPERATORS: G4TST\r\n", text);
        Assert.EndsWith(
            "QSO: 14025 CW 2025-11-29 1230 G4TST         599 001    JA1ABC        599 25\r\n" +
            "QSO:  7025 CW 2025-11-29 1231 G4TST         599 090    W6ABC         599 03\r\n" +
            "END-OF-LOG:\r\n", text);
    }
}
