using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Xml;

namespace FT710Remote.Propagation;

/// <summary>
/// Fetches, caches and owns propagation data: the MUF contour map, its ionosonde stations and the
/// solar conditions. Every consumer reads the one immutable snapshot.
///
/// All network failure is absorbed here. A consumer only ever sees a snapshot, so application startup
/// and the hardware service cannot be put at risk.
/// </summary>
public sealed class PropagationFeed : IDisposable
{
    public const string ContoursUrl = "https://prop.kc2g.com/renders/current/mufd-normal-now.geojson";
    public const string StationsUrl = "https://prop.kc2g.com/api/stations.json";
    public const string SolarUrl = "https://www.hamqsl.com/solarxml.php";

    /// <summary>
    /// The scheduling intervals are independent, so the two sources are polled on separate
    /// timetables.
    /// </summary>
    public static readonly TimeSpan MapInterval = TimeSpan.FromMinutes(15);
    public static readonly TimeSpan SolarInterval = TimeSpan.FromMinutes(60);
    public static readonly TimeSpan RetryInterval = TimeSpan.FromMinutes(5);

    public static readonly TimeSpan MapTimeout = TimeSpan.FromSeconds(20);
    public static readonly TimeSpan SolarTimeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Still being drawn past this, but marked stale. Three times the refresh interval allows for
    /// transient failures without holding a long-stopped source on screen as if it were live.
    /// </summary>
    public static readonly TimeSpan MapStaleAfter = TimeSpan.FromMinutes(45);
    /// <summary>Three refresh intervals.</summary>
    public static readonly TimeSpan SolarStaleAfter = TimeSpan.FromHours(3);

    /// <summary>
    /// Caps on the raw body after decompression: 8 MiB = 8,388,608 bytes for map and stations, 256
    /// KiB = 262,144 bytes for solar.
    /// </summary>
    private const int MaxMapBytes = 8 * 1024 * 1024;
    private const int MaxSolarBytes = 256 * 1024;
    private static readonly TimeSpan Tick = TimeSpan.FromSeconds(30);

    private readonly HttpClient _http;
    private readonly string _dir;
    private readonly Func<DateTime> _utcNow;

    private CancellationTokenSource? _run;
    private bool _cacheLoaded;
    private bool _disposed;

    private DateTime _mapNextUtc;
    private DateTime _solarNextUtc;
    private DateTimeOffset? _mapLastModified;

    public PropagationSnapshot Snapshot { get; private set; } = PropagationSnapshot.Empty;

    /// <summary>Raised after each poll and after the cache is loaded. Handlers must marshal themselves.</summary>
    public event EventHandler? Changed;

    /// <summary>
    /// The handler, directory and clock can be supplied so polling can run without the network,
    /// disk location or real time.
    /// </summary>
    public PropagationFeed(HttpMessageHandler? handler = null, string? cacheDir = null, Func<DateTime>? utcNow = null)
    {
        var innerHandler = handler ?? new SocketsHttpHandler
        {
            AutomaticDecompression = DecompressionMethods.All,
            PooledConnectionLifetime = TimeSpan.FromMinutes(10),
            ConnectTimeout = TimeSpan.FromSeconds(10),
        };
        // Long-lived connections go stale over time, which can surface as a failure with no useful error.
        _http = new HttpClient(innerHandler) { Timeout = Timeout.InfiniteTimeSpan };
        var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0";
        _http.DefaultRequestHeaders.UserAgent.ParseAdd($"710Console/{version} (+https://hamshack.example)");

        _dir = cacheDir ?? DefaultCacheDir;
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
    }

    internal static string DefaultCacheDir { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "FT710Remote", "Propagation");

    public bool IsRunning => _run != null;

    public void Start()
    {
        // Repeat calls while running, or any call after Dispose, do nothing.
        if (_disposed || _run != null) return;
        _run = new CancellationTokenSource();
        _ = RunAsync(_run.Token);
    }

    public void Stop()
    {
        // _run is cleared before cancelling, so Start can begin a fresh run immediately. The old
        // loop exits on its own token.
        var run = _run;
        _run = null;
        run?.Cancel();
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        Stop();
        _http.Dispose();
    }

