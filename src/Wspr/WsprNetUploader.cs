using System.Net.Http;

namespace FT710Remote.Wspr;

/// <summary>
/// Posts decodes and monitoring-station status to wsprnet.org with its plain HTTP GET
/// interface. There is no registration: the caller names the station.
/// </summary>
public sealed class WsprNetUploader : IDisposable
{
    internal const string Endpoint = "http://wsprnet.org/post/";

    private readonly HttpClient _http;
    private readonly string _version;

    /// <summary>
    /// Creates an uploader. The optional handler is the test seam; production uses a plain
    /// socket handler.
    /// </summary>
    public WsprNetUploader(HttpMessageHandler? handler = null)
    {
        // The 20-second timeout bounds each post, so one slow request cannot hold the slot loop
        // for long; a timeout surfaces as an exception from UploadAsync rather than a lower count.
        _http = new HttpClient(handler ?? new SocketsHttpHandler()) { Timeout = TimeSpan.FromSeconds(20) };
        _version = "710Console_" + (System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0");
        // User-Agent tokens are name/version, so the underscore becomes a slash here while the
        // version query field keeps the underscore form.
        _http.DefaultRequestHeaders.UserAgent.ParseAdd(_version.Replace('_', '/'));
    }

    /// <summary>
    /// Uploads a 2-minute slot (which may have no decodes). Returns how many of the posts the
    /// site accepted.
    /// </summary>
    public async Task<int> UploadAsync(string myCall, string myGrid, long dialHz, int txPercent,
        int myDbm, DateTime slotUtc, IReadOnlyList<WsprDecode> decodes, CancellationToken cancellationToken)
    {
        var accepted = 0;
        // Posts go one at a time in order; a thrown request stops the loop, and the posts after it
        // are not sent.
        foreach (var url in Urls(myCall, myGrid, dialHz, txPercent, myDbm, slotUtc, decodes, _version))
        {
            using var response = await _http.GetAsync(url, cancellationToken);
            if (response.IsSuccessStatusCode) accepted++;
        }
        return accepted;
    }

    /// <summary>
    /// The GET requests for one slot: <c>rcall rgrid rqrg</c> always; then either
    /// <c>wsprstat</c> with the Tx status for slots with nothing copied, or one <c>wspr</c>
    /// per decode. The status Tx frequency is the dial + 1500 Hz.
    /// </summary>
    internal static IEnumerable<string> Urls(string myCall, string myGrid, long dialHz, int txPercent,
        int myDbm, DateTime slotUtc, IReadOnlyList<WsprDecode> decodes, string version)
    {
        // The receiver fields are repeated on every request because each GET stands alone.
        var common = $"rcall={Escape(myCall)}&rgrid={Escape(myGrid)}&rqrg={ToMhz(dialHz)}";
        if (decodes.Count == 0)
        {
            // Tx frequency is dial plus 1500 Hz: a 14095600 Hz dial reports 14.097100.
            yield return $"{Endpoint}?function=wsprstat&{common}&tpct={txPercent}&tqrg={ToMhz(dialHz + 1500)}" +
                         $"&dbm={myDbm}&version={Escape(version)}&mode=2";
            yield break;
        }
        // Each decode's date and time come from the slot start, formatted yyMMdd and HHmm, not
        // from the decode itself.
        foreach (var d in decodes)
            yield return $"{Endpoint}?function=wspr&{common}&date={slotUtc:yyMMdd}&time={slotUtc:HHmm}" +
                         $"&sig={d.Snr}&dt={d.Dt.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)}" +
                         $"&drift={d.Drift}&tqrg={ToMhz(d.FrequencyHz)}&tcall={Escape(d.Call)}&tgrid={Escape(d.Grid)}" +
                         $"&dbm={d.Dbm}&version={Escape(version)}&mode=2";
    }

    public void Dispose() => _http.Dispose();

    /// <summary>Frequencies go up as 6-decimal MHz strings.</summary>
    internal static string ToMhz(long hz) =>
        (hz / 1000000.0).ToString("0.000000", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Text fields are percent-escaped.</summary>
    internal static string Escape(string s) => Uri.EscapeDataString(s);
}
