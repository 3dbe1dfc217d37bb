namespace FT710Remote.Audio;

/// <summary>
/// The newest samples of one audio path (channel 0 of what was captured or sent), kept for the
/// oscilloscope, the AF spectrum and the CW decoder. Capture threads push; display and decoder
/// threads read.
/// </summary>
public sealed class AudioVisualSource
{
    /// <summary>
    /// A power of two, so ring indexes wrap with a mask; 131072 samples is about 2.7 s at 48 kHz,
    /// the longest history the displays ask for.
    /// </summary>
    private const int Capacity = 131_072;

    private readonly float[] _ring = new float[Capacity];
    private readonly object _gate = new();
    private long _written;
    private int _sampleRate = 48_000;
    private long _pushes, _spectrumFrames, _oscilloscopeFrames;

    /// <summary>Rate of the held samples; 48 kHz until the first push.</summary>
    public int SampleRate => Volatile.Read(ref _sampleRate);

    public long PushCount => Interlocked.Read(ref _pushes);
    public long SpectrumFrames => Interlocked.Read(ref _spectrumFrames);
    public long OscilloscopeFrames => Interlocked.Read(ref _oscilloscopeFrames);

    /// <summary>
    /// Adds interleaved samples; only channel 0 is kept. A change of rate drops the older
    /// history, so one read never mixes two rates.
    /// </summary>
    public void Push(float[] samples, int count, int channels, int sampleRate, int offset = 0)
    {
        lock (_gate)
        {
            if (sampleRate != _sampleRate)
            {
                _written = 0;
                Volatile.Write(ref _sampleRate, sampleRate);
            }
            for (var i = offset; i + channels <= offset + count; i += channels)
                _ring[(int)(_written++ & (Capacity - 1))] = samples[i];
        }
        Interlocked.Increment(ref _pushes);
    }

    /// <summary>
    /// Copies the newest <paramref name="count"/> samples, oldest first, into the end of
    /// <paramref name="destination"/>; positions older than the held history are zero. Returns
    /// the samples' rate in Hz, which the spectrum scales its bins by, or 0 when nothing has
    /// been pushed since the last <see cref="Clear"/>.
    /// </summary>
    public int ReadLatest(float[] destination, int count)
    {
        count = Math.Min(count, Math.Min(destination.Length, Capacity));
        var start = destination.Length - count;
        lock (_gate)
        {
            if (_written == 0) return 0;
            for (var i = 0; i < count; i++)
            {
                var index = _written - count + i;
                destination[start + i] = index < 0 ? 0 : _ring[(int)(index & (Capacity - 1))];
            }
            return _sampleRate;
        }
    }

    /// <summary>
    /// The CW decoder's stream read: copies the samples pushed after <paramref name="position"/>
    /// (a count of pushed samples; negative means "from now"), oldest first, as many as fit, and
    /// moves the position past them. After a Clear or a rate change it starts again from the new
    /// history; samples older than the held history are lost. Returns the count copied.
    /// </summary>
    public int ReadFrom(ref long position, float[] destination)
    {
        lock (_gate)
        {
            if (position < 0) position = _written;
            if (position > _written) position = 0;
            position = Math.Max(position, _written - Capacity);
            var count = (int)Math.Min(_written - position, destination.Length);
            for (var i = 0; i < count; i++)
                destination[i] = _ring[(int)((position + i) & (Capacity - 1))];
            position += count;
            return count;
        }
    }

    /// <summary>Forgets the history, so the displays show no audio until the next push.</summary>
    public void Clear()
    {
        lock (_gate) _written = 0;
    }

    /// <summary>Counts one drawn display frame, for the diagnostics line.</summary>
    public void RecordDisplayFrame(bool spectrum)
    {
        if (spectrum) Interlocked.Increment(ref _spectrumFrames);
        else Interlocked.Increment(ref _oscilloscopeFrames);
    }
}
