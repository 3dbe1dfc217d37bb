using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace FT710Remote.Wspr;

/// <summary>
/// Where other stations <b>heard us</b>: the recent WSPR log for our callsign,
/// from a public spot database. Only ever our own call, matched exactly with a
/// whitelisted character set - never interpolated or free text.
/// </summary>
public sealed class WsprSpotFeed : IDisposable
{
    internal const string Endpoint = "https://db1.wspr.live/";
    private readonly HttpClient _http;

    public WsprSpotFeed(HttpMessageHandler? handler = null)
    {
        // A caller-supplied handler replaces the default one; the client owns it and disposes it
        // in Dispose. The pooled lifetime makes DNS changes take effect on long-running sessions.
        _http = new(handler ?? new SocketsHttpHandler
            { PooledConnectionLifetime = TimeSpan.FromMinutes(10) })
        { Timeout = TimeSpan.FromSeconds(20) };

        // Identify ourselves honestly.
        string ver = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0";
        _http.DefaultRequestHeaders.UserAgent.ParseAdd($"710Console/{ver} (+https://station-app.example)");
    }

    /// <summary>
    /// Callsigns are A-Z digits and '/' only - otherwise we never send a request.
    /// </summary>
    internal static bool IsSafeCall(string call) =>
        call.Length is > 2 and <= 12 && call.All(c => char.IsAsciiLetterUpper(c) || char.IsAsciiDigit(c) || c == '/');

    /// <summary>The query we send: our callsign is sent quoted, after the safety check.</summary>
    internal static string Query(string call, int hours) =>
        "SELECT time, rx_sign, rx_loc, rx_lat, rx_lon, frequency, snr, distance, power FROM wspr.rx " +
        $"WHERE tx_sign = '{call}' AND time > subtractHours(now(), {hours}) ORDER BY time DESC LIMIT 2000 FORMAT JSONEachRow";

    /// <summary>Fetch our recent spots. Throws on network or server failure.</summary>
    public async Task<(IReadOnlyList<WsprSpot> Spots, DateTimeOffset? Fetched)> FetchAsync(
        string callsign, int hours, CancellationToken cancellationToken)
    {
        // A null callsign becomes empty and fails the check below, so no request is sent;
        // lowercase input is upper-cased first, so " k1abc " passes as "K1ABC".
        string call = (callsign ?? "").Trim().ToUpperInvariant();
        if (!IsSafeCall(call)) throw new ArgumentException("Enter your callsign first.");

        // Hours is clamped to 1..72 before it enters the query, so the window is always an integer
        // in that range; 0 becomes 1 and 500 becomes 72.
        string sql = Query(call, Math.Clamp(hours, 1, 72));
        // The whole SQL text is percent-encoded into one query parameter; spaces, quotes and '>'
        // would otherwise break the URL.
        string url = Endpoint + "?query=" + Uri.EscapeDataString(sql);

        using var response = await _http.GetAsync(url, cancellationToken);
        // A non-success status throws here, before the body is read, so callers never parse an
        // error page as spots.
        response.EnsureSuccessStatusCode();

        string body = await response.Content.ReadAsStringAsync(cancellationToken);
        // Fetched is the server's Date header, or null when the response has none.
        return (Parse(body), response.Headers.Date);
    }

    /// <summary>Parse the newline-delimited-JSON body. Tolerant: a malformed line is skipped, not fatal.</summary>
    internal static IReadOnlyList<WsprSpot> Parse(string body)
    {
        List<WsprSpot> spots = new();
        // Splitting on '\n' with TrimEntries also strips a trailing '\r' and skips blank lines, so
        // an empty body gives an empty list.
        foreach (string line in body.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            try
            {
                // Each line is a separate JSON object; one bad row drops only that spot.
                using var doc = JsonDocument.Parse(line);
                var r = doc.RootElement;
                spots.Add(new WsprSpot(
                    TimeUtc: DateTime.SpecifyKind(
                        DateTime.ParseExact(r.GetProperty("time").GetString()!, "yyyy-MM-dd HH:mm:ss",
                            System.Globalization.CultureInfo.InvariantCulture), DateTimeKind.Utc),
                    Receiver: r.GetProperty("rx_sign").GetString() ?? "",
                    ReceiverLocator: r.GetProperty("rx_loc").GetString() ?? "",
                    Latitude: r.GetProperty("rx_lat").GetDouble(),
                    Longitude: r.GetProperty("rx_lon").GetDouble(),
                    FrequencyHz: r.GetProperty("frequency").GetInt64(),
                    Snr: r.GetProperty("snr").GetInt32(),
                    DistanceKm: r.GetProperty("distance").GetInt32(),
                    PowerDbm: r.GetProperty("power").GetInt32()));
            }
            catch (Exception ex) when (ex is JsonException or KeyNotFoundException or FormatException or InvalidOperationException) { }
        }
        return spots;
    }

    public void Dispose() => _http.Dispose();
}
