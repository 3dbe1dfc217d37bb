using System.Net.Http;
using FT710Remote.Infrastructure;
using FT710Remote.Radio;

namespace FT710Remote.Logbook;

/// <summary>
/// Uploads finished QSOs to the QRZ Logbook REST endpoint.
///
/// QRZ's Logbook API is a form-encoded POST to <c>https://logbook.qrz.com/api</c>: the API key
/// travels in a <c>KEY</c> field (the same 19-character key Settings → Logbook has always stored)
/// and the work goes in <c>ACTION</c> / <c>ADIF</c> fields, with an <c>RESULT=&amp;REASON=&amp;LOGID=</c>
/// answer that's plain text, not JSON - so it's parsed by hand rather than against a DTO.
///
/// One behaviour is worth knowing before reading the class: QRZ enforces duplicate detection
/// itself whenever an ADIF record carries an <c>APP_QRZLOG_LOGID</c>, regardless of the
/// <c>OPTION</c> sent, so a record this program has already uploaded (and part of two QSOs record
/// the same callsign/band/mode within minutes) comes back <c>RESULT=FAIL ... Unable to add QSO to
/// database: duplicate</c>. <see cref="InsertAsync"/> treats that as "already there", not a failure.
/// </summary>
public sealed class QrzLogbookUploader
{
    private const string Endpoint = "https://logbook.qrz.com/api";
    private readonly HttpClient _http;
    private readonly Func<LogbookSettings> _settings;

    public QrzLogbookUploader(Func<LogbookSettings> settings)
        : this(settings, transport: null)
    {
    }

    /// <summary>
    /// The second constructor exists so the tests can drive a canned answer through a fake
    /// handler instead of QRZ's live endpoint; production code uses the public one.
    /// </summary>
    internal QrzLogbookUploader(Func<LogbookSettings> settings, HttpMessageHandler? transport)
    {
        _settings = settings;
        // One client is kept per uploader, so connections are reused across the queued uploads.
        // The test handler is passed straight in as the transport.
        _http = transport is null ? new HttpClient() : new HttpClient(transport);
        // QRZ answers in a beat; the pump never waits on this (uploads are queued and worked
        // from the background loop), so this only stops one stalled DNS/socket attempt from
        // holding an upload thread for the duration of .NET's 100-second default.
        _http.Timeout = TimeSpan.FromSeconds(20d);
    }

    /// <summary>
    /// QRZ's user-facing answer for a QSO whose key the account isn't entitled to upload with.
    /// <para>
    /// Direct probe 2026-07-28: QRZ answers <c>RESULT=FAIL&amp;REASON=Logbook API currently only
    /// available to QRZ XML subscribers (or higher).&amp;EXTENDED=001 - XML Data access
    /// disabled!</c> - the second part being the XML subscription itself, not merely the Logbook
    /// add-on. And it says so regardless of <c>OPTION</c> (neither the default nor
    /// <c>OPTION=REPLACE</c> gets past it) and regardless of whether the ADIF carries
    /// <c>APP_QRZLOG_LOGID</c> - so no retry fixes it short of editing XML settings on
    /// qrz.com by hand, which is why the message below says "turn upload back on in Logbook
    /// settings" (toggle the automation off for good) rather than "retry no longer".
    ///</para>
    /// </summary>
    internal const string SubscriptionMessage =
        "QRZ Logbook upload needs a QRZ XML subscription (or higher), so automatic upload has been turned off. " +
        "Your QSOs are saved in 710 Console as normal; turn upload back on in Logbook settings if you subscribe.";

