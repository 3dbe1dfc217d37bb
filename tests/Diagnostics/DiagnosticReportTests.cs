/*
 * Builds diagnostic snapshots by hand, runs the report service into a temporary folder and opens
 * the resulting zip. It checks which entries the zip holds, what each section says, and that
 * identifiers and the profile folder are replaced before anything is written. The second test
 * points HOME elsewhere, which is why the class belongs to a collection that never runs in
 * parallel.
 */
using System.IO.Compression;
using FT710Remote.Cat;
using FT710Remote.Diagnostics;

namespace FT710Remote.Tests.Diagnostics;

/// <summary>Tests that point the profile folder (HOME) elsewhere, run alone.</summary>
[CollectionDefinition("Profile folder", DisableParallelization = true)]
public class ProfileFolderCollection;

/// <summary>
/// Sharing this collection keeps other tests from reading HOME while it is pointed at another
/// folder.
/// </summary>
[Collection("Profile folder")]
public class DiagnosticReportTests
{
    /// <summary>
    /// This endpoint-style identifier must reach the zip only as its hash.
    /// </summary>
    private const string Microphone = "{0.0.1.00000000}.{5f1c2a0e-9b7d-4c3e-8a41-2d6f0b9e7c11}";

    [Fact]
    public async Task TheSnapshotIsWrittenToAZipSectionBySectionWithItsLogTailsAndNoIdentifiers()
    {
        var folder = Directory.CreateTempSubdirectory("diagnostics").FullName;
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var log = Path.Combine(folder, "cat.log");
        // The file holds 500 filler characters, a line naming the real profile path, and a CAT
        // line. With a tail of 200 only the end of the filler survives, which is why the check
        // below expects "xx" before the kept lines.
        File.WriteAllText(log, new string('x', 500) + $"\nopened {Path.Combine(profile, "AppData", "cat.log")}\nFA014074000;\n");
        var now = DateTimeOffset.UtcNow;
        var snapshot = new DiagnosticSnapshot(
            new RadioDiagnosticState(true, "FT-710", "COM5", 38400, "COM5", 38400, "Connected", now, null, 0, false, "USB", 14_074_000, 1),
            new AudioDiagnosticState(null, null, Microphone, null, null, null, null, true, false, false, 120, 96000, 0, 0, false, "OK", "OK", "running", "idle", ["rx started", "radio RX resolved to Microphone (USB) | " + Microphone]),
            new ScopeDiagnosticState(true, "60 ms", 900, now, 16.5, 14_000_000, 14_100_000, 14_050_000, 100_000, false, "WPF fallback", "Not active", "", "11_0", "", "Peak", 60, true),
            new RemoteDiagnosticState(false, "Local", "Local", false, false, false, false, null, "", "", "", false, "Not streaming", "", 0, null),
            new Dictionary<string, object> { ["CatPort"] = "COM5", ["MicrophoneEndpointHash"] = DiagnosticRedactor.HashIdentifier(Microphone)! },
            [new DiagnosticLogSource("cat.log", log, 200), new DiagnosticLogSource("crash.log", Path.Combine(folder, "crash.log"))])
        {
            // Only the Hamlib fields differ from the inactive state. They feed the timing line
            // checked below.
            CatShare = CatShareDiagnosticState.Inactive with { HamlibPort = 4532, HamlibState = "Listening", HamlibConnectedClients = 1 },
            Display = DisplayDiagnosticState.Unavailable("no window"),
        };

        var result = await new DiagnosticReportService().CreateAsync(snapshot, folder);

        // The unavailable display gives the one warning, yet it still gets its own display.json
        // entry.
        Assert.Equal(["DISPLAY: data unavailable"], result.Warnings);
        using var zip = ZipFile.OpenRead(result.ZipPath);
        // Reads a whole entry as text; a missing entry throws rather than returning empty.
        string Entry(string name) => new StreamReader(zip.GetEntry(name)!.Open()).ReadToEnd();
        // crash.log names a file that was never written, so it gets no logs/ entry, only a "not
        // present" line in report.txt.
        Assert.Equal(["audio.json", "cat-share-timing.log", "display.json", "logs/cat.log", "radio.json", "remote.json", "report.txt", "scope.json", "settings.json"],
            zip.Entries.Select(e => e.FullName).Order());
        Assert.Contains("\"Model\": \"FT-710\"", Entry("radio.json"));
        Assert.Contains("Hamlib NET rigctl: Listening; port 4532; clients 1", Entry("cat-share-timing.log"));
        var hash = DiagnosticRedactor.HashIdentifier(Microphone)!;
        // The raw identifier must not survive in any section that carried it, including the audio
        // event text.
        Assert.DoesNotContain("5f1c2a0e", Entry("audio.json") + Entry("settings.json") + Entry("report.txt"));
        Assert.Contains($"\"MicrophoneId\": \"{hash}\"", Entry("audio.json"));
        Assert.Contains($"radio RX resolved to Microphone (USB) | {hash}", Entry("audio.json"));
        // The profile prefix inside the log tail is rewritten as %USERPROFILE%, while the rest of
        // the line is kept.
        Assert.EndsWith($"xx\nopened {Path.Combine("%USERPROFILE%", "AppData", "cat.log")}\nFA014074000;\n", Entry("logs/cat.log"));
        var report = Entry("report.txt");
        Assert.Contains("==== CAT SHARE / HAMLIB TIMING ====", report);
        Assert.Contains("cat.log: 200 of ", report);
        Assert.Contains("crash.log: not present", report);
        Directory.Delete(folder, true);
    }

