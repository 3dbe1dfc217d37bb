namespace FT710Remote.Audio;

/// <summary>
/// Brickwall limiter with look-ahead. Each frame is delayed by the look-ahead window and
/// gained by the smallest gain needed anywhere in that window, released exponentially and
/// smoothed by a box filter; the output is finally clamped to the ceiling.
/// </summary>
internal sealed class LookaheadLimiter
{
    private readonly int _channels, _lookahead;
    private readonly float _ceiling;
    private readonly double _releaseCoef;
    private readonly float[] _delay;                 // ring of look-ahead frames
    private int _delayPos;
    // min gain over the look-ahead window, as a monotonic deque of (sample index, gain)
    private readonly long[] _minIndex;
    private readonly double[] _minGain;
    private int _minHead, _minCount;
    private long _sampleIndex;
    private readonly double[] _boxRing;              // the same window, box-filtered
    private int _boxPos;
    private double _boxSum;
    private int _sinceResum;

    public float LastReductionDb { get; private set; }
    private double _released = 1.0;

    public LookaheadLimiter(int channels, double rate, double lookaheadMs, double releaseMs, float ceiling)
    {
        _channels = channels;
        // At least one frame is kept so the ring and box filter never have zero length; 3 ms at
        // 48000 Hz gives 144 frames.
        _lookahead = Math.Max(1, (int)Math.Round(rate * lookaheadMs / 1000.0));
        _ceiling = ceiling;
        _releaseCoef = Math.Exp(-1 / (releaseMs * 0.001 * rate));
        _delay = new float[_lookahead * channels];
        // The deque holds up to lookahead+1 live entries; the two extra slots keep head and tail
        // from colliding when full.
        _minIndex = new long[_lookahead + 2];
        _minGain = new double[_lookahead + 2];
        _boxRing = new double[_lookahead];
        Reset();
    }

    public int LookaheadSamples => _lookahead;

    public void Reset()
    {
        Array.Clear(_delay);
        _delayPos = 0;
        _minHead = _minCount = 0;
        _sampleIndex = 0;
        // Filling with ones makes the first output frames pass at unity until real gains enter the
        // window.
        Array.Fill(_boxRing, 1.0);                // all-ones window = _released, in box form
        _boxPos = 0;
        _boxSum = _lookahead;                     //   (window full of ones)
        _released = 1.0;
        _sinceResum = 0;
        LastReductionDb = 0;
    }

    /// <summary>Takes one frame in and writes the delayed, gained frame into
    /// <paramref name="output"/> at index <paramref name="at"/>.</summary>
    public void Process(float[] frame, float[] output, int at)
    {
        double peak = 0;
        for (int ch = 0; ch < _channels; ch++) peak = Math.Max(peak, Math.Abs(frame[ch]));
        // Gain needed to bring this frame's peak to the ceiling; for example a peak of 1.68 with
        // ceiling 0.84 needs 0.5.
        double needed = peak > _ceiling ? (double)_ceiling / peak : 1.0;

        // Push onto the monotonic (min-gain) deque, evict what left the window.
        int cap = _minIndex.Length;
        while (_minCount > 0 && _minGain[(_minHead + _minCount - 1) % cap] >= needed) _minCount--;
        _minIndex[(_minHead + _minCount) % cap] = _sampleIndex;
        _minGain[(_minHead + _minCount) % cap] = needed;
        _minCount++;
        // Entries older than the window leave from the head; the newest entry always remains, so
        // the loop ends.
        while (_minIndex[_minHead] < _sampleIndex - _lookahead) { _minHead = (_minHead + 1) % cap; _minCount--; }
        double target = _minGain[_minHead];  // lowest gain this frame or within the look-ahead
        _sampleIndex++;

        // Instant attack, exponential release toward the target.
        _released = target < _released ? target : target + (_released - target) * _releaseCoef;

        // Box-filter the released gains over the look-ahead window so gain changes ramp
        // instead of stepping. Running sum, re-summed exactly every 4096 samples to bound
        // rounding drift.
        _boxSum += _released - _boxRing[_boxPos];
        _boxRing[_boxPos] = _released;
        _boxPos = (_boxPos + 1) % _lookahead;
        if (++_sinceResum >= 4096) { _boxSum = _boxRing.Sum(); _sinceResum = 0; }
        // Min with 1 keeps rounding in the running sum from producing gain above unity.
        double applied = Math.Min(1.0, _boxSum / _lookahead);

        // Gain the delayed frame, clamp it to the ceiling, and store the new frame.
        int pos = _delayPos * _channels;
        for (int ch = 0; ch < _channels; ch++)
        {
            // Gain is applied to the frame that entered lookahead frames ago, so reduction is
            // already ramped in when a peak reaches the output.
            double s = _delay[pos + ch] * applied;
            // Final hard clamp catches anything the smoothed gain did not fully bring under the
            // ceiling.
            output[at + ch] = (float)(s > _ceiling ? _ceiling : s < -_ceiling ? -_ceiling : s);
            // The slot is read before being overwritten, so the ring acts as exactly lookahead
            // frames of delay.
            _delay[pos + ch] = frame[ch];
        }
        _delayPos = (_delayPos + 1) % _lookahead;
        // Reported reduction is floored at -120 dB to avoid log of zero.
        LastReductionDb = (float)(20 * Math.Log10(Math.Max(applied, 1e-6)));
    }
}
