using System.Net.Sockets;
using System.Text;
using FT710Remote.Cluster;
using FT710Remote.Stubs;

namespace FT710Remote.Tests.Cluster;

public sealed class DxClusterTests
{
    [Fact]
    public async Task LogsInKeepsMarkedSpotsTunesAndReconnectsAfterTheNodeDrops()
    {
        var node = new DxClusterServer();
        int port = node.Port;
        Environment.SetEnvironmentVariable("CONSOLE710_CLUSTER_URL", $"telnet://127.0.0.1:{port}");
        DxClusterViewModel.ReconnectDelay = TimeSpan.FromMilliseconds(200);
        DxSpot? tuned = null;
        // Made off xunit's context, whose posts may run out of order: spots then arrive in order, as
        // on the UI thread.
        var cluster = await Task.Run(() => new DxClusterViewModel(() => "m0tst", call => call == "JA1ABC", spot => tuned = spot));
        try
        {
            // The history asked for after login, marked against the log.
            await Until(() => cluster.Spots.Count == 3);
            Assert.True(cluster.IsConnected);
            Assert.All(cluster.Spots, s => Assert.True(s.Historic));
            Assert.Equal(new[] { true, false, false }, cluster.Spots.Select(s => s.InLog));
            Assert.Equal(("JA1ABC", 14_025_000L, "DL1XYZ"), (cluster.Spots[0].DxCall, cluster.Spots[0].FrequencyHz, cluster.Spots[0].Spotter));

            // Another operator's post arrives live, on top.
            await PostAsync(port, "G4XYZ", "DX 14074.0 K1ABC FT8 -10dB");
            await Until(() => cluster.Spots[0].DxCall == "K1ABC");
            Assert.Equal(("G4XYZ", false, false, "DATA"), (cluster.Spots[0].Spotter, cluster.Spots[0].Historic, cluster.Spots[0].InLog, cluster.Spots[0].Mode));

            cluster.TuneCommand.Execute(cluster.Spots[0]);
            Assert.Equal("K1ABC", tuned?.DxCall);

            // The node goes away and comes back: the cluster logs in again by itself.
            node.Dispose();
            await Until(() => !cluster.IsConnected);
            node = new DxClusterServer(port);
            await Until(() => cluster.IsConnected);
            await PostAsync(port, "G4XYZ", "DX 3525.0 OH2ABC");
            await Until(() => cluster.Spots[0].DxCall == "OH2ABC");
            // The history sent again after the new login adds no second copy of any spot.
            Assert.Equal(5, cluster.Spots.Count);
        }
        finally
        {
            cluster.Shutdown();
            node.Dispose();
        }
    }

    /// <summary>Logs in to the node as another operator and posts one line.</summary>
    private static async Task PostAsync(int port, string call, string line)
    {
        using var client = new TcpClient();
        await client.ConnectAsync("127.0.0.1", port);
        var stream = client.GetStream();
        var seen = new StringBuilder();
        var buffer = new byte[1024];
        while (!seen.ToString().EndsWith("login: "))
            seen.Append(Encoding.ASCII.GetString(buffer, 0, await stream.ReadAsync(buffer)));
        await stream.WriteAsync(Encoding.ASCII.GetBytes($"{call}\r\n{line}\r\nBYE\r\n"));
        while (await stream.ReadAsync(buffer) > 0) { }
    }

    private static async Task Until(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out");
            await Task.Delay(20);
        }
    }
}
