using FT710Remote.Infrastructure;

namespace FT710Remote.Tests.Infrastructure;

// The watchdog's hang record needs a WPF Dispatcher to ping, and WPF's WindowsBase is not in the
// Linux runtime; StartupTrace has no other way in to it, so only the marks are run here.
public class StartupTraceTests
{
    [Fact]
    public void EachStartupStepIsMarkedWithItsTimeAndMemoryAfterTheHeader()
    {
        var folder = Directory.CreateTempSubdirectory("startup").FullName;
        StartupTrace.LogPath = Path.Combine(folder, "startup.log");

        StartupTrace.Begin();
        StartupTrace.Mark("session recorder");
        StartupTrace.Mark("creating main window");

        var lines = File.ReadAllLines(StartupTrace.LogPath);
        Assert.StartsWith("710 Console ", lines[0]);
        Assert.StartsWith("OS ", lines[1]);
        Assert.Matches(@"^ *\d+ ms +\d+ MB  session recorder$", lines[2]);
        Assert.Matches(@"^ *\d+ ms +\d+ MB  creating main window$", lines[3]);
        Directory.Delete(folder, true);
    }
}