    /// <summary>Inserts one QSO. Safe to call repeatedly - the duplicate guard makes it idempotent.</summary>
    public async Task<QrzUploadResult> InsertAsync(LogEntry entry, CancellationToken cancel = default)
    {
        LogbookSettings s = _settings();
        // Only an empty key is caught here. A key of spaces still goes to QRZ and comes back as
        // its own refusal.
        if (s.QrzLogbookKey.Length == 0)
        {
            // Can't happen through the UI (auto-upload wouldn't be enabled), but the store may be
            // edited by hand - fail quietly rather than POST a request QRZ will answer AUTH to.
            return new QrzUploadResult(QrzUploadOutcome.Rejected, null, "No QRZ Logbook API key set in Logbook settings.");
        }
        Dictionary<string, string>? reply = await PostAsync(s, new Dictionary<string, string>
        {
            ["ACTION"] = "INSERT",
            ["ADIF"] = LogStore.AdifRecord(entry),
        }, cancel);
        // Only PostAsync's caught failures produce null. A cancellation requested by the caller
        // propagates out of InsertAsync instead.
        if (reply is null)
        {
            // No answer (no route, DNS failure, QRZ slow): the log is already safe locally, so
            // this is "try again later", not "gone wrong" - the worker leans on that to carry on
            // with the rest of the queue instead of treating the whole run as a failure.
            return new QrzUploadResult(QrzUploadOutcome.Offline, null, "Couldn't reach QRZ - it will be sent later.");
        }
        // A reply with no RESULT field reads as an empty string. It matches neither OK nor AUTH
        // and falls through to the generic refusal below.
        string result = reply.GetValueOrDefault("RESULT", "");
        string reason = Clean(reply.GetValueOrDefault("REASON", ""));
        // LOGID is null when it is missing or not a whole number. A duplicate answer keeps
        // whatever id QRZ sent, which may be none.
        long? logId = long.TryParse(reply.GetValueOrDefault("LOGID"), out long parsed) ? parsed : (long?)null;
        if (result.Equals("OK", StringComparison.OrdinalIgnoreCase)
            || result.Equals("REPLACE", StringComparison.OrdinalIgnoreCase))
        {
            return new QrzUploadResult(QrzUploadOutcome.Sent, logId, "Sent to your QRZ logbook.");
        }
        // The duplicate test runs before the subscription and AUTH checks, so a refusal whose
        // REASON mentions a duplicate is always reported as AlreadyThere, whatever RESULT says.
        // Changing the order would start counting re-sent QSOs as failures.
        if (reason.Contains("duplicate", StringComparison.OrdinalIgnoreCase))
        {
            // QRZ says this QSO already exists - either this uploader put it there last time, or
            // the station logged the same contact elsewhere. Either way the logbook's fine, so
            // this isn't surfaced as a problem (and isn't counted against a "failed uploads" prompt).
            return new QrzUploadResult(QrzUploadOutcome.AlreadyThere, logId, "Already in your QRZ logbook - left as it is.");
        }
        // This is matched on REASON text, not RESULT, so it must come before the AUTH branch. A
        // subscription refusal would otherwise be reported as a bad key.
        if (IsSubscriptionRefusal(reason))
        {
            return new QrzUploadResult(QrzUploadOutcome.NeedsSubscription, null, SubscriptionMessage);
        }
        if (result.Equals("AUTH", StringComparison.OrdinalIgnoreCase))
        {
            // AUTH is reached only when the REASON does not mention a subscription. The reason
            // text is shown in brackets, and is empty if QRZ gave none.
            return new QrzUploadResult(QrzUploadOutcome.Rejected, null,
                "QRZ didn't accept the Logbook API key (" + reason +
                "). Check it in Logbook settings - uploads need a QRZ XML subscription.");
        }
        return new QrzUploadResult(QrzUploadOutcome.Rejected, null,
            "QRZ refused the QSO: " + (reason.Length > 0 ? reason : "no reason given."));
    }

