namespace FT710Remote.Scope;

/// <summary>
/// The waterfall's history: a ring of the last <see cref="Capacity"/> frames, each kept as a row
/// of bins with its frequency window, its time and its level statistics. Rows are numbered from 1;
/// row n sits in slot (n - 1) % Capacity, as the renderer's history texture does. The display
/// shows rows younger than <see cref="VisibleAge"/>.
/// </summary>
public sealed class ScopeHistoryBuffer
{
    public const int Capacity = 2048;
    public static readonly TimeSpan VisibleAge = TimeSpan.FromSeconds(90);

    /// <summary>What is known of one row besides its bins.</summary>
    public readonly record struct Row(
        DateTime Timestamp,
        ScopeCalibrationStatistics Statistics,
        int FirstBin,
        int LastBin,
        long LeftHz,
        long SpanHz);

    private readonly float[][] _bins = new float[Capacity][];
    private readonly Row[] _rows = new Row[Capacity];
    private readonly float[] _scratch = new float[ScopeSignalProcessor.BinCount];
    private readonly object _gate = new();
    private long _sequence;

    /// <summary>Number of the newest row; 0 while empty.</summary>
    public long Sequence { get { lock (_gate) return _sequence; } }

    /// <summary>Writes a frame as the newest row and returns its number.</summary>
    public long Append(ScopeFrameData frame, DateTime timestampUtc)
    {
        int count = ScopeSignalProcessor.BinCount;
        int first = Math.Clamp(frame.FirstBin, 0, count - 1);
        int last = Math.Clamp(frame.LastBin, first, count - 1);
        lock (_gate)
        {
            long sequence = _sequence + 1;
            int slot = (int)((sequence - 1) % Capacity);
            var bins = _bins[slot] ??= new float[count];
            Array.Clear(bins);
            frame.Bins.AsSpan(0, Math.Min(frame.Bins.Length, count)).CopyTo(bins);
            var statistics = ScopeCalibrationStatistics.Calculate(_scratch, bins.AsSpan(first, last - first + 1));
            _rows[slot] = new Row(timestampUtc, statistics, first, last,
                frame.WindowLeftHz ?? frame.CenterHz - frame.SpanHz / 2, frame.SpanHz);
            _sequence = sequence;
            return sequence;
        }
    }

    /// <summary>Copies row <paramref name="sequence"/>'s bins; false once the ring has overwritten it, or before it exists.</summary>
    public bool CopyRow(long sequence, float[] destination, out Row row)
    {
        lock (_gate)
        {
            if (sequence < 1 || sequence > _sequence || sequence <= _sequence - Capacity)
            {
                row = default;
                return false;
            }
            int slot = (int)((sequence - 1) % Capacity);
            _bins[slot].AsSpan(0, Math.Min(destination.Length, _bins[slot].Length)).CopyTo(destination);
            row = _rows[slot];
            return true;
        }
    }

    /// <summary>
    /// Fills each of the display window's samples from the newest visible row that covers its
    /// frequency, so after a retune the part of the window the new rows don't reach still shows
    /// what older rows saw there. Each sample gets its row's statistics and a fade that falls from
    /// 1 to 0 over <see cref="VisibleAge"/>. A sample no row covers is NaN.
    /// </summary>
    public void FillNewestCoverage(long leftHz, long spanHz, DateTime now, float[] samples,
        ScopeCalibrationStatistics[] statistics, float[] fade)
    {
        Array.Fill(samples, float.NaN);
        int count = samples.Length;
        if (spanHz <= 0 || count < 2) return;
        double hzPerSample = (double)spanHz / (count - 1);
        int open = count;
        lock (_gate)
        {
            for (long sequence = _sequence; sequence >= 1 && sequence > _sequence - Capacity && open > 0; sequence--)
            {
                int slot = (int)((sequence - 1) % Capacity);
                var row = _rows[slot];
                var age = now - row.Timestamp;
                // Rows are in time order, so the first one past the visible age ends the walk.
                if (age >= VisibleAge) break;
                if (row.SpanHz <= 0 || row.LastBin <= row.FirstBin) continue;
                int from = Math.Max(0, (int)Math.Ceiling((row.LeftHz - leftHz) / hzPerSample));
                int to = Math.Min(count - 1, (int)Math.Floor((row.LeftHz + row.SpanHz - leftHz) / hzPerSample));
                double binsPerHz = (row.LastBin - row.FirstBin) / (double)row.SpanHz;
                float rowFade = (float)Math.Clamp(1 - age / VisibleAge, 0, 1);
                for (int i = from; i <= to; i++)
                {
                    if (!float.IsNaN(samples[i])) continue;
                    double binPosition = row.FirstBin + (leftHz + i * hzPerSample - row.LeftHz) * binsPerHz;
                    samples[i] = ScopeFrequencyTransform.Sample(_bins[slot], binPosition, hzPerSample * binsPerHz);
                    statistics[i] = row.Statistics;
                    fade[i] = rowFade;
                    open--;
                }
            }
        }
    }
}
