/*
 * Sends WSPR reports through a route that maps wsprnet.org to a local stub server. The test checks
 * how many reports the uploader counts as accepted.
 */
using FT710Remote.Stubs;
using FT710Remote.Tests.Logbook;
using FT710Remote.Wspr;

namespace FT710Remote.Tests.Wspr;

public sealed class WsprNetUploadTests
{
    [Fact]
    public async Task EachDecodeIsReportedAndAQuietSlotReportsStatus()
    {
        using var wsprnet = new WsprNetServer();
        using var uploader = new WsprNetUploader(new StandInRoute(new() { ["wsprnet.org"] = wsprnet.BaseAddress }));
        // A fixed UTC slot start keeps the reports the same on every run.
        var slot = new DateTime(2025, 3, 12, 14, 22, 0, DateTimeKind.Utc);
        var decodes = new[]
        {
            new WsprDecode(slot, -21, 0.3, 14_097_052, 0, "K1JT", "FN20", 37),
            new WsprDecode(slot, -8, -0.5, 14_097_061, 1, "DL1ABC", "JO62", 23),
        };

        // Each decode becomes one report, so two decodes count 2.
        Assert.Equal(2, await uploader.UploadAsync("G4XYZ", "IO91", 14_095_600, 20, 37, slot, decodes, default));
        // A slot with no decodes still sends one status report.
        Assert.Equal(1, await uploader.UploadAsync("G4XYZ", "IO91", 14_095_600, 20, 37, slot.AddMinutes(2), [], default));
        // A report the site can't take (no receiver grid) is not counted.
        Assert.Equal(0, await uploader.UploadAsync("G4XYZ", "", 14_095_600, 20, 37, slot, decodes[..1], default));
    }
}