    [Fact]
    public async Task AProfileFolderThatJsonWouldEscapeIsReplacedInWhatIsWritten()
    {
        var folder = Directory.CreateTempSubdirectory("diagnostics").FullName;
        // The profile folder is HOME here: a backslash, a letter beyond ASCII and an apostrophe.
        var home = Environment.GetEnvironmentVariable("HOME");
        // On Unix the UserProfile folder follows HOME. This name mixes a backslash, a letter
        // beyond ASCII and an apostrophe, which JSON output can escape, and it must still be found
        // and replaced.
        Environment.SetEnvironmentVariable("HOME", Directory.CreateDirectory(Path.Combine(folder, @"Users\Jörg O'Neil")).FullName);
        try
        {
            var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            var snapshot = new DiagnosticSnapshot(
                new RadioDiagnosticState(false, "FT-710", "COM5", 38400, null, null, "Disconnected", null, null, 0, false, "USB", null, null),
                new AudioDiagnosticState(null, null, null, null, null, null, null, false, false, false, 0, 0, 0, 0, false, "", "", "", "", []),
                new ScopeDiagnosticState(false, "", 0, DateTimeOffset.UtcNow, 0, 0, 0, 0, 0, false, "WPF fallback", "Not active", "", "11_0", "", "Peak", 60, true),
                new RemoteDiagnosticState(false, "Local", "Local", false, false, false, false, null, "", "", "", false, "Not streaming", "", 0, null),
                new Dictionary<string, object> { ["RecordingsFolder"] = Path.Combine(profile, "Recordings") }, []);

            var result = await new DiagnosticReportService().CreateAsync(snapshot, folder);

            using var zip = ZipFile.OpenRead(result.ZipPath);
            string Entry(string name) => new StreamReader(zip.GetEntry(name)!.Open()).ReadToEnd();
            // The path under the profile comes out as %USERPROFILE% followed by a forward slash.
            Assert.Contains("\"RecordingsFolder\": \"%USERPROFILE%/Recordings\"", Entry("settings.json"));
            // No piece of the profile name may be left in either section.
            Assert.DoesNotContain("Neil", Entry("settings.json") + Entry("report.txt"));
        }
        finally
        {
            // Restored in finally, so later tests see the original HOME even when an assertion
            // fails.
            Environment.SetEnvironmentVariable("HOME", home);
            Directory.Delete(folder, true);
        }
    }
}
