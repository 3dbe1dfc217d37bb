using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Xml.Linq;

namespace FT710Remote.Logbook;

/// <summary>
/// Callsign lookup against QRZ.com's XML subscription, used to pre-fill the QSO window
/// so station details don't have to be typed by hand.
/// </summary>
/// <remarks>
/// <para>
/// Lookups are cached on disk for a limited time, so a callsign already looked up
/// recently is answered locally.
/// </para>
/// <para>
/// Runs on its own short-timeout <see cref="HttpClient"/>, so an interactive lookup
/// never waits behind other network traffic.
/// </para>
/// </remarks>
public sealed class QrzLookupService
{
    private const string Endpoint = "https://xmldata.qrz.com/xml/current/";
    private readonly Func<LogbookSettings> _settings;
    private readonly HamQthService _hamQth;

    // Only successful lookups are cached; a callsign that wasn't found is asked about again.
    private static readonly TimeSpan CacheLifetime = TimeSpan.FromDays(30);
    internal static string CachePath { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "FT710Remote", "qrz-cache.json");

    // HttpClient's default 100s timeout is far too long for an interactive lookup.
    private readonly HttpClient _http;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private Dictionary<string, QrzRecord> _cache;
    private string? _sessionKey;
    private string? _sessionUser;

    public QrzLookupService(Func<LogbookSettings> settings)
        : this(settings, transport: null)
    {
    }

    /// <summary>Tests hand in a handler that sends QRZ's and HamQTH's requests to stand-ins.</summary>
    internal QrzLookupService(Func<LogbookSettings> settings, HttpMessageHandler? transport)
    {
        _settings = settings;
        _http = transport is null ? new HttpClient() : new HttpClient(transport);
        _http.Timeout = TimeSpan.FromSeconds(12);
        _hamQth = new HamQthService(settings, transport);
        _cache = LoadCache();
    }

    /// <summary>Callsigns never contain spaces or punctuation; rejecting anything else locally
    /// keeps garbage from costing a round trip.</summary>
    public static bool IsPlausibleCall(string? call)
    {
        string s = (call ?? "").Trim();
        return s.Length is >= 3 and <= 20
            && s.All(c => char.IsAsciiLetterOrDigit(c) || c == '/')
            && s.Any(char.IsAsciiLetter)
            && s.Any(char.IsAsciiDigit);
    }

    /// <summary>What we already know, if anything - no network traffic, no delay.</summary>
    public QrzRecord? Cached(string call)
    {
        lock (_cache)
        {
            // An expired entry is treated as a miss but stays in the dictionary and on disk until
            // a fresh lookup for the same key overwrites it.
            return _cache.TryGetValue(Key(call), out QrzRecord? hit) && DateTime.UtcNow - hit.FetchedUtc < CacheLifetime
                ? PlacedAtNationCentre(hit) ? Unplaced(hit) : hit
                : null;
        }
    }

    /// <summary>An estimate placed from the region alone, where no region was named and the country
    /// is one of the geocoder's nations - i.e. a pin at the middle of the country, which says nothing
    /// about where the station is.</summary>
    internal static bool PlacedAtNationCentre(QrzRecord r) =>
        r.Approximate && r.ApproxFrom == PlacePrecision.Region
            && string.IsNullOrWhiteSpace(r.Region)
            && r.Country is not null
            && PlaceGeocoder.Nations.Contains(r.Country.Trim());

    /// <summary>The same record with its location removed.</summary>
    internal static QrzRecord Unplaced(QrzRecord r) =>
        r with { Lat = null, Lon = null, Grid = null, Approximate = false, ApproxFrom = null };

