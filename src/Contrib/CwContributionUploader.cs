using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;

namespace FT710Remote.Contrib;

/// <summary>
/// Sends finished CW contributions, one at a time, as multipart uploads of the
/// <see cref="UploadProfile.CwRecording"/> shape plus the metadata sidecar. The queue is kept in
/// queue.json in its folder, so it survives a restart; a failed attempt is retried after a
/// doubling wait (1 minute, 2, 4 ... up to 6 hours), a refused one not until RetryAll.
/// </summary>
public sealed class CwContributionUploader : IDisposable
{
    private static readonly TimeSpan FirstRetry = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan LastRetry = TimeSpan.FromHours(6);

    private readonly string _queuePath;
    private readonly Uri _endpoint;
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(10) };
    private readonly List<CwUploadItem> _items;
    private readonly object _gate = new();
    private readonly CancellationTokenSource _stop = new();
    private readonly SemaphoreSlim _wake = new(0);
    private Task? _worker;

    public CwContributionUploader(string queueFolder, Uri endpoint)
    {
        _queuePath = Path.Combine(queueFolder, "queue.json");
        _endpoint = endpoint;
        _items = Load(_queuePath);
    }

    public static string DefaultQueueFolder { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FT710Remote", "cw-upload-queue");

    /// <summary>
    /// No public address is configured: a placeholder, overridden by the CONSOLE710_CW_UPLOAD_URL
    /// environment variable.
    /// </summary>
    public static Uri DefaultEndpoint() =>
        new(Environment.GetEnvironmentVariable("CONSOLE710_CW_UPLOAD_URL") ?? "https://contrib.example/cw/recordings");

    /// <summary>An item changed state; raised on the uploader's worker.</summary>
    public event Action<CwUploadItem>? ItemChanged;

    /// <summary>Bytes sent of the item's upload and its total; raised on the uploader's worker.</summary>
    public event Action<CwUploadItem, long, long>? Progress;

    public IReadOnlyList<CwUploadItem> Items { get { lock (_gate) return _items.ToList(); } }

    /// <summary>Starts sending the queue; an upload cut off by the last exit is sent again.</summary>
    public void Start()
    {
        lock (_gate)
        {
            if (_worker is not null) return;
            foreach (var item in _items.Where(i => i.State == CwUploadState.Uploading)) item.State = CwUploadState.Pending;
            _worker = Task.Run(WorkAsync);
        }
    }

    public void Enqueue(string wavePath, string metadataPath)
    {
        var item = new CwUploadItem
        {
            WavePath = wavePath,
            MetadataPath = metadataPath,
            Bytes = new FileInfo(wavePath).Length,
            QueuedUtc = DateTime.UtcNow,
            State = CwUploadState.Pending,
            NextAttemptUtc = DateTime.UtcNow,
        };
        lock (_gate)
        {
            _items.Add(item);
            Save();
        }
        ItemChanged?.Invoke(item);
        _wake.Release();
    }

    /// <summary>Everything not yet sent is tried again now.</summary>
    public void RetryAll()
    {
        lock (_gate)
        {
            foreach (var item in _items.Where(i => i.State is CwUploadState.Pending or CwUploadState.Failed))
            {
                item.State = CwUploadState.Pending;
                item.NextAttemptUtc = DateTime.UtcNow;
            }
            Save();
        }
        _wake.Release();
    }

    private async Task WorkAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            CwUploadItem? next;
            TimeSpan wait;
            lock (_gate)
            {
                next = _items.Where(i => i.State == CwUploadState.Pending).MinBy(i => i.NextAttemptUtc);
                wait = next is null ? Timeout.InfiniteTimeSpan : next.NextAttemptUtc - DateTime.UtcNow;
                if (next is not null && wait <= TimeSpan.Zero) { next.State = CwUploadState.Uploading; Save(); }
            }
            try
            {
                // An enqueue or RetryAll wakes the wait early; an empty queue waits for one.
                if (next is null || wait > TimeSpan.Zero) { await _wake.WaitAsync(wait, _stop.Token); continue; }
            }
            catch (OperationCanceledException) { return; }
            ItemChanged?.Invoke(next!);
            await SendAsync(next!);
            ItemChanged?.Invoke(next!);
        }
    }

    private async Task SendAsync(CwUploadItem item)
    {
        var profile = UploadProfile.CwRecording;
        string? error;
        var retry = true;
        try
        {
            var bytes = new FileInfo(item.WavePath).Length;
            if (bytes > profile.MaxBytes) throw new InvalidDataException($"larger than {profile.MaxBytes / 1048576} MB");
            await using var wave = File.OpenRead(item.WavePath);
            using var audio = new ProgressContent(wave, (sent, total) => Progress?.Invoke(item, sent, total));
            audio.Headers.ContentType = new MediaTypeHeaderValue(profile.ContentType);
            using var form = new MultipartFormDataContent
            {
                { new StringContent(await File.ReadAllTextAsync(item.MetadataPath), System.Text.Encoding.UTF8, "application/json"), "metadata" },
                { audio, profile.FilePart, profile.FileName },
            };
            using var response = await _http.PostAsync(_endpoint, form, _stop.Token);
            var body = await response.Content.ReadAsStringAsync(_stop.Token);
            if (response.IsSuccessStatusCode)
            {
                using var answer = JsonDocument.Parse(body);
                lock (_gate)
                {
                    item.ServerId = answer.RootElement.GetProperty("id").GetString() ?? "";
                    item.State = CwUploadState.Sent;
                    item.SentUtc = DateTime.UtcNow;
                    item.LastError = "";
                    Save();
                }
                return;
            }
            // A refusal (other than too busy or timed out) is not retried on its own.
            retry = (int)response.StatusCode >= 500 || response.StatusCode is HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests;
            error = $"{(int)response.StatusCode} {body}".Trim();
        }
        catch (OperationCanceledException) when (_stop.IsCancellationRequested)
        {
            // Closing: the upload is sent again at the next start.
            return;
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException or InvalidDataException)
        {
            error = ex.Message;
            retry = false;
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or JsonException or KeyNotFoundException
                                       or InvalidOperationException or TaskCanceledException)
        {
            // Unreachable, timed out, or an answer without an id.
            error = ex.Message;
        }
        lock (_gate)
        {
            item.Attempts++;
            item.LastError = error;
            item.State = retry ? CwUploadState.Pending : CwUploadState.Failed;
            var backoff = FirstRetry * Math.Pow(2, Math.Min(item.Attempts - 1, 16));
            item.NextAttemptUtc = DateTime.UtcNow + (backoff < LastRetry ? backoff : LastRetry);
            Save();
        }
    }

    /// <summary>Under the lock. Written beside and moved over, so a crash leaves the old queue whole.</summary>
    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_queuePath)!);
            File.WriteAllText(_queuePath + ".tmp", JsonSerializer.Serialize(_items));
            File.Move(_queuePath + ".tmp", _queuePath, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private static List<CwUploadItem> Load(string path)
    {
        try { return JsonSerializer.Deserialize<List<CwUploadItem>>(File.ReadAllText(path)) ?? new(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return new(); }
    }

    public void Dispose()
    {
        _stop.Cancel();
        try { _worker?.Wait(TimeSpan.FromSeconds(2)); } catch (AggregateException) { }
        _http.Dispose();
    }

    /// <summary>A file body that reports how much of it has gone out.</summary>
    private sealed class ProgressContent(Stream source, Action<long, long> progress) : HttpContent
    {
        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context)
        {
            var buffer = new byte[65_536];
            long sent = 0;
            int read;
            while ((read = await source.ReadAsync(buffer)) > 0)
            {
                await stream.WriteAsync(buffer.AsMemory(0, read));
                sent += read;
                progress(sent, source.Length);
            }
        }

        protected override bool TryComputeLength(out long length)
        {
            length = source.Length;
            return true;
        }
    }
}
