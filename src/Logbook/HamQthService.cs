using System;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace FT710Remote.Logbook;

/// <summary>A station record from HamQTH's XML callbook.</summary>
public sealed record HamQthRecord(
    string Call, string Name, string? Qth, string? Country, string? Grid,
    double? Lat, double? Lon)
{
}

/// <summary>
/// HamQTH callbook lookup. Free account; the API is a REST "XML" service: a
/// username/password login hands back a session id, which every lookup then
/// rides on until it expires (an "expired session" error tells us to
/// re-login). Unknown callsigns come back as an error reply, not a fault.
/// A single gate serializes the requests.
/// </summary>
public sealed class HamQthService
{
    private const string Endpoint = "https://www.hamqth.com/xml.php";
    private readonly HttpClient _http;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly Func<LogbookSettings> _settings;

    private string? _session;          // null until login and after an expiry
    private string? _sessionUser;      // the account the session was opened for

    public HamQthService(Func<LogbookSettings> settings) : this(settings, transport: null) { }

    /// <summary>Tests hand in a handler that sends the requests to a stand-in.</summary>
    internal HamQthService(Func<LogbookSettings> settings, HttpMessageHandler? transport)
    {
        _settings = settings;
        _http = transport is null ? new HttpClient() : new HttpClient(transport);
        _http.Timeout = TimeSpan.FromSeconds(10);
    }

    /// <summary>Why the last lookup failed (e.g. a wrong password), or null.
    /// Drives the settings page's status line; network hiccups don't set it.</summary>
    public string? LastProblem { get; private set; }

    /// <summary>Resolve a callsign via the callbook, or null on a miss / no
    /// account / network failure.</summary>
    public async Task<HamQthRecord?> LookupAsync(string call, CancellationToken cancel)
    {
        var settings = _settings();
        // Without both credentials no request is made, and LastProblem is left as it was.
        if (settings.HamQthUsername.Length == 0 || settings.HamQthPassword.Length == 0)
            return null;

        // One request at a time, so concurrent lookups share one login and cannot overwrite
        // _session mid-flight.
        await _gate.WaitAsync(cancel);
        try
        {
            for (var attempt = 0; attempt < 2; attempt++)   // second pass after a session expiry
            {
                // A session opened for another account is not reused. Changing the username in
                // settings forces a fresh login even while the old session still works.
                if (_session is null || _sessionUser != settings.HamQthUsername)
                {
                    var login = await GetAsync(
                        $"{Endpoint}?u={Uri.EscapeDataString(settings.HamQthUsername)}" +
                        $"&p={Uri.EscapeDataString(settings.HamQthPassword)}", cancel);
                    _session = Text(login, "session_id");
                    if (_session is null)
                    {
                        // A wrong password is worth telling the user rather than
                        // leaving the lookup silently dead.
                        var loginError = Text(login, "error");
                        // Only a password-related login error sets LastProblem. Any other login
                        // failure clears it, so the status line never shows a stale message.
                        LastProblem = loginError?.Contains("password", StringComparison.OrdinalIgnoreCase) == true
                            ? "HamQTH rejected the username or password - check them in LOG > Settings."
                            : null;
                        return null;
                    }
                    _sessionUser = settings.HamQthUsername;
                    LastProblem = null;
                }

                var reply = await GetAsync(
                    $"{Endpoint}?id={Uri.EscapeDataString(_session)}" +
                    $"&callsign={Uri.EscapeDataString(call)}&prg=710Console", cancel);

                var error = Text(reply, "error");
                // Any error mentioning "Session" is taken as an expiry: the session is dropped so
                // the next pass logs in again. Only two passes run, so a second expiry ends in the
                // null after the loop.
                if (error?.Contains("Session", StringComparison.OrdinalIgnoreCase) == true)
                {
                    _session = null;               // expired - log in again and retry once
                    continue;
                }
                if (error is not null) return null;          // not found

                return new HamQthRecord(
                    Call: Text(reply, "callsign") ?? call,
                    Name: Text(reply, "adr_name") ?? Text(reply, "nick"),
                    Qth: Text(reply, "qth"),
                    Country: Text(reply, "country"),
                    Grid: Text(reply, "grid"),
                    Lat: Number("latitude"),
                    Lon: Number("longitude"));

                // Coordinates are parsed with the invariant culture because the reply uses '.'
                // decimals. A missing or unparsable value becomes null rather than failing the
                // record.
                double? Number(string name) =>
                    double.TryParse(Text(reply, name), System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : null;
            }
            return null;
        }
        catch (Exception ex) when (ex is HttpRequestException or System.Xml.XmlException
            || ex is TaskCanceledException && !cancel.IsCancellationRequested)
        {
            return null;
        }
        finally { _gate.Release(); }
    }

    private async Task<XElement?> GetAsync(string url, CancellationToken cancel)
    {
        var xml = await _http.GetStringAsync(url, cancel);
        return XDocument.Parse(xml).Root;     // children of <HamQTH>, namespace-free
    }

    private static string? Text(XElement? root, string name)
    {
        // Matching on the local name alone finds the element at any depth, whether or not it sits
        // in a namespace. Whitespace-only values count as absent.
        var value = root?.Descendants()
            .FirstOrDefault(e => e.Name.LocalName == name)?.Value.Trim();
        return string.IsNullOrEmpty(value) ? null : value;
    }
}