    /// <summary>
    /// The "Test" button: <c>ACTION=STATUS</c> echoes back the logbook the key points at, so it's
    /// the cheapest way to confirm a key is right before a real QSO tries it. The answer names
    /// the logbook's callsign and, when QRZ reports it, how many QSOs the logbook holds.
    /// </summary>
    public async Task<string> TestAsync(LogbookSettings settings, CancellationToken cancel = default)
    {
        // This checks the settings passed in, not the stored ones, so a key typed but not yet
        // saved can be tested.
        if (settings.QrzLogbookKey.Length == 0)
        {
            return "Enter the API key first.";
        }
        Dictionary<string, string>? reply = await PostAsync(settings, new Dictionary<string, string>
        {
            ["ACTION"] = "STATUS",
        }, cancel);
        if (reply is null)
        {
            return "Couldn't reach QRZ - check the internet connection.";
        }
        if (reply.GetValueOrDefault("RESULT", "").Equals("OK", StringComparison.OrdinalIgnoreCase))
        {
            // DATA is itself "CALLSIGN=…&BOOK_NAME=…&OWNER=…&COUNT=…&CONFIRMED=…&MODIFIED=…" in
            // Logbook API 2.5 (observed against the live endpoint 2026-07-28), though older
            // servers answered with just CALLSIGN/COUNT - hence BOOK_NAME as a second guess
            // rather than a hard-coded "exactly one shape".
            Dictionary<string, string> fields = ParseForm(reply.GetValueOrDefault("DATA", ""), '&', '=');
            // CALLSIGN is preferred and BOOK_NAME is used only when CALLSIGN is absent. If neither
            // is present, the "for …" part is left out.
            string call = fields.GetValueOrDefault("CALLSIGN", fields.GetValueOrDefault("BOOK_NAME", ""));
            string count = fields.GetValueOrDefault("COUNT", "");
            // With CALLSIGN=G0ABC and COUNT=120, this reads "Key accepted for G0ABC (120 QSOs in
            // the logbook).". With neither field, it is just "Key accepted.".
            return "Key accepted" + (call.Length > 0 ? " for " + call : "") +
                   (count.Length > 0 ? " (" + count + " QSOs in the logbook)." : ".");
        }
        // The default text also goes through Clean. It has no REASON: or EXTENDED: label, so it
        // comes back unchanged.
        string reason = Clean(reply.GetValueOrDefault("REASON", "no reason given."));
        if (IsSubscriptionRefusal(reason))
        {
            // QRZ already recognised the key (that's the check's whole job) - the answer to
            // THIS button isn't "bad key", it's "good key, but this account isn't entitled
            // to upload with it". Distinct from AUTH, which means the opposite.
            return "QRZ recognised the key, but Logbook API uploads need a QRZ XML subscription (or higher). " +
                   "710 Console's own logbook works without one.";
        }
        return "QRZ refused the key: " + reason;
    }

    /// <summary>
    /// True when the answer's REASON is QRZ's subscription refusal
    /// ("Logbook API currently only available to QRZ XML subscribers (or higher).").
    /// The wording has come and gone over QRZ's API history, so this matches on the stable
    /// stem of "subscribers"/"subscription" in it, not the whole sentence.
    /// </summary>
    internal static bool IsSubscriptionRefusal(string reason)
        => reason.Contains("subscri", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Posts the form-encoded request (the API key always goes in the KEY field) and splits the
    /// RESULT/REASON/LOGID answer into a dictionary. A network failure, HTTP error or QRZ being
    /// slow is reported as null, which <see cref="InsertAsync"/> reads as "try again later".
    /// </summary>
    private async Task<Dictionary<string, string>?> PostAsync(LogbookSettings settings,
                                                              Dictionary<string, string> fields,
                                                              CancellationToken cancel)
    {
        // This writes KEY into the caller's dictionary, so the same dictionary must not be reused
        // for a request that should go without a key.
        fields["KEY"] = settings.QrzLogbookKey;
        using var request = new HttpRequestMessage(HttpMethod.Post, Endpoint)
        {
            Content = new FormUrlEncodedContent(fields),
        };
        try
        {
            // The callsign is added to the User-Agent only when one is set, for example
            // "710Console/1.2.3 (G0ABC)". Otherwise the version stands alone.
            string station = settings.MyCall.Length > 0 ? " (" + settings.MyCall + ")" : "";
            // ToString(3) needs the version to have at least three components, or it throws. The
            // call sits inside the try, but only HttpRequestException and timeouts are caught.
            request.Headers.UserAgent.ParseAdd("710Console/" + UpdateService.CurrentVersion.ToString(3) + station);
            using HttpResponseMessage response = await _http.SendAsync(request, cancel);
            // The body is parsed whatever the HTTP status. An error page with no '=' pairs yields
            // an empty dictionary rather than null, so it ends up as a refusal with no reason, not
            // as offline.
            string body = await response.Content.ReadAsStringAsync(cancel);
            return ParseForm(body, '&', '=');
        }
        catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException && !cancel.IsCancellationRequested)
        {
            // TaskCanceledException is also what the client timeout raises; the !cancel gate keeps
            // deliberate cancellation (app closing mid-upload) out of the "offline" bucket.
            return null;
        }
    }

