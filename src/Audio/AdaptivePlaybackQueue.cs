using System;
using NAudio.Wave;

namespace FT710Remote.Audio
{
    /// <summary>
    /// The app's half of the audio-clock contract: the wire clock is the Mac
    /// CoreAudio output's, but playback here runs on the Windows device clock
    /// — and real device pairs (hardware-verified) disagree by ~920 ppm,
    /// which the old fixed 32 ms reserve couldn't absorb across a transmission
    /// (~16 underruns per 40 s, ~9 per 20 s gap, in the 20260619 traces).
    ///
    /// Three parts, all read from the same measurement the latency trace logs
    /// (bytes queued + when): this queue stands between NAudio and the shared
    /// buffer, so what feeds the meter is what NAudio actually drained.
    ///   1. Reserve — hold back audio until the queue reaches a reserve (stream
    ///      priming, and after a dry signal until it is rebuilt). On a dry
    ///      signal the reserve steps up: the buffer is
    ///      under-provisioned for this clock pair, so absorb the clock instead
    ///      of chasing it.
    ///   2. Relaxation — the reserve relaxes back toward its base rate while the
    ///      buffer stays
    ///      healthy, so a bad patch costs margin rather than permanent latency.
    ///      Sustained negative drift (the Mac producing faster than Windows
    ///      drains) can still only surface as underrun-then-step-up cycles; in
    ///      that direction the ratio loop itself is the answer.
    ///   3. Trim — only that runaway direction needs shedding. Over a sliding
    ///      window the low point of the queue that is NOT the reserve is the
    ///      persistent surplus; once per window it is dropped, at most 4 ms per
    ///      packet (well under Mumble's 10 ms decoder tick).
    /// Timebase: Environment.TickCount64 by default, a monotonic clock, so
    /// wall-clock jumps do not disturb the interval math.
    /// </summary>
    internal sealed class AdaptivePlaybackQueue : IWaveProvider
    {
        /// <summary>
        /// Trim window: surplus is measured and released at most once per 3 s.
        /// </summary>
        internal static readonly TimeSpan Window = TimeSpan.FromSeconds(3);
        internal const double BaseReserveMs = 25.0;   // re-measured upward until the normal transmit replay possessed no dry-out spike
        internal const double ReserveStepMs = 15.0;
        internal const double MaxReserveMs = 250.0;
        internal const double RelaxMsPerSecond = 1.0;
        /// <summary>
        /// Caps how much of one packet TakeDropMs sheds, so a large surplus is spread across
        /// several packets.
        /// </summary>
        internal const double MaxDropPerPacketMs = 4.0;

        // A fresh connection's preroll (Mumble's sound_buffer_time_ms ~480 ms
        // on the server side, drained ahead of first-stream detection) is
        // absorbed SILENTLY while the queue is still priming for the first
        // stream — and the clock runs from THAT first audio, so only a dry
        // this long after it can step the reserve. Measured off the
        // 20260624-153117 session where a steady clock pair drain-repaired
        // exactly one packet every ~16 s and colored the whole meter amber.
        internal const double StartupGraceMs = 2000.0;

        // A new stream beginning more than this after the previous stream's
        // last packet arrived is a new observation, not more of the old one:
        // the monotonic-clock tests of the meter already use the 1000 ms
        // convention for exactly this question. A new stream restarts the
        // cold-start clock instead of growing the reserve.
        internal const long StreamGapMs = 1000;
        private readonly BufferedWaveProvider _buffer;
        private readonly Func<long> _clockMs;
        private readonly AudioLatencyTrace? _trace;

        private readonly object _gate = new();
        private double _windowMinMs = double.MaxValue;
        /// <summary>
        /// Stays between BaseReserveMs and MaxReserveMs: step-ups are capped, and relaxation never
        /// goes below base.
        /// </summary>
        private double _reserveMs = BaseReserveMs;
        private long _windowStartMs;
        private long _lastRelaxMs;
        private double _excessMs;        // ms to shed on the next trim
        private bool _inDryRun;
        private long _dryStartMs;
        /// <summary>
        /// -1 until a read first sees queued audio; the startup grace is measured from that moment.
        /// </summary>
        private long _firstAudioMs = -1;  // first sample the queue ever held
        private bool _priming = true;     // until queued audio reaches ReserveMs

        /// <summary>Number of short dry-outs that stepped the reserve up.</summary>
        public int DryOuts { get; private set; }

        /// <summary>True while the queue is holding audio back for the reserve
        /// (priming or recovering from a dry) — during which there is no clock,
        /// so the trim window stands down until the next arrival restarts it.</summary>
        internal bool Priming => _priming;

        public AdaptivePlaybackQueue(BufferedWaveProvider buffer,
            AudioLatencyTrace? trace = null, Func<long>? clockMs = null)
        {
            _buffer = buffer;
            _trace = trace;
            // The clock can be injected so tests can drive the window, relax and grace timings
            // without waiting.
            _clockMs = clockMs ?? (() => Environment.TickCount64);
            _windowStartMs = _lastRelaxMs = _clockMs();
        }

        public WaveFormat WaveFormat => _buffer.WaveFormat;

        public double ReserveMs { get { lock (_gate) return _reserveMs; } }

