/*
 * Puts every CAT caller behind one SemaphoreSlim, so the transport sees exactly one command and
 * its reply at a time, and offers three ways in. Calls from any client other than the console, and
 * the console's TX0; and TX1;, are Medium priority and take the gate strictly in arrival order
 * through a ticket list. All other console calls are Background and stand aside while any Medium
 * caller is pending. TryPollCommand takes the gate only if it is free at once and no Medium caller
 * waits. ExecuteAcquired runs the command, releases the gate, retires the ticket and then
 * publishes timing to observers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace FT710Remote.Cat
{
    /// <summary>
    /// Serialises every CAT client (cockpit, keyer, ...) onto one transport.
    /// A complete request/response pair is atomic: no client sees another's reply.
    /// </summary>
    public sealed class CatBroker : ITransport, System.IDisposable
    {
        public const string ConsoleClient = "console";

        private readonly ITransport _transport;
        /// <summary>
        /// Held for the whole of one transport call; Open, Close, SetCwKey and Dispose take it as
        /// well, so they never cut into a transaction.
        /// </summary>
        private readonly SemaphoreSlim _transactionGate = new(1, 1);
        /// <summary>
        /// Set while no Medium caller is pending; Background callers block on it.
        /// </summary>
        private readonly ManualResetEventSlim _priorityIdle = new(initialState: true);
        private readonly object _priorityOrderGate = new();
        /// <summary>
        /// FIFO of Medium tickets: only the caller whose node is first may try the gate, and its
        /// node stays first until its transaction has ended.
        /// </summary>
        private readonly LinkedList<long> _priorityOrder = [];
        /// <summary>
        /// Submit time, in monotonic ticks, of each caller still waiting for the gate, keyed by a
        /// per-call id.
        /// </summary>
        private readonly ConcurrentDictionary<long, long> _queuedSince = new();
        private long _nextPriorityOrder;
        /// <summary>
        /// Medium callers queued or running; Background and poll callers defer while it is
        /// non-zero.
        /// </summary>
        private int _priorityWaiters;
        /// <summary>
        /// Callers inside Command that have not yet taken the gate.
        /// </summary>
        private int _waitingTransactions;
        private long _nextQueuedId;
        /// <summary>
        /// Polls that TryPollCommand gave up on because the gate was busy or a Medium caller was
        /// pending.
        /// </summary>
        private long _coalescedPollCount;
        /// <summary>
        /// 0 or 1, kept as an int so Dispose can flip it with Interlocked.Exchange.
        /// </summary>
        private int _disposed;

        public CatBroker(ITransport transport)
        {
            _transport = transport ?? throw new ArgumentNullException(nameof(transport));
        }

        internal ITransport TransportForTesting => _transport;
        /// <summary>
        /// Raised after every transaction, failed ones included, once the gate has been released.
        /// </summary>
        public event Action<CatTransaction> TransactionCompleted;

        public bool IsOpen => Volatile.Read(ref _disposed) == 0 && _transport.IsOpen;
        public bool SupportsCwKeying => _transport.SupportsCwKeying;
        /// <summary>
        /// Clamped at zero because the counter is updated without a lock.
        /// </summary>
        public int CurrentQueueDepth => Math.Max(0, Volatile.Read(ref _waitingTransactions));
        public long CoalescedPollCount => Interlocked.Read(ref _coalescedPollCount);
        public TimeSpan OldestQueuedCommandAge
        {
            get
            {
                var submitted = _queuedSince.Values.ToArray();
                // The smallest tick value belongs to the oldest waiter; with no waiters the age is
                // zero.
                return submitted.Length == 0 ? TimeSpan.Zero : Stopwatch.GetElapsedTime(submitted.Min());
            }
        }

        public void Open()
        {
            ThrowIfDisposed();
            // Waits behind any running transaction so the transport is not opened in the middle of
            // a command.
            _transactionGate.Wait();
            try { _transport.Open(); }
            finally { _transactionGate.Release(); }
        }

        public void Close()
        {
            // After Dispose this does nothing, where Open and SetCwKey throw instead.
            if (Volatile.Read(ref _disposed) != 0)
                return;
            _transactionGate.Wait();
            try { _transport.Close(); }
            finally { _transactionGate.Release(); }
        }

        public void SetCwKey(bool down)
        {
            ThrowIfDisposed();
            _transactionGate.Wait();
            try { _transport.SetCwKey(down); }
            finally { _transactionGate.Release(); }
        }

        public string Command(string cmd, bool expectReply = true, int timeoutMs = 600) =>
            Command(ConsoleClient, cmd, expectReply, timeoutMs, CancellationToken.None);

        public bool TryPollCommand(string cmd, bool expectReply, out string response, int timeoutMs = 600)
        {
            ThrowIfDisposed();
            var command = NormalizeSingleCommand(cmd);
            // Only reads can be skipped without effect, so the caller must want the reply.
            if (!expectReply)
                throw new ArgumentException("Only side-effect-free CAT reads may be coalesced.", nameof(expectReply));
            if (timeoutMs <= 0)
                throw new ArgumentOutOfRangeException(nameof(timeoutMs));

            var submittedStamp = CatTimingStamp.Capture();
            // Never blocks: it gives way to any pending Medium caller, and Wait(0) takes the gate
            // only if it is free right now; false with a null response means the poll was not
            // sent.
            if (Volatile.Read(ref _priorityWaiters) != 0 || !_transactionGate.Wait(0))
            {
                Interlocked.Increment(ref _coalescedPollCount);
                response = null;
                return false;
            }

            var acquiredStamp = CatTimingStamp.Capture();
            // ExecuteAcquired releases the gate taken above.
            response = ExecuteAcquired(
                ConsoleClient,
                command,
                expectReply,
                timeoutMs,
                submittedStamp,
                acquiredStamp,
                queueDepthAtSubmit: 0,
                CatCommandPriority.Low);
            return true;
        }

        public string Command(
            string clientId,
            string cmd,
            bool expectReply = true,
            int timeoutMs = 600,
            CancellationToken cancellationToken = default)
        {
            ThrowIfDisposed();
            if (string.IsNullOrWhiteSpace(clientId))
                throw new ArgumentException("A CAT client id is required.", nameof(clientId));
            var command = NormalizeSingleCommand(cmd);
            if (timeoutMs <= 0)
                throw new ArgumentOutOfRangeException(nameof(timeoutMs));

            // Decided on the normalised command: client "keyer" with FA; is Medium, the console
            // with TX1 (normalised to TX1;) is Medium, the console with FA is Background.
            var priority = !string.Equals(clientId, ConsoleClient, StringComparison.Ordinal)
                || command is "TX0;" or "TX1;"
                    ? CatCommandPriority.Medium
                    : CatCommandPriority.Background;
            var submittedStamp = CatTimingStamp.Capture();
            // Increment counts this caller too, so with two callers already waiting it returns 3
            // and the recorded depth is 2.
            var queueDepthAtSubmit = Math.Max(0, Interlocked.Increment(ref _waitingTransactions) - 1);
            var queuedId = Interlocked.Increment(ref _nextQueuedId);
            LinkedListNode<long> priorityNode = null;
            _queuedSince[queuedId] = submittedStamp.MonotonicTicks;
            try
            {
                if (priority == CatCommandPriority.Medium)
                {
                    Interlocked.Increment(ref _priorityWaiters);
                    // Reset before the ticket is queued, so Background callers arriving from now
                    // on hold back.
                    _priorityIdle.Reset();
                    lock (_priorityOrderGate)
                        priorityNode = _priorityOrder.AddLast(Interlocked.Increment(ref _nextPriorityOrder));
                    // Waits until this ticket is first in line, then for the running transaction
                    // to release the gate.
                    WaitForPriorityTurn(priorityNode, cancellationToken);
                    _transactionGate.Wait(cancellationToken);
                }
                else
                {
                    // A Background caller first waits until no Medium caller is pending.
                    _priorityIdle.Wait(cancellationToken);
                    // Retries every millisecond, and if a Medium caller has appeared meanwhile it
                    // waits for the Medium queue to drain again before retrying.
                    while (!_transactionGate.Wait(1, cancellationToken))
                    {
                        if (Volatile.Read(ref _priorityWaiters) != 0)
                            _priorityIdle.Wait(cancellationToken);
                    }
                }
            }
            catch
            {
                // On cancellation or a disposed gate, the counters and the age entry are undone,
                // and a Medium ticket is retired so the next Medium caller can move.
                Interlocked.Decrement(ref _waitingTransactions);
                _queuedSince.TryRemove(queuedId, out _);
                if (priority == CatCommandPriority.Medium)
                    CompletePriorityWaiter(priorityNode);
                throw;
            }
            // The gate is held from here, so this caller no longer counts as waiting.
            Interlocked.Decrement(ref _waitingTransactions);
            _queuedSince.TryRemove(queuedId, out _);

            var acquiredStamp = CatTimingStamp.Capture();
            return ExecuteAcquired(
                clientId,
                command,
                expectReply,
                timeoutMs,
                submittedStamp,
                acquiredStamp,
                queueDepthAtSubmit,
                priority,
                priorityNode);
        }

        private string ExecuteAcquired(
            string clientId,
            string command,
            bool expectReply,
            int timeoutMs,
            CatTimingStamp submittedStamp,
            CatTimingStamp acquiredStamp,
            int queueDepthAtSubmit,
            CatCommandPriority priority,
            LinkedListNode<long> priorityNode = null)
        {
            // Taken just before the transport call and used as the write time when the transport
            // does not report its own.
            var serialWriteStamp = CatTimingStamp.Capture();
            var stopwatch = Stopwatch.StartNew();
            string response = null;
            Exception exception = null;
            var replyStamp = default(CatTimingStamp);
            var transactionCompletedStamp = default(CatTimingStamp);
            var writeStartStamp = serialWriteStamp;
            try
            {
                // Checked inside the try, so a Dispose that happened while this caller waited
                // still has the gate released in finally.
                ThrowIfDisposed();
                response = _transport.Command(command, expectReply, timeoutMs);
                return response;
            }
            catch (Exception error)
            {
                exception = error;
                throw;
            }
            finally
            {
                stopwatch.Stop();
                // An instrumented transport reports its own write and reply times; otherwise the
                // pre-call stamp and the current time are used.
                if (_transport is IInstrumentedCatTransport instrumentedWrite)
                    writeStartStamp = instrumentedWrite.LastWriteStamp ?? serialWriteStamp;
                replyStamp = (_transport as IInstrumentedCatTransport)?.LastReplyStamp
                    ?? CatTimingStamp.Capture();
                // The transport is released before completion events and scheduler
                // bookkeeping so observer work cannot extend the exclusive window.
                _transactionGate.Release();
                transactionCompletedStamp = CatTimingStamp.Capture();
                // The ticket leaves the head only now, after the gate is released, so the next
                // Medium caller starts only once this transaction is over.
                if (priorityNode != null)
                    CompletePriorityWaiter(priorityNode);
                // Published whether the command returned or threw; on failure the response is null
                // and the exception is recorded before it propagates.
                PublishTransaction(new CatTransaction(
                    replyStamp.Utc,
                    clientId.Trim(),
                    command,
                    response,
                    expectReply,
                    stopwatch.Elapsed,
                    exception,
                    submittedStamp.Utc,
                    writeStartStamp.Utc,
                    Stopwatch.GetElapsedTime(submittedStamp.MonotonicTicks, writeStartStamp.MonotonicTicks),
                    timingContextId: CatTimingContext.CommandId,
                    submittedStamp: submittedStamp,
                    serialWriteStamp: writeStartStamp,
                    replyStamp: replyStamp,
                    queueDepthAtSubmit: queueDepthAtSubmit,
                    priority: priority,
                    acquiredStamp: acquiredStamp,
                    transactionCompletedStamp: transactionCompletedStamp));
            }
        }

        private void WaitForPriorityTurn(LinkedListNode<long> node, CancellationToken token)
        {
            lock (_priorityOrderGate)
            {
                // Monitor.Wait releases the lock while waiting, and the 25 ms timeout lets a
                // cancelled token be noticed even when no pulse arrives.
                while (!ReferenceEquals(_priorityOrder.First, node))
                {
                    token.ThrowIfCancellationRequested();
                    Monitor.Wait(_priorityOrderGate, 25);
                }
            }
        }

        private void CompletePriorityWaiter(LinkedListNode<long> node)
        {
            if (node != null)
            {
                lock (_priorityOrderGate)
                {
                    // List is null once the node has been removed.
                    if (node.List != null)
                        _priorityOrder.Remove(node);
                    // Wakes every waiting Medium caller to check whether its ticket is now first.
                    Monitor.PulseAll(_priorityOrderGate);
                }
            }
            // The last Medium caller to finish reopens the way for Background callers.
            if (Interlocked.Decrement(ref _priorityWaiters) == 0)
                _priorityIdle.Set();
        }

        private static string NormalizeSingleCommand(string command)
        {
            if (string.IsNullOrWhiteSpace(command))
                throw new ArgumentException("CAT command cannot be empty.", nameof(command));
            command = command.Trim();
            var terminator = command.IndexOf(';');
            // Examples: " FA " becomes FA;, FA; stays as it is, and FA;FB; is rejected because its
            // first ';' is not the last character.
            if (terminator >= 0 && terminator != command.Length - 1)
                throw new ArgumentException("A CAT transaction must contain exactly one command.", nameof(command));
            // Non-ASCII and control characters such as CR are refused.
            if (command.Any(c => c > 0x7F || char.IsControl(c)))
                throw new ArgumentException("CAT commands must contain printable ASCII characters.", nameof(command));
            return terminator >= 0 ? command : command + ";";
        }

        private void ThrowIfDisposed()
        {
            ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        }

        private void PublishTransaction(CatTransaction transaction)
        {
            var handlers = TransactionCompleted;
            if (handlers == null)
                return;
            // Each handler is called separately, so one that throws does not stop the others.
            foreach (Action<CatTransaction> handler in handlers.GetInvocationList())
            {
                try { handler(transaction); }
                catch { /* Observers must not affect CAT delivery. */ }
            }
        }

        public void Dispose()
        {
            // Only the first call goes on, and IsOpen and every later call see the flag at once.
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
                return;

            // Waits for a running transaction to finish before the transport is disposed.
            _transactionGate.Wait();
            try { _transport.Dispose(); }
            finally
            {
                // Callers still queued each take the gate, fail and pass it on, so the gate and
                // the priority event stay undisposed while any of them waits.
                var noWaiters = Volatile.Read(ref _waitingTransactions) == 0;
                _transactionGate.Release();
                if (noWaiters)
                {
                    _transactionGate.Dispose();
                    _priorityIdle.Dispose();
                }
            }
        }
    }
}
