/*
 * Points the usage URL at a local upload server and sends one report, with a provider returning
 * connected, transmitting and remote. A dev build sends nothing, and the stored JSON carries the
 * three flags plus final.
 */
using System.Text.Json;
using FT710Remote.Infrastructure;
using FT710Remote.Stubs;

namespace FT710Remote.Tests.Infrastructure;

public class UsageReporterTests
{
    [Fact]
    public async Task TheReportCarriesTheConnectedTransmitAndRemoteFlagsAndADevBuildSendsNone()
    {
        using var server = new UploadServer();
        Environment.SetEnvironmentVariable("CONSOLE710_USAGE_URL", new Uri(server.BaseAddress, "usage").ToString());
        // The tuple order is connected, transmitting, remote.
        var usage = new UsageReporter(() => (true, false, true));

        // A dev build returns false and stores nothing on the server.
        Assert.False(await usage.SendAsync(true, isDevBuild: true));
        Assert.Empty(server.Stored);
        Assert.True(await usage.SendAsync(true, isDevBuild: false));

        var sent = JsonDocument.Parse(File.ReadAllText(server.Stored.Single())).RootElement;
        Assert.Equal((true, false, true, true), (sent.GetProperty("connected").GetBoolean(), sent.GetProperty("transmitting").GetBoolean(),
            sent.GetProperty("remote").GetBoolean(), sent.GetProperty("final").GetBoolean()));
        Environment.SetEnvironmentVariable("CONSOLE710_USAGE_URL", null);
    }
}
