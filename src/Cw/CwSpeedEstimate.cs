namespace FT710Remote.Cw;

/// <summary>
/// Sending speed from 4 kHz audio: the tone at the pitch is keyed against a threshold half way
/// between its noise floor and its peak, and the dit is the typical length of the short marks.
/// A reading is made from every twelve marks.
/// </summary>
public sealed class CwSpeedEstimate
{
    /// <summary>5 ms envelope blocks at the 4 kHz model rate.</summary>
    private const int Block = 20;
    private const double BlockMs = Block * 1000.0 / NeuralCwFeatures.Rate;
    private const int MarksPerReading = 12;

    private readonly List<double> _marks = new();
    private double _phase, _i, _q;
    private int _filled;
    private double _peak, _floor = double.MaxValue;
    private bool _down;
    private double _runMs;

    /// <summary>The last reading; 0 before the first.</summary>
    public double Wpm { get; private set; }

    /// <summary>Adds audio; true when it completed a new reading.</summary>
    public bool Add(ReadOnlySpan<float> x4k, double pitch)
    {
        var step = 2 * Math.PI * pitch / NeuralCwFeatures.Rate;
        var reading = false;
        foreach (var sample in x4k)
        {
            // Mixing to baseband and averaging over the block keeps the tone and little else.
            _i += sample * Math.Cos(_phase);
            _q -= sample * Math.Sin(_phase);
            _phase += step;
            if (_phase > 2 * Math.PI) _phase -= 2 * Math.PI;
            if (++_filled < Block) continue;
            var level = 2 * Math.Sqrt(_i * _i + _q * _q) / Block;
            _i = _q = 0;
            _filled = 0;
            reading |= Envelope(level);
        }
        return reading;
    }

    private bool Envelope(double level)
    {
        // The peak decays over about 2 s, the floor follows quiet at once and rises slowly.
        _peak = Math.Max(level, _peak * 0.9975);
        _floor = level < _floor ? level : _floor + (level - _floor) * 0.002;
        // Without 12 dB between floor and peak there is no keying to time.
        var keyed = _peak > 4 * _floor;
        var threshold = _floor + (_peak - _floor) * (_down ? 0.4 : 0.5);
        var down = keyed && level > threshold;
        if (down == _down) { _runMs += BlockMs; return false; }
        var ended = _runMs;
        _down = down;
        _runMs = BlockMs;
        // A mark shorter than two blocks is a click, longer than a second a carrier.
        if (down || ended < 2 * BlockMs || ended > 1000) return false;
        _marks.Add(ended);
        if (_marks.Count < MarksPerReading) return false;
        _marks.Sort();
        // The dit: the marks within 0.5 to 2 times the lower quartile, averaged.
        var quartile = _marks[_marks.Count / 4];
        var dits = _marks.Where(m => m >= quartile * 0.5 && m <= quartile * 2).ToList();
        Wpm = 1200 / dits.Average();
        _marks.Clear();
        return true;
    }

    public void Reset()
    {
        _marks.Clear();
        _phase = _i = _q = 0;
        _filled = 0;
        _peak = 0;
        _floor = double.MaxValue;
        _down = false;
        _runMs = 0;
        Wpm = 0;
    }
}
