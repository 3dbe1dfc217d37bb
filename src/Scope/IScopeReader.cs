/*
 * Disposable scope source that raises FrameReady with ScopeFrameData and exposes Status,
 * IsStreaming and a long FrameCount.
 */
using System;

namespace FT710Remote.Scope
{
    internal interface IScopeReader : IDisposable
    {
        event Action<ScopeFrameData> FrameReady;
        string Status { get; }
        bool IsStreaming { get; }
        long FrameCount { get; }
        bool Start();
        void Stop();
    }
}
