/*
 * Round-trips logbook entries and the draft through a JSON file in a temporary folder. It applies
 * edits through the logbook view model, finds worked-before contacts by station key, and exports
 * and imports ADIF, including a Latin-1 file.
 */
using System.Text;
using FT710Remote.Logbook;
using FT710Remote.Radio;
using FT710Remote.ViewModels;

namespace FT710Remote.Tests.Logbook;

public sealed class LogStoreTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("logbook").FullName;
    private string LogPath => Path.Combine(_folder, "logbook.json");
    private static readonly DateTime At = new(2025, 3, 14, 12, 30, 15, DateTimeKind.Utc);

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public void ALoggedQsoAndTheDraftSurviveARestart()
    {
        var qso = new LogEntry(At, "G4ABC", 14_025_000, "CW", "599", "579", "first QSO");
        var store = new LogStore(LogPath);
        store.Save([qso]);
        store.SaveDraft(new LogDraft("JA1ABC", "59", "57", "calling CQ"));

        var restarted = new LogStore(LogPath);
        Assert.Equal([qso], restarted.Load());
        Assert.Equal(new LogDraft("JA1ABC", "59", "57", "calling CQ"), restarted.LoadDraft());
        // A store with no saved draft gives the default: an empty call, both reports 59, and no
        // notes.
        Assert.Equal(new LogDraft("", "59", "59", ""), new LogStore(Path.Combine(_folder, "other.json")).LoadDraft());
    }

    [Fact]
    public void AnEditReDerivesTheCountryAndPlaceAndADeleteIsWritten()
    {
        var home = MaidenheadLocator.ToCoordinates("FN31");
        var keep = new LogEntry(At, "G4ABC", 14_025_000, "CW", "599", "599", "", Country: "England", Grid: "JO01");
        var drop = keep with { Call = "F5XYZ", Utc = At.AddMinutes(5) };

        // Changing the call and clearing the grid re-derives the country and an approximate
        // position from the call. Here that gives Germany at latitude 51.0.
        var recalled = LogbookViewModel.ApplyEdit(keep, QsoEdit.From(keep) with { Call = "dl1abc", Grid = "" }, null, home, "W1AW", out _)!;
        Assert.Equal(("DL1ABC", "Fed. Rep. of Germany", 51.0, true), (recalled.Call, recalled.Country, recalled.Lat, recalled.LocationApprox));
        var regridded = LogbookViewModel.ApplyEdit(recalled, QsoEdit.From(recalled) with { Grid = "jn58" }, null, home, "W1AW", out _)!;
        // A grid sets the position to the centre of its square. For JN58 that is 48.5 north and
        // 11.0 east, and the approximate flag is cleared.
        Assert.Equal(("JN58", 48.5, 11.0, null), (regridded.Grid, regridded.Lat, regridded.Lon, regridded.LocationApprox));
        // The distance is measured from the FN31 home square, which gives 6311 km.
        Assert.Equal(6311, regridded.DistanceKm!.Value, 0);

        // An unreadable grid makes the edit return null, with the reason given through the out
        // value.
        Assert.Null(LogbookViewModel.ApplyEdit(keep, QsoEdit.From(keep) with { Grid = "ZZ99" }, null, home, "W1AW", out var problem));
        Assert.StartsWith("The grid should be a locator", problem);

        var store = new LogStore(LogPath);
        store.Save([regridded, drop]);
        // A delete is done by saving the filtered list, and the reload shows only the edited
        // contact.
        store.Save(store.Load().Where(q => q.Call != "F5XYZ"));
        Assert.Equal([regridded], new LogStore(LogPath).Load());
    }

    [Fact]
    public void WorkedBeforeFindsEveryPortableFormOfAStation()
    {
        LogEntry[] log = [new(At, "G4ABC", 7_020_000, "CW", "599", "599", ""), new(At.AddDays(1), "EA8/G4ABC/P", 14_200_000, "USB", "59", "59", ""),
                          new(At.AddDays(2), "G4ABD", 14_200_000, "USB", "59", "59", "")];
        new LogStore(LogPath).Save(log);

        var history = new LogStore(LogPath).Load()
            .Where(q => LogbookViewModel.StationKey(q.Call) == LogbookViewModel.StationKey("g4abc/m")).ToList();
        Assert.Equal(["G4ABC", "EA8/G4ABC/P"], history.Select(q => q.Call));
        // 7.020 MHz falls in 40m and 14.2 MHz in 20m.
        Assert.Equal(["40m", "20m"], history.Select(q => LogbookViewModel.BandLabel(q.FrequencyHz)));
    }

    [Fact]
    public void AdifExportImportsBackWithoutDuplicatesAndLatin1FilesAreRead()
    {
        var qso = new LogEntry(At, "JA1ABC", 14_074_000, "DATA-U", "-10", "-12", "FT8", Name: "Taro");
        var exported = Path.Combine(_folder, "export.adi");
        // The file is written with a UTF-8 byte order mark, which ReadAdifText must handle.
        File.WriteAllText(exported, LogStore.Adif([qso]), new UTF8Encoding(true));

        var parsed = LogStore.ParseAdif(LogbookViewModel.ReadAdifText(exported));
        // Unreadable counts the records that could not be parsed.
        Assert.Equal(0, parsed.Unreadable);
        Assert.Equal((qso.Call, qso.Utc, qso.FrequencyHz, qso.Mode, "Taro"), (parsed.Entries[0].Call, parsed.Entries[0].Utc, parsed.Entries[0].FrequencyHz, parsed.Entries[0].Mode, parsed.Entries[0].Name));
        // The same call, minute and band counts as already logged, whatever the seconds.
        Assert.Equal(LogStore.DuplicateKey(qso), LogStore.DuplicateKey(parsed.Entries[0] with { Utc = At.AddSeconds(30) }));
        // A contact reloaded without its optional reports and notes still exports.
        Assert.Contains("<RST_SENT:0><RST_RCVD:0>", LogStore.AdifRecord(qso with { Sent = null, Received = null, Notes = null }));

        var latin1 = Path.Combine(_folder, "latin1.adi");
        // Jürgen is six characters and six bytes in Latin-1, matching the NAME length. The name
        // must still come back intact through ReadAdifText.
        File.WriteAllBytes(latin1, Encoding.Latin1.GetBytes("<CALL:5>DL1AB<QSO_DATE:8>20250314<TIME_ON:4>1230<FREQ:5>7.020<MODE:2>CW<NAME:6>Jürgen<EOR>"));
        Assert.Equal("Jürgen", LogStore.ParseAdif(LogbookViewModel.ReadAdifText(latin1)).Entries[0].Name);
    }
}
