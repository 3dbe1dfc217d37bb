using System.Collections.Concurrent;

namespace FT710Remote.Tests.Radio;

/// <summary>Keeps every report as it is made, on the reporting thread.</summary>
internal sealed class ProgressLog<T>(Action<T>? onReport = null) : IProgress<T>
{
    public ConcurrentQueue<T> Items { get; } = new();

    public void Report(T value)
    {
        Items.Enqueue(value);
        onReport?.Invoke(value);
    }
}
