using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace FT710Remote.Infrastructure;

/// <summary>
/// Executes one reconfiguration at a time and keeps only the most recent request waiting. This
/// deliberately drops every superseded intermediate, so only the reconfiguration matching the
/// final request runs, never a transition per event.
///
/// Ordinary commands use <see cref="SubmitOrdered"/> and are NEVER discarded; a <see cref="Submit"/>
/// withdraws only older queued reconfigurations. The drain loop runs until empty, so a
/// transition submitted while one is executing is not lost.
/// </summary>
public sealed class LatestPendingTransitionWorker : IDisposable
{
    private readonly record struct PendingTransition(Func<Task> Action, bool Replaceable);

    private readonly object _gate = new();
    private readonly LinkedList<PendingTransition> _pending = new();
    private readonly Action<Exception>? _reportError;
    private TaskCompletionSource _idle = null!;
    private bool _running;
    private bool _disposed;

    public LatestPendingTransitionWorker(Action<Exception>? reportError = null)
    {
        _reportError = reportError;
    }

    /// <summary>
    /// Supersedes any queued reconfiguration.
    /// </summary>
    public bool Submit(Action transition) => Submit(transition, replaceable: true);

    /// <summary>
    /// Enqueue an ordinary command without discarding anything already queued. A queued
    /// reconfiguration survives it and is withdrawn only by a newer <see cref="Submit"/>.
    /// </summary>
    public bool SubmitOrdered(Action command) => Submit(command, replaceable: false);

    /// <summary>
    /// Asynchronous form: the drain loop awaits each transition, so a reconfiguration that awaits
    /// real disposal cannot overlap the next one.
    /// </summary>
    public bool SubmitAsync(Func<Task> transition) => Enqueue(transition, replaceable: true);

    private bool Submit(Action transition, bool replaceable)
    {
        ArgumentNullException.ThrowIfNull(transition);
        return Enqueue(() =>
        {
            transition();
            return Task.CompletedTask;
        }, replaceable);
    }

    private bool Enqueue(Func<Task> transition, bool replaceable)
    {
        ArgumentNullException.ThrowIfNull(transition);
        lock (_gate)
        {
            if (_disposed) return false;
            if (replaceable)
            {
                var node = _pending.First;
                while (node is not null)
                {
                    var next = node.Next;
                    // Drop only queued reconfigurations. Ordinary commands stay in order, and the
                    // one running now was already removed by the drain loop, so it still finishes.
                    if (node.Value.Replaceable) _pending.Remove(node);
                    node = next;
                }
            }
            _pending.AddLast(new PendingTransition(transition, replaceable));
            // A drain loop is already running and will pick this entry up before it exits, so
            // starting a second one would run two transitions at once.
            if (_running) return true;
            _running = true;
            // A fresh source for each busy period. Continuations run asynchronously, so awaiting
            // callers don't resume inside the drain loop.
            _idle = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            _ = Task.Run(Drain);
            return true;
        }
    }

    /// <summary>Completes once the queue is drained and no transition is in flight.</summary>
    public Task WaitForIdleAsync()
    {
        // When the worker is not running, the last source may already be completed or never
        // created, so return a completed task instead.
        lock (_gate) return _running ? _idle.Task : Task.CompletedTask;
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _disposed = true;
            // Clearing withdraws what is still waiting, but a transition already executing still
            // runs to the end.
            _pending.Clear();
        }
    }

    private async Task Drain()
    {
        for (;;)
        {
            Func<Task>? next;
            TaskCompletionSource idle;
            lock (_gate)
            {
                var first = _pending.First;
                next = first?.Value.Action;
                if (next is not null) _pending.RemoveFirst();
                // Take the idle source under the same lock that clears _running, so an Enqueue
                // racing with this exit starts a new loop with its own source.
                idle = next is null ? _idle : null!;
                if (next is null) _running = false;
            }
            if (next is null)
            {
                idle.TrySetResult();
                return;
            }
            try
            {
                // Each transition is awaited before the next one is dequeued, so async
                // reconfigurations never overlap.
                await next().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Errors from a transition or from the reporter must not end the loop, or the
                // queue would stall with _running still true.
                try { _reportError?.Invoke(ex); } catch { }
            }
        }
    }
}
