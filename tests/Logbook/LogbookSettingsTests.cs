/*
 * Checks that LogbookSettings round-trips through its JSON file and falls back to defaults when
 * the file can't be read. The constructor points the static SettingsPath into a fresh temporary
 * folder before the test, and Dispose deletes that folder, so the test reads and writes only its
 * own file.
 */
using FT710Remote.Logbook;

namespace FT710Remote.Tests.Logbook;

public sealed class LogbookSettingsTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("logbook-settings").FullName;

    public LogbookSettingsTests() => LogbookSettings.SettingsPath = Path.Combine(_folder, "logbook-settings.json");

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public void SettingsAreSavedAndLoadedAndABadFileGivesTheDefaults()
    {
        new LogbookSettings
        {
            QrzUsername = "G4TST", QrzPassword = "pass123", QrzLogbookKey = "A1B2-C3D4-E5F6-0718", UploadToQrz = true,
            MyCall = "G4TST", MyGrid = "IO91wm", Cabrillo = new CabrilloDetails(Callsign: "G4TST", Power: "LOW"),
        }.Save();

        var loaded = LogbookSettings.Load();
        // HasQrzAccount is never assigned here, so its true value comes from the other saved
        // fields.
        Assert.Equal(("G4TST", "pass123", "A1B2-C3D4-E5F6-0718", true, true), (loaded.QrzUsername, loaded.QrzPassword, loaded.QrzLogbookKey, loaded.UploadToQrz, loaded.HasQrzAccount));
        Assert.Equal(new CabrilloDetails(Callsign: "G4TST", Power: "LOW"), loaded.Cabrillo);
        // Without typed coordinates the station sits at the centre of its grid square.
        Assert.Equal(MaidenheadLocator.ToCoordinates("IO91wm"), loaded.MyLocation);

        File.WriteAllText(LogbookSettings.SettingsPath, "{ not json");
        // Each Load call rereads the broken file. The expected defaults are an empty MyCall,
        // AutoLookup on and no QRZ account.
        Assert.Equal(("", true, false), (LogbookSettings.Load().MyCall, LogbookSettings.Load().AutoLookup, LogbookSettings.Load().HasQrzAccount));
    }
}