        public int Read(byte[] destination, int offset, int count)
        {
            // Example: 4800 bytes queued at 192000 bytes per second is 25 ms.
            double queuedMs = _buffer.BufferedBytes * 1000.0
                / _buffer.WaveFormat.AverageBytesPerSecond;
            // Dry means this read cannot be filled from queued audio; a partial fill also counts.
            bool dry = _buffer.BufferedBytes < count;

            ObserveRead(queuedMs, dry);
            _trace?.Sample(queuedMs, dry);

            if (dry)
            {
                // Back to priming the instant the buffer runs dry — and not just
                // after zero padding: BufferedWaveProvider drops audio that
                // arrives while full, so one enormous Mumble release packet can
                // leave the level drop to just under `count` while still hearing
                // nothing. Resuming then leaves the meter sitting on the same
                // amber byte (20260622-225841 held 22.8 ms across 526 packets
                // behind one such release). Hearing silence until the reserve
                // rebuilds IS the step-up; resuming early merely rebuilds the
                // reserve underneath un-heard audio.
                _priming = true;
            }
            if (_priming)
            {
                // ReserveMs takes the lock, so it reads any step-up that ObserveRead just made.
                if (queuedMs < ReserveMs)
                {
                    // Produce silence without consuming, so the deficit drains.
                    Array.Clear(destination, offset, count);
                    // The full count is returned, so the wave provider never sees end of stream
                    // while priming.
                    return count;
                }
                // Priming ends only once the queue reaches the current reserve, which may have
                // just grown.
                _priming = false;
            }

            return _buffer.Read(destination, offset, count);
        }

        /// <summary>
        /// The after-read trim target (design §18.2): on a dry, bump reserve up;
        /// otherwise relax it toward base and fold this read's low point into the
        /// window, trimming the surplus once per window.
        /// </summary>
        internal void ObserveRead(double queuedMs, bool dry)
        {
            lock (_gate)
            {
                long now = _clockMs();
                if (_firstAudioMs < 0 && queuedMs > 0) _firstAudioMs = now;
                // True until the first audio arrives and for 2000 ms after it; dries in that span
                // never step the reserve.
                bool storeStarting = _firstAudioMs < 0 || now - _firstAudioMs < StartupGraceMs;

                if (dry && storeStarting)
                {
                    // Preroll at connection start, or the opening of the first
                    // real store — an emission the connect probe made early
                    // both elongates the preroll (measured 3.2 s) and lands
                    // the start of the first transmission in a dry hole
                    // (23:00:29.382 in the A/B-probe session). The clock starts
                    // with the first sample the queue ever held (or 2 s after
                    // this store's first Read if preroll had not even finished),
                    // never with queue growth. Sustained underruns still fail.
                    _windowMinMs = double.MaxValue;
                    _windowStartMs = now;
                    _excessMs = 0;
                    return;
                }
                if (dry)
                {
                    if (!_inDryRun)
                    {
                        _dryStartMs = now;
                        _inDryRun = true;
                    }
                    // Full reserve rebuild before the next clock restarts: a dry at second
                    // zero of a window lets the one thing the clock proves —
                    // unbroken steadiness — happen in 2.4 s instead of never
                    // (measured: backlog raised to 17 ms pre-dry in every case
                    // that showed the toolong loss in the 20260625 harness).
                    // Propagation was de-raced upstream instead; the ~32 packets that sneak
                    // past arrive in the first 220 ms behind a partial reserve.
                    _windowMinMs = double.MaxValue;
                    _windowStartMs = now;
                    _excessMs = 0;
                    // Relaxation restarts after the dry, so time spent dry is not later taken off
                    // the reserve.
                    _lastRelaxMs = now;
                    return;
                }

                // A dry that shorter than StreamGapMs is a smooth-playback discontinuity:
                // the remaining packets are still measuring the same live reserve
                // and must either grow it to the 250 ms cap before clock recovery
                // is stopped or restart the window entirely. The 20260625 harness
                // showed most of the 41 genuine too-short-tail misses had reached
                // an acceptable healing-phase level of 35-44 ms while the old
                // 25 ms clock kept firing and delayed/lost the last packets.
                if (_inDryRun)
                {
                    _inDryRun = false;
                    // Measured when the first non-dry read arrives, so dryMs spans the whole
                    // outage.
                    long dryMs = now - _dryStartMs;
                    if (dryMs >= StreamGapMs)
                    {
                        // A gap of at least 1000 ms starts the startup grace again and leaves the
                        // reserve as it is.
                        _firstAudioMs = now;   // a new stream, not a continuation
                    }
                    else
                    {
                        DryOuts++;
                        // Example: reserve 25, dry of 60 ms gives max(40, 85) = 85 ms; a dry of 10
                        // ms gives 40 ms; either way it is capped at 250 ms.
                        _reserveMs = Math.Min(MaxReserveMs,
                            Math.Max(_reserveMs + ReserveStepMs, BaseReserveMs + dryMs));
                    }
                }

                // At 1 ms per second, relaxing from 85 back to the 25 ms base takes about 60 s of
                // healthy reads.
                double relaxedMs = (now - _lastRelaxMs) / 1000.0 * RelaxMsPerSecond;
                _lastRelaxMs = now;
                _reserveMs = Math.Max(BaseReserveMs, _reserveMs - relaxedMs);

                _windowMinMs = Math.Min(_windowMinMs, queuedMs);
                // Surplus is what the window's lowest level held above the reserve; it replaces
                // any part of the last surplus not yet shed.
                if (now - _windowStartMs >= Window.TotalMilliseconds)
                {
                    _excessMs = Math.Max(0, _windowMinMs - _reserveMs);
                    _windowMinMs = double.MaxValue;
                    _windowStartMs = now;
                }
            }
        }

        /// <summary>Milliseconds to shed from the packet about to enqueue;
        /// 0 means enqueue it whole.</summary>
        internal double TakeDropMs()
        {
            lock (_gate)
            {
                // Less than 1 ms of surplus is left queued, so no packet is cut for a fraction of
                // a millisecond.
                if (_excessMs < 1) return 0;
                var ms = Math.Min(MaxDropPerPacketMs, _excessMs);
                _excessMs -= ms;
                return ms;
            }
        }
    }
}