    /// <summary>
    /// Look a station up on QRZ. Tries the cache first unless <paramref name="useCache"/>
    /// is false (the "refresh" path).
    /// </summary>
    public async Task<QrzLookupResult> LookupAsync(string? call, bool useCache = true,
        CancellationToken cancel = default)
    {
        call = (call ?? "").Trim().ToUpperInvariant();
        if (!IsPlausibleCall(call))
            return new QrzLookupResult(QrzOutcome.InvalidCall, null, "That doesn't look like a callsign.");

        // The cache check runs before the settings check, so stations already cached are still
        // answered when no QRZ account is configured.
        if (useCache && Cached(call) is { } hit)
        {
            // A cached record without coordinates and no location attempt yet gets one now;
            // if that placed the station, the improved record is cached.
            if (hit.Location is null && !hit.Approximate && hit.LocationSource is null)
            {
                // WithLocationAsync returns the same instance when nothing placed the station, so
                // the reference comparison skips a needless cache write and file rewrite.
                QrzRecord more = await WithLocationAsync(hit, cancel);
                if (!ReferenceEquals(more, hit)) Store(more);
                hit = more;
            }
            return new QrzLookupResult(QrzOutcome.Found, hit, hit.Approximate
                ? "From the local cache. Location estimated from the "
                  + (hit.ApproxFrom == PlacePrecision.Region ? "state/province." : "town.")
                : "From the local cache.");
        }

        LogbookSettings s = _settings();
        if (!s.HasQrzAccount)
            return new QrzLookupResult(QrzOutcome.NoAccount, null,
                "Add your QRZ username and password in Logbook settings to look callsigns up.");

        await _gate.WaitAsync(cancel);
        try
        {
            // One retry: the XML API expires sessions on its own schedule and a stale
            // key looks identical to a bad one until you ask again.
            for (int attempt = 0; attempt < 2; attempt++)
            {
                // A changed username in settings forces a new login even while the old key is
                // still valid, so lookups never run under the previous account.
                if (_sessionKey is null || _sessionUser != s.QrzUsername)
                {
                    QrzLookupResult? login = await LoginAsync(s, cancel);
                    if (login is not null) return login;
                }

                // The session key is non-null here, because LoginAsync returns a result whenever
                // no key was obtained, and that result ends the lookup.
                string url = $"{Endpoint}?s={Uri.EscapeDataString(_sessionKey!)};callsign={Uri.EscapeDataString(call)}";
                XElement? session, rec;
                // The catch below accepts TaskCanceledException only when the caller did not
                // cancel, so an HttpClient timeout reads as offline, while a user cancel reaches
                // the OperationCanceledException rethrow.
                try { (session, rec) = await GetAsync(url, cancel); }
                catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException) && !cancel.IsCancellationRequested)
                { return new QrzLookupResult(QrzOutcome.Offline, null, "Couldn't reach QRZ - check the internet connection."); }

                string? err = Text(session, "Error");
                if (err is not null &&
                    (err.Contains("Session Timeout", StringComparison.OrdinalIgnoreCase) ||
                     err.Contains("Invalid session key", StringComparison.OrdinalIgnoreCase)))
                { _sessionKey = null; continue; }   // re-login and retry once

                if (err is not null && err.StartsWith("Not found", StringComparison.OrdinalIgnoreCase))
                    return new QrzLookupResult(QrzOutcome.NotFound, null, call + " isn't on QRZ.");

                // Errors other than a dead session or "Not found" only end the lookup when no
                // Callsign element came back; a record that arrives alongside an error is still
                // used.
                if (rec is null)
                    return new QrzLookupResult(QrzOutcome.Error, null, err ?? "QRZ returned no record.");

                QrzRecord record = await WithLocationAsync(Parse(rec, Text(session, "Message")), cancel);
                Store(record);

                // HamQTH reported a problem and nothing placed the station: say why.
                string? hamIssue = _hamQth.LastProblem;
                if (hamIssue is not null && record.LocationSource is null)
                    return new QrzLookupResult(QrzOutcome.Found, record,
                        "Found on QRZ. " + hamIssue);

                return new QrzLookupResult(QrzOutcome.Found, record,
                    record.LocationSource == "HamQTH" ? "Found on QRZ; location from HamQTH."
                    : record.Approximate
                        ? record.ApproxFrom == PlacePrecision.Region
                            ? "Location estimated from the state/province - QRZ gave no grid, and the town wasn't found."
                            : "Location estimated from the town - QRZ gave no grid for this station."
                    : record.Partial ? "QRZ returned a limited record - a QRZ XML subscription is needed for location details."
                    : "Found on QRZ.");
            }
            return new QrzLookupResult(QrzOutcome.Error, null, "QRZ kept rejecting the session. Try again shortly.");
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            return new QrzLookupResult(QrzOutcome.Error, null, "QRZ lookup failed: " + ex.Message);
        }
        finally { _gate.Release(); }
    }

    /// <summary>Fill in where a station is whenever QRZ hasn't: from HamQTH first, then by geocoding
    /// the town, region and country on the record.</summary>
    private async Task<QrzRecord> WithLocationAsync(QrzRecord record, CancellationToken cancel)
    {
        // Location counts as known here, so records that already carry one skip both HamQTH and
        // the geocoder.
        if (record.Location is not null) return record;

        // HamQTH coordinates, or its grid when it has no usable coordinates.
        HamQthRecord? hq = await _hamQth.LookupAsync(record.Call, cancel);
        if (hq is not null)
        {
            (double la, double lo)? spot =
                hq.Lat is { } lat && hq.Lon is { } lon && (lat != 0 || lon != 0)
                    ? (lat, lon)
                    : MaidenheadLocator.ToCoordinates(hq.Grid);
            if (spot is { } p)
                return record with
                {
                    Lat = p.la, Lon = p.lo,
                    Grid = record.Grid ?? hq.Grid, Approximate = false, LocationSource = "HamQTH",
                };
        }

        // Geocoding needs a country plus a town or a region; with only a country the result would
        // be no more than a nation-centre pin.
        if (string.IsNullOrWhiteSpace(record.Country) || (record.Qth is null && record.Region is null))
            return record;

        (string country, string? region) = Normalise(record.Country, record.Region);
        (double lat, double lon, PlacePrecision precision)? pin =
            await PlaceGeocoder.LocateAsync(record.Qth, region, country, cancel);
        if (pin is not { } at) return record;

        // Geocoded positions are flagged Approximate, unlike HamQTH ones, which drives the
        // "estimated" wording and the nation-centre check in Cached.
        return record with
        {
            Lat = at.lat, Lon = at.lon, Approximate = true, ApproxFrom = at.precision,
            // Where QRZ had no grid, derive a four-character one from the estimated position.
            Grid = record.Grid ?? MaidenheadLocator.FromCoordinates(at.lat, at.lon, 4),
        };
    }

    /// <summary>QRZ reports the United Kingdom as four countries; geocoding treats them as one,
    /// keeping the constituent country as the region when none was given.</summary>
    private static (string country, string? region) Normalise(string country, string? region)
    {
        string c = country.Trim();
        // For example, country "Wales" with no region becomes ("United Kingdom", "Wales"); a
        // region that was given is kept and the constituent country is dropped.
        return c is "England" or "Scotland" or "Wales" or "Northern Ireland"
            ? ("United Kingdom", region ?? country.Trim())
            : (c, region);
    }

    // ==================================================== session + protocol

    private async Task<QrzLookupResult?> LoginAsync(LogbookSettings s, CancellationToken cancel)
    {
        // QRZ asks every XML client to identify itself.
        string agent = "710Console" + FT710Remote.Infrastructure.UpdateService.CurrentVersion.ToString(3);
        // The password goes in the query string, as this protocol requires; the fields are
        // separated by semicolons, not ampersands.
        string url = $"{Endpoint}?username={Uri.EscapeDataString(s.QrzUsername)};" +
                     $"password={Uri.EscapeDataString(s.QrzPassword)};agent={Uri.EscapeDataString(agent)}";
        XElement? session;
        try { (session, _) = await GetAsync(url, cancel); }
        catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException) && !cancel.IsCancellationRequested)
        { return new QrzLookupResult(QrzOutcome.Offline, null, "Couldn't reach QRZ - check the internet connection."); }

        string? key = Text(session, "Key"), err = Text(session, "Error");
        if (key is null)
        {
            // A failed login leaves no key, so the next lookup always tries a fresh login.
            _sessionKey = null;
            return err is not null && (err.Contains("password", StringComparison.OrdinalIgnoreCase)
                || err.Contains("username", StringComparison.OrdinalIgnoreCase))
                ? new QrzLookupResult(QrzOutcome.AuthFailed, null, "QRZ rejected the username or password. Check them in Logbook settings.")
                : new QrzLookupResult(QrzOutcome.AuthFailed, null, "QRZ login failed: " + (err ?? "no session returned."));
        }
        _sessionKey = key;
        _sessionUser = s.QrzUsername;
        // Null means success; any non-null result is returned to the user as is.
        return null;
    }

    private async Task<(XElement? session, XElement? callsign)> GetAsync(string url, CancellationToken cancel)
    {
        string xml = await _http.GetStringAsync(url, cancel);
        XDocument doc = XDocument.Parse(xml);
        // Elements are matched on local name only, so the XML namespace of the response does not
        // matter.
        XElement? root = doc.Root;   // QRZDatabase
        if (root is null) return (null, null);
        return (Child(root, "Session"), Child(root, "Callsign"));
    }

    private static string? Text(XElement? parent, string name)
    {
        string? v = parent?.Elements().FirstOrDefault(e => e.Name.LocalName == name)?.Value.Trim();
        // Empty or whitespace-only elements come back as null, so callers only need a null check.
        return string.IsNullOrEmpty(v) ? null : v;
    }

    private static QrzRecord Parse(XElement c, string? message)
    {
        // The invariant culture keeps "51.5" from failing to parse on a machine that uses a
        // decimal comma.
        double? Num(string name) => double.TryParse(Text(c, name), NumberStyles.Float,
            CultureInfo.InvariantCulture, out double v) ? v : null;

        string name = string.Join(" ", new[] { Text(c, "fname"), Text(c, "name") }.Where(s => s is not null));
        // For example, county "Kent" and state "England" give Region "Kent, England"; addr2, the
        // town, is kept separately as Qth.
        string qth = string.Join(", ", new[] { Text(c, "county"), Text(c, "state") }.Where(s => s is not null));

        return new QrzRecord(
            Call: Text(c, "call") ?? "",
            Name: name.Length > 0 ? name : null,
            Qth: Text(c, "addr2"),
            Region: qth.Length > 0 ? qth : null,
            Country: Text(c, "country") ?? Text(c, "land"),
            Dxcc: Text(c, "dxcc"),
            Grid: Text(c, "grid"),
            Lat: Num("lat"), Lon: Num("lon"),
            LicenceClass: Text(c, "class"),
            ImageUrl: Text(c, "image"),
            // A session message mentioning the subscription means the record is limited.
            Partial: message?.Contains("subscription", StringComparison.OrdinalIgnoreCase) == true,
            FetchedUtc: DateTime.UtcNow);
    }

    private void Store(QrzRecord record)
    {
        lock (_cache)
        {
            // Keys are trimmed and upper-cased, so lookups are case-insensitive whatever casing
            // the record's call has.
            _cache[Key(record.Call)] = record;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(CachePath)!);
                // The whole cache file is rewritten on every store, under the same lock that
                // readers take.
                File.WriteAllText(CachePath, JsonSerializer.Serialize(_cache));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    private static Dictionary<string, QrzRecord> LoadCache()
    {
        try
        {
            // A missing or corrupt cache file simply means starting empty; the next successful
            // store overwrites it.
            return JsonSerializer.Deserialize<Dictionary<string, QrzRecord>>(File.ReadAllText(CachePath))
                   ?? new Dictionary<string, QrzRecord>();
        }
        catch { return new Dictionary<string, QrzRecord>(); }
    }

    private static string Key(string call) => call.Trim().ToUpperInvariant();

    private static XElement? Child(XElement parent, string name) =>
        parent.Elements().FirstOrDefault(e => e.Name.LocalName == name);
}
