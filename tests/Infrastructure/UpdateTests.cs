/*
 * Points the update URL at a local update server and the skip record at a temporary file. It then
 * checks offering, skipping and hash-checked downloading, and that the dev-build flag stops both.
 * The URL variable is cleared at the end.
 */
using FT710Remote.Infrastructure;
using FT710Remote.Stubs;

namespace FT710Remote.Tests.Infrastructure;

public class UpdateTests
{
    [Fact]
    public async Task ANewerReleaseIsOfferedUnlessSkippedAndDownloadedOnlyWhenItsHashMatches()
    {
        var folder = Directory.CreateTempSubdirectory("updates").FullName;
        using var server = new UpdateServer();
        Environment.SetEnvironmentVariable("CONSOLE710_UPDATE_URL", server.BaseAddress.ToString());
        UpdateService.SkipPath = Path.Combine(folder, "skipped-version.txt");

        var offer = await UpdateService.CheckAsync(isDevBuild: false);
        Assert.Equal("99.1.0", offer!.Version);
        // A skipped version disappears from later checks unless ignoreSkipped is set.
        UpdateService.Skip(offer.Version);
        Assert.Null(await UpdateService.CheckAsync(isDevBuild: false));
        Assert.Equal(offer, await UpdateService.CheckAsync(isDevBuild: false, ignoreSkipped: true));

        // The download returns the installer's path only after its hash matches the offer.
        var installer = await UpdateService.DownloadAsync(offer, null, default, isDevBuild: false);
        Assert.StartsWith("Stand-in installer", File.ReadAllText(installer!));
        File.Delete(installer!);
        // When the offered SHA-256 doesn't match, the result is null and no installer file is left
        // behind.
        Assert.Null(await UpdateService.DownloadAsync(offer with { Sha256 = new string('0', 64) }, null, default, isDevBuild: false));
        Assert.False(File.Exists(installer));

        // This project's own build is a Dev build: no offer and no download, whatever the server has.
        Assert.True(BuildFlavor.IsDevBuild(null, typeof(UpdateService).Assembly.GetName().Name));
        Assert.Null(await UpdateService.CheckAsync(isDevBuild: true, ignoreSkipped: true));
        Assert.Null(await UpdateService.DownloadAsync(offer, null, default, isDevBuild: true));
        Environment.SetEnvironmentVariable("CONSOLE710_UPDATE_URL", null);
        Directory.Delete(folder, true);
    }
}
