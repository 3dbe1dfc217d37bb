/*
 * Checks how the OmniRig server host picks its port: a saved raw TCP port, an explicit -port
 * argument over it, and the default port when the settings file cannot be parsed.
 */
using FT710Remote.Cat;
using FT710Remote.OmniRig;

namespace FT710Remote.Tests.Cat;

public class CatShareSettingsTests
{
    [Fact]
    public void TheOmniRigServerTakesTheSavedRawPortUnlessGivenOneAndTheDefaultOnABadFile()
    {
        var folder = Directory.CreateTempSubdirectory("cat-share").FullName;
        // The settings path is pointed at this test's temporary folder, so the save and the reads
        // below touch only that file.
        CatShareSettings.SettingsPath = Path.Combine(folder, "cat-share.json");

        new CatShareSettings { Enabled = true, RawTcpPort = 5533 }.Save();
        Assert.Equal(5533, OmniRigServerHost.PortFrom(["-omnirig-server"]));
        Assert.Equal(6000, OmniRigServerHost.PortFrom(["-omnirig-server", "-port", "6000"]));

        File.WriteAllText(CatShareSettings.SettingsPath, "{ not json");
        Assert.Equal(CatShareSettings.DefaultRawPort, OmniRigServerHost.PortFrom(["-omnirig-server"]));
        Directory.Delete(folder, true);
    }
}
