using System.Net.Http;
using System.Net.Http.Json;

namespace FT710Remote.Infrastructure;

/// <summary>
/// Tells the usage endpoint that the program is running and in what state: radio connected,
/// transmitting, remote in use. Nothing else is sent: a random id for this run (not for the
/// computer), the version and whether this is the last report of the run. Two minutes after
/// start, then hourly, and once more at shutdown. Dev builds report nothing.
/// </summary>
public sealed class UsageReporter
{
    /// <summary>The usage host is not in the program; CONSOLE710_USAGE_URL names it.</summary>
    private const string DefaultEndpoint = "https://usage.example/usage";

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };
    private static readonly string Run = Guid.NewGuid().ToString("N");

    private readonly Func<(bool Connected, bool Transmitting, bool Remote)> _state;
    private readonly Timer _timer;

    public UsageReporter(Func<(bool Connected, bool Transmitting, bool Remote)> state)
    {
        _state = state;
        _timer = new Timer(_ => _ = SendAsync(false), null, TimeSpan.FromMinutes(2), TimeSpan.FromHours(1));
    }

    private static Uri Endpoint => new(Environment.GetEnvironmentVariable("CONSOLE710_USAGE_URL") ?? DefaultEndpoint);

    public Task SendAsync(bool final) => SendAsync(final, BuildFlavor.IsDev);

    /// <summary>True when the report was taken; a failed one is not retried, the next replaces it.</summary>
    internal async Task<bool> SendAsync(bool final, bool isDevBuild)
    {
        if (isDevBuild)
        {
            return false;
        }
        if (final)
        {
            _timer.Dispose();
        }
        var (connected, transmitting, remote) = _state();
        try
        {
            using var response = await Http.PostAsJsonAsync(Endpoint, new
            {
                run = Run,
                version = UpdateService.CurrentVersion.ToString(3),
                connected,
                transmitting,
                remote,
                final,
            });
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return false;
        }
    }
}