    /// <summary>
    /// QRZ appends " EXTENDED:…" to most failure REASON values; that tail is for developers and
    /// only clutters the message shown to someone wondering why their QSO didn't upload.
    /// </summary>
    private static string Clean(string reason)
    {
        // The live endpoint (probed 2026-07-28, Logbook API 2.5) wraps the real answer for an
        // undeliverable request in a 200-response preamble - "1|401|no REASON clause found.
        // Please use API version 2.0+ and… REASON:403 - The target of a secure connection
        // could not be retrieved, or was rejected - EXTENDED:… REASON:403 - …" - so the user
        // should only ever see what follows the LAST "REASON:" label rather than the preamble's
        // "1|401|no REASON clause found."
        int reasonAt = reason.LastIndexOf("REASON:", StringComparison.OrdinalIgnoreCase);
        // With "1|401|no REASON clause found. REASON:403 - rejected - EXTENDED:x", only " 403 -
        // rejected - " survives this step. Trim then gives "403 - rejected -". With no "REASON:"
        // label, the whole string is kept.
        if (reasonAt >= 0)
        {
            reason = reason[(reasonAt + "REASON:".Length)..];
        }
        // This searches only what is left after the last REASON: label, so an EXTENDED: tail
        // earlier in the preamble cannot cut the answer short.
        int extended = reason.IndexOf("EXTENDED:", StringComparison.OrdinalIgnoreCase);
        if (extended >= 0)
        {
            reason = reason[..extended];
        }
        return reason.Trim();
    }

    /// <summary>
    /// Parses "KEY=VALUE&KEY=VALUE" answers (also used for STATUS's DATA blob, which comes back
    /// form-encoded too). Values are percent-decoded and '+' becomes a space, as the server encoded
    /// them; keys are case-insensitive because QRZ is not consistent about user/USER style echoes.
    /// </summary>
    private static Dictionary<string, string> ParseForm(string text, char pairSeparator, char keySeparator)
    {
        // Case-insensitive keys let "Result" or "result" satisfy the "RESULT" lookups elsewhere.
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Trim removes a trailing newline from the body before splitting. RemoveEmptyEntries drops
        // the empty pieces left by "&&" or a leading or trailing '&'.
        foreach (string pair in text.Trim().Split(pairSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            int split = pair.IndexOf(keySeparator);
            // A split index above zero skips pairs with no '=' and pairs with an empty key, such
            // as "=x". If a key repeats, the later value wins.
            if (split > 0)
            {
                // '+' is turned into a space before unescaping, so a literal plus sent as %2B
                // survives as '+'.
                result[Uri.UnescapeDataString(pair[..split].Replace('+', ' '))] =
                    Uri.UnescapeDataString(pair[(split + 1)..].Replace('+', ' '));
            }
        }
        return result;
    }
}