    private async Task RunAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                await RefreshDueAsync(ct);
                // Due work runs at most one Tick (30 s) late. Cancellation makes the delay throw,
                // which ends the loop.
                await Task.Delay(Tick, ct);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Shutdown is expected.
        }
        catch
        {
            // Nothing else may take the desktop down over propagation data.
        }
    }

    internal async Task RefreshDueAsync(CancellationToken ct)
    {
        // The flag is set before loading, so a cache that throws is never reread on every tick.
        if (!_cacheLoaded)
        {
            _cacheLoaded = true;
            await LoadCacheAsync(ct);
            Raise();
        }

        // One clock read decides both sources for this pass.
        var utcNow = _utcNow();
        if (utcNow >= _mapNextUtc) await RefreshMapAsync(ct);
        if (utcNow >= _solarNextUtc) await RefreshSolarAsync(ct);
        Raise();
    }

    /// <summary>
    /// The contours and the stations are fetched as a pair. If the stations fetch fails the contours
    /// still update and the last good stations are kept.
    /// </summary>
    internal async Task RefreshMapAsync(CancellationToken ct)
    {
        var ok = false;
        var offline = false;
        try
        {
            IReadOnlyList<MufContour>? contours = null;

            using (var request = new HttpRequestMessage(HttpMethod.Get, ContoursUrl))
            {
                // If-Modified-Since is only sent while a map is held. Otherwise a 304 would leave
                // nothing to reuse and the poll would fail.
                if (Snapshot.Map != null && _mapLastModified is { } since)
                    request.Headers.IfModifiedSince = since;

                var (status, text, lastModified) = await SendAsync(request, MapTimeout, MaxMapBytes, ct);

                // A 304 keeps the held contours and leaves MapTimeUtc unchanged, so the content
                // age keeps growing until the source publishes again.
                if (status == HttpStatusCode.NotModified && Snapshot.Map != null)
                    contours = Snapshot.Map.Contours;
                else if (status == HttpStatusCode.OK && text != null)
                {
                    contours = MufMapData.ParseContours(text);
                    _mapLastModified = lastModified;
                    await WriteAtomicAsync("mufd.geojson", text, ct);
                    // MapTimeUtc comes from the Last-Modified header. If the header is absent it
                    // becomes null, and IsMapStale then treats the map as stale.
                    Snapshot = Snapshot with { MapTimeUtc = _mapLastModified?.UtcDateTime };
                }
            }

            if (contours != null)
            {
                // Starts from the last good stations, so a failed or non-200 stations fetch keeps
                // them.
                var stations = Snapshot.Map?.Stations ?? Array.Empty<IonosondeReading>();
                try
                {
                    using var request = new HttpRequestMessage(HttpMethod.Get, StationsUrl);
                    var (status, text, _) = await SendAsync(request, MapTimeout, MaxMapBytes, ct);
                    if (status == HttpStatusCode.OK && text != null)
                    {
                        stations = MufMapData.ParseStations(text);
                        await WriteAtomicAsync("stations.json", text, ct);
                    }
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    // Shutdown must still escape the inner catch so the whole poll stops.
                    throw;
                }
                catch
                {
                    // Keep the contours that are already good. The correction can be refreshed next poll.
                }

                // The version bumps on every successful poll, including a 304, so consumers redraw
                // even when the contours are the same list.
                Snapshot = Snapshot with { Map = new MufMapData(contours, stations), MapVersion = Snapshot.MapVersion + 1 };
                ok = true;
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            // Transport errors, disk errors and per-request timeouts count as offline. Parse
            // errors or oversized bodies leave MapFailed set but MapOffline clear.
            offline = ex is HttpRequestException or IOException or OperationCanceledException;
        }

        // The time is read after the fetch, so the next schedule counts from when the poll
        // finished.
        var nowUtc = _utcNow();
        Snapshot = Snapshot with
        {
            MapFailed = !ok,
            MapOffline = !ok && offline,
            MapCheckedUtc = ok ? nowUtc : Snapshot.MapCheckedUtc,
        };
        // After a failure the next attempt comes after RetryInterval (5 min) rather than the full
        // 15 min.
        _mapNextUtc = nowUtc + (ok ? MapInterval : RetryInterval);
        // State is saved only on success, so a failed check never overwrites the last good check
        // time on disk.
        if (ok) await SaveStateAsync(ct);
    }

    internal async Task RefreshSolarAsync(CancellationToken ct)
    {
        var ok = false;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, SolarUrl);
            var (status, text, _) = await SendAsync(request, SolarTimeout, MaxSolarBytes, ct);
            if (status == HttpStatusCode.OK && text != null)
            {
                var solar = SolarConditions.Parse(text);
                await WriteAtomicAsync("solar.xml", text, ct);
                Snapshot = Snapshot with { Solar = solar };
                ok = true;
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch
        {
            // The failure is recorded below and shows up in the stale check.
        }

        var nowUtc = _utcNow();
        Snapshot = Snapshot with
        {
            SolarFailed = !ok,
            SolarCheckedUtc = ok ? nowUtc : Snapshot.SolarCheckedUtc,
        };
        _solarNextUtc = nowUtc + (ok ? SolarInterval : RetryInterval);
        if (ok) await SaveStateAsync(ct);
    }

    /// <summary>
    /// Streams the body with a hard cap both declared and counted, so a changed or hostile source can
    /// neither blow up the heap nor stall the poll.
    /// </summary>
    private async Task<(HttpStatusCode Status, string? Text, DateTimeOffset? LastModified)> SendAsync(
        HttpRequestMessage request, TimeSpan timeout, int maxBytes, CancellationToken ct)
    {
        // When the timeout fires, the caller's ct is not cancelled, so the resulting
        // OperationCanceledException skips the "when ct.IsCancellationRequested" filters. It is
        // then handled as an ordinary failure, not as shutdown.
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limit.CancelAfter(timeout);

        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, limit.Token);
        // Any status other than 200, including 304, returns with no body and no timestamp.
        if (response.StatusCode != HttpStatusCode.OK) return (response.StatusCode, null, null);

        // The declared length is only a first check. Chunked or unlabelled bodies are caught by
        // the count below.
        if (response.Content.Headers.ContentLength is { } declared && declared > maxBytes)
            throw new InvalidDataException("Response too large.");

        await using var stream = await response.Content.ReadAsStreamAsync(limit.Token);
        using var buffer = new MemoryStream();
        var chunk = new byte[81920];
        int read;
        while ((read = await stream.ReadAsync(chunk, limit.Token)) > 0)
        {
            // The check runs before writing, so the buffer never grows past maxBytes. With an 8
            // MiB cap, 8,380,000 buffered plus an 81,920-byte chunk is refused.
            if (buffer.Length + read > maxBytes) throw new InvalidDataException("Response too large.");
            buffer.Write(chunk, 0, read);
        }

        // GetBuffer avoids a copy. The length bounds the decode because the buffer can be larger
        // than the data.
        return (response.StatusCode,
                Encoding.UTF8.GetString(buffer.GetBuffer(), 0, (int)buffer.Length),
                response.Content.Headers.LastModified);
    }

    private async Task LoadCacheAsync(CancellationToken ct)
    {
        try
        {
            CacheState? state = null;
            var statePath = Path.Combine(_dir, "propagation.json");
            // A corrupt state file throws into the outer catch, which discards the rest of the
            // cache load for this start.
            if (File.Exists(statePath)) state = JsonSerializer.Deserialize<CacheState>(await File.ReadAllTextAsync(statePath, ct));

            var mapPath = Path.Combine(_dir, "mufd.geojson");
            var stationsPath = Path.Combine(_dir, "stations.json");
            var solarPath = Path.Combine(_dir, "solar.xml");

            // An obsolete cached file is removed.
            TryDelete(Path.Combine(_dir, "muf.svg"));

            MufMapData? map = null;
            if (File.Exists(mapPath))
            {
                try
                {
                    var contours = MufMapData.ParseContours(await File.ReadAllTextAsync(mapPath, ct));
                    IReadOnlyList<IonosondeReading> stations = Array.Empty<IonosondeReading>();
                    if (File.Exists(stationsPath))
                    {
                        // Bad stations alone still allow the contours to load with an empty
                        // station list.
                        try { stations = MufMapData.ParseStations(await File.ReadAllTextAsync(stationsPath, ct)); }
                        catch (Exception ex) when (ex is FormatException or JsonException) { }
                    }
                    map = new MufMapData(contours, stations);
                }
                catch (Exception ex) when (ex is FormatException or JsonException) { }
            }

            SolarConditions? solar = null;
            if (File.Exists(solarPath))
            {
                try { solar = SolarConditions.Parse(await File.ReadAllTextAsync(solarPath, ct)); }
                catch (Exception ex) when (ex is FormatException or XmlException) { }
            }

            // Restore the last-known times and schedules, so restarting the desktop neither redraws
            // old conditions as fresh nor hammers the sources with an immediate re-fetch.
            if (map != null)
            {
                _mapLastModified = state?.MapLastModified;
                // Without saved state, the cache file's write time stands in as the last check
                // time.
                var checked_ = state?.MapCheckedUtc ?? File.GetLastWriteTimeUtc(mapPath);
                Snapshot = Snapshot with
                {
                    Map = map,
                    MapVersion = Snapshot.MapVersion + 1,
                    MapTimeUtc = state?.MapTimeUtc,
                    MapCheckedUtc = checked_,
                };
                // If this time has already passed, the first comparison in RefreshDueAsync fetches
                // at once. Otherwise the fetch waits out the remaining interval.
                _mapNextUtc = checked_ + MapInterval;
            }

            if (solar != null)
            {
                var checked_ = state?.SolarCheckedUtc ?? File.GetLastWriteTimeUtc(solarPath);
                Snapshot = Snapshot with { Solar = solar, SolarCheckedUtc = checked_ };
                // The same rule applies to solar: a recent cache delays the first fetch.
                _solarNextUtc = checked_ + SolarInterval;
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch
        {
            // A bad cache must never block startup. The next fetch rebuilds it.
        }
    }

    private async Task SaveStateAsync(CancellationToken ct)
    {
        var state = new CacheState(
            _mapLastModified,
            Snapshot.MapTimeUtc,
            Snapshot.MapCheckedUtc,
            Snapshot.SolarCheckedUtc);
        // The saved times let LoadCacheAsync restore the schedule and staleness after a restart.
        await WriteAtomicAsync("propagation.json", JsonSerializer.Serialize(state), ct);
    }

    /// <summary>Write to a temp file then rename, so a restart can never load a half written cache.</summary>
    private async Task WriteAtomicAsync(string name, string text, CancellationToken ct)
    {
        try
        {
            Directory.CreateDirectory(_dir);
            var path = Path.Combine(_dir, name);
            // A leftover .tmp from an interrupted write is simply overwritten on the next save.
            var temp = path + ".tmp";
            await File.WriteAllTextAsync(temp, text, ct);
            // The overwriting rename replaces the old file in one step, so readers see either the
            // old or the new content.
            File.Move(temp, path, overwrite: true);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch
        {
            // A cache write failing only costs the next start a refetch.
        }
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private void Raise()
    {
        try { Changed?.Invoke(this, EventArgs.Empty); }
        catch
        {
            // A faulty handler must not stop the poll.
        }
    }

    /// <summary>
    /// True when a map is held but the last fetch failed, the source gave no timestamp, or the
    /// source's own timestamp is older than <see cref="MapStaleAfter"/>.
    /// </summary>
    public static bool IsMapStale(PropagationSnapshot s, DateTime nowUtc)
        => s.Map is not null && (s.MapFailed || s.MapTimeUtc is not { } t || nowUtc - t > MapStaleAfter);

    /// <summary>
    /// True when the map was fetched recently and successfully, but the source's own timestamp was
    /// already older than <see cref="MapStaleAfter"/> at that time, so the source has stopped updating.
    /// </summary>
    public static bool IsSourceBehind(PropagationSnapshot s, DateTime nowUtc)
        => s.Map is not null && !s.MapFailed
           && s.MapTimeUtc is { } content && s.MapCheckedUtc is { } checked_ && nowUtc - checked_ <= MapStaleAfter
           && checked_ - content > MapStaleAfter;

    /// <summary>
    /// Solar has no source timestamp, so staleness is measured from the last successful check, with
    /// a 3 h limit.
    /// </summary>
    public static bool IsSolarStale(PropagationSnapshot s, DateTime nowUtc)
        => s.Solar is not null && (s.SolarFailed || s.SolarCheckedUtc is not { } t || nowUtc - t > SolarStaleAfter);

    private sealed record CacheState(
        DateTimeOffset? MapLastModified,
        DateTime? MapTimeUtc,
        DateTime? MapCheckedUtc,
        DateTime? SolarCheckedUtc);
}
