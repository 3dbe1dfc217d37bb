/*
 * Turns the CAT share state in a diagnostic snapshot into a plain-text timing report. Collect
 * passes the snapshot's CatShare state to BuildSummary. BuildSummary writes, in order: a header of
 * listener status and counters, the startup and recent lifecycle event lists, the first-command
 * trace, an aggregate latency block, and one detailed block per recorded transaction. Small
 * helpers render absent values as "N/A" or "Unavailable" and flag any millisecond figure above
 * 1000. No state is kept between calls, so each report depends only on the state passed in.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using FT710Remote.Cat;

namespace FT710Remote.Diagnostics
{
    public sealed class CatShareTimingDiagnosticCollector : IDiagnosticCollector
    {
        public DiagnosticSection Collect(DiagnosticSnapshot snapshot)
        {
            // The same summary string is passed as both content arguments of the section.
            var content = BuildSummary(snapshot.CatShare);
            return new DiagnosticSection(
                "CAT SHARE / HAMLIB TIMING",
                "cat-share-timing.log",
                content,
                content,
                true);
        }

        /// <summary>
        /// Builds the report from the given state alone. Every section ends with a blank line, so
        /// the trailing whitespace is trimmed once before returning.
        /// </summary>
        internal static string BuildSummary(CatShareDiagnosticState state)
        {
            var text = new StringBuilder();
            text.AppendLine("CAT SHARE / HAMLIB TIMING");
            text.AppendLine($"Hamlib NET rigctl: {state.HamlibState}; port {Port(state.HamlibPort)}; clients {state.HamlibConnectedClients}");
            text.AppendLine($"Raw CAT TCP: {state.RawCatState}; port {Port(state.RawCatPort)}; clients {state.RawCatConnectedClients}");
            text.AppendLine($"CAT baud: {(state.CatBaud <= 0 ? "Unavailable" : state.CatBaud.ToString(CultureInfo.InvariantCulture))}");
            text.AppendLine($"Active COM port: {state.ActiveComPort}");
            text.AppendLine($"Current broker queue depth: {state.BrokerQueueDepth}");
            text.AppendLine($"Oldest queued command age: {state.OldestQueuedCommandAgeMs:0.000} ms");
            text.AppendLine($"Coalesced/obsolete background polls skipped: {state.CoalescedPollCount}");
            // A null ReconnectCount fails the int pattern and prints "Unavailable" instead of a
            // number.
            text.AppendLine($"Reconnect count: {(state.ReconnectCount is int r ? r.ToString(CultureInfo.InvariantCulture) : "Unavailable")}");
            text.AppendLine($"Timeout count: {state.TimeoutCount}");
            text.AppendLine($"Retry count: {state.RetryCount}");
            // The transaction and lifecycle limits are fixed numbers written into the text. Only
            // the age limit is read from CatShareTimingRecorder.MaximumAge.
            text.AppendLine($"History limit: last {8000} transactions / {CatShareTimingRecorder.MaximumAge.TotalMinutes:0} minutes; " +
                            $"last {512} lifecycle events");
            text.AppendLine();

            text.AppendLine("CAT SHARE PERMANENT STARTUP / FIRST-CLIENT EVENTS");
            // Events are sorted by Sequence rather than listed in stored order. This matches the
            // recent-events list below, and entries with equal Sequence keep their input order
            // because OrderBy is stable.
            foreach (var lifecycle in state.StartupLifecycleEvents.OrderBy(e => e.Sequence))
            {
                text.AppendLine($"  {Stamp(lifecycle.Timestamp)} #{lifecycle.Sequence:D8} [{lifecycle.ClientId}] {lifecycle.Stage} | {lifecycle.Detail}");
            }
            // The empty-list message is written after the loop. An empty section still gets a line
            // of its own instead of a bare heading.
            if (state.StartupLifecycleEvents.Count == 0)
            {
                text.AppendLine("  No listener or client lifecycle events were captured.");
            }
            text.AppendLine();

            text.AppendLine("CAT SHARE RECENT CONNECTION EVENTS (BOUNDED)");
            foreach (var lifecycle in state.LifecycleEvents.OrderBy(e => e.Sequence))
            {
                text.AppendLine($"  {Stamp(lifecycle.Timestamp)} #{lifecycle.Sequence:D8} [{lifecycle.ClientId}] {lifecycle.Stage} | {lifecycle.Detail}");
            }
            if (state.LifecycleEvents.Count == 0)
            {
                text.AppendLine("  No recent listener or client lifecycle events were captured.");
            }
            text.AppendLine();

            text.AppendLine("CAT SHARE STARTUP / FIRST-COMMAND TRACE");
            text.AppendLine("First GET and SET commands for frequency, mode, and PTT are retained independently of rolling history.");
            // Startup transactions are sorted by arrival time. A command that never reached the
            // radio has a null raw CAT string, which prints the "served without radio CAT" note,
            // and its write stamp prints "N/A".
            foreach (var transaction in state.StartupTransactions.OrderBy(t => t.ReceivedAt))
            {
                text.AppendLine(
                    $"  {Stamp(transaction.ReceivedAt)} [{transaction.ClientId}] {transaction.CommandType} | Hamlib {transaction.SafeCommandText} | " +
                    $"CAT write {Stamp(transaction.RadioWrittenAt)} {transaction.SafeRawCatCommand ?? "N/A (served without radio CAT)"} | " +
                    $"returned {Stamp(transaction.HamlibResultReturnedAt)} | total {Ms(transaction.TotalElapsedMs)}");
            }
            if (state.StartupTransactions.Count == 0)
            {
                text.AppendLine("  No frequency, mode, or PTT commands were captured.");
            }
            text.AppendLine();

            // The aggregate latency block comes before the per-command detail and uses the same
            // transaction list.
            AppendLatencySummary(text, state.Transactions);
            foreach (var transaction in state.Transactions.OrderBy(t => t.ReceivedAt))
            {
                text.AppendLine();
                // Only the total, queue-wait and radio round-trip times are checked; gate wait and
                // gate held time are not. A null duration compares false, so it never triggers the
                // banner. For example, a total of 1200 ms adds the SLOW STAGE tag even if every
                // other stage is fast.
                var highlight = transaction.TotalElapsedMs > 1000 || transaction.QueueWaitMs > 1000 || transaction.RadioRoundTripMs > 1000;
                text.AppendLine($"COMMAND #{transaction.CommandId} [{transaction.ClientId}] {transaction.CommandType}{(highlight ? "  *** >1000 ms SLOW STAGE ***" : "")}");
                text.AppendLine($"  Source: HAMLIB NET rigctl; priority: {transaction.Priority}");
                text.AppendLine($"  Safe Hamlib command: {transaction.SafeCommandText}");
                text.AppendLine($"  Received from Hamlib: {Stamp(transaction.ReceivedAt)}");
                text.AppendLine($"  Handed to CatBroker: {Stamp(transaction.BrokerSubmittedAt)}");
                text.AppendLine($"  CatBroker gate acquired: {Stamp(transaction.BrokerAcquiredAt)}");
                // Value prints the queue depth with the invariant culture, or "N/A" when no depth
                // was recorded.
                text.AppendLine($"  Broker queue depth at submit: {Value(transaction.BrokerQueueDepth)}");
                text.AppendLine($"  Written to FT-710: {Stamp(transaction.RadioWrittenAt)}");
                text.AppendLine($"  Safe raw CAT: {transaction.SafeRawCatCommand ?? "N/A (served without radio CAT)"}");
                text.AppendLine($"  FT-710 reply received: {Stamp(transaction.RadioReplyReceivedAt)}");
                text.AppendLine($"  Safe FT-710 reply: {transaction.SafeRadioReply ?? "N/A"}");
                text.AppendLine($"  Returned to Hamlib: {Stamp(transaction.HamlibResultReturnedAt)}");
                text.AppendLine($"  CatBroker gate released: {Stamp(transaction.BrokerReleasedAt)}");
                text.AppendLine($"  Safe Hamlib reply: {transaction.SafeHamlibReply ?? "N/A"}");
                text.AppendLine($"  Total elapsed: {Ms(transaction.TotalElapsedMs)}");
                text.AppendLine($"  Wait for CatBroker gate: {Ms(transaction.BrokerWaitMs)}");
                text.AppendLine($"  Broker queue wait: {Ms(transaction.QueueWaitMs)}");
                text.AppendLine($"  Radio round trip: {Ms(transaction.RadioRoundTripMs)}");
                text.AppendLine($"  CatBroker gate held: {Ms(transaction.BrokerHeldMs)}");
                text.AppendLine($"  Timeout: {(transaction.TimedOut ? "YES" : "NO")}; retries: {transaction.RetryCount}");
                text.AppendLine("  Ordered events:");
                // Per-transaction events are sorted by Sequence. Each event carries its own Slow
                // flag, so its marker does not depend on the stage checks above.
                foreach (var evt in transaction.Events.OrderBy(e => e.Sequence))
                {
                    text.AppendLine($"    {Stamp(evt.Timestamp)} #{evt.Sequence:D8} {evt.Stage}{(evt.Slow ? "  *** >1000 ms ***" : "")} | {evt.Detail}");
                }
            }
            if (state.Transactions.Count == 0)
            {
                // This note appears only after an empty detail loop. The latency summary above it
                // will then show zero samples and "N/A" aggregates.
                text.AppendLine("No Hamlib commands were captured in the bounded history (Hamlib may be inactive).");
            }

            return text.ToString().TrimEnd();
        }

        private static void AppendLatencySummary(StringBuilder text, IReadOnlyList<CatShareTimingRecord> transactions)
        {
            // Nulls are filtered separately for each metric. "Commands sampled" counts only
            // records with a total, so the queue and radio aggregates may cover a different number
            // of commands.
            var totals = transactions.Where(t => t.TotalElapsedMs is not null).Select(t => t.TotalElapsedMs!.Value).ToArray();
            var queues = transactions.Where(t => t.QueueWaitMs is not null).Select(t => t.QueueWaitMs!.Value).ToArray();
            var radios = transactions.Where(t => t.RadioRoundTripMs is not null).Select(t => t.RadioRoundTripMs!.Value).ToArray();
            text.AppendLine("HAMLIB LATENCY SUMMARY");
            text.AppendLine($"Commands sampled: {totals.Length}");
            text.AppendLine($"Average total latency: {Aggregate(totals, true)}");
            text.AppendLine($"Maximum total latency: {Aggregate(totals, false)}");
            text.AppendLine($"Average broker queue wait: {Aggregate(queues, true)}");
            text.AppendLine($"Maximum broker queue wait: {Aggregate(queues, false)}");
            text.AppendLine($"Average radio round trip: {Aggregate(radios, true)}");
            text.AppendLine($"Maximum radio round trip: {Aggregate(radios, false)}");
        }

        /// <summary>
        /// Empty input returns "N/A" before Average or Max is called, because both throw on an
        /// empty sequence. For {200, 1400}, the average 800.000 ms is not flagged, while the
        /// maximum 1400.000 ms is.
        /// </summary>
        private static string Aggregate(double[] values, bool average)
        {
            if (values.Length == 0) return "N/A";
            var value = average ? values.Average() : values.Max();
            return $"{value:0.000} ms{(value > 1000 ? "  *** >1000 ms ***" : "")}";
        }

        /// <summary>
        /// The lifted comparison is false for null, and exactly 1000 is not flagged; 1000.5 would
        /// be.
        /// </summary>
        private static string Ms(double? value) => value is null ? "N/A" : $"{value.Value:0.000} ms{(value > 1000 ? "  *** >1000 ms ***" : "")}";
        /// <summary>
        /// Null timestamps print "N/A". The trailing Z is a literal in the format string.
        /// </summary>
        private static string Stamp(DateTimeOffset? value) => value?.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'", CultureInfo.InvariantCulture) ?? "N/A";
        private static string Value(int? value) => value?.ToString(CultureInfo.InvariantCulture) ?? "N/A";
        /// <summary>
        /// Zero or negative ports print "Unavailable" rather than the number.
        /// </summary>
        private static string Port(int port) => port <= 0 ? "Unavailable" : port.ToString(CultureInfo.InvariantCulture);
    }
}
