/*
 * Turns audio into log-spectrum features around a CW tone and turns per-frame class scores back
 * into text. Audio reaches 4000 Hz either in one block through Resample, which uses Fft, or chunk
 * by chunk through CwDecimator. Compute then takes a frame every 5 ms, keeps 39 bins centred on
 * the pitch, and shifts them by the recording's median. Scores, Classes per frame, are decoded by
 * Greedy in one call or by a GreedyCtc whose state carries across Push calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace FT710Remote.Cw;

/// <summary>
/// Feature extraction and greedy CTC decoding for the neural CW decoder.
/// </summary>
public static class NeuralCwFeatures
{
    public const int Rate = 4000;
    public const int FftSize = 256;
    /// <summary>
    /// At 4000 Hz a hop of 20 samples is 5 ms.
    /// </summary>
    public const int Hop = 20;
    public const int Bins = 39;
    /// <summary>
    /// 4000 / 256 = 15.625 Hz per bin, so 39 bins span about 609 Hz.
    /// </summary>
    public const double BinHz = Rate / (double)FftSize;
    public const string Chars = " ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789/?=.,";
    public const int Blank = 0;
    /// <summary>
    /// Class 0 is the blank and class i maps to Chars[i - 1], so 42 characters plus blank give 43.
    /// </summary>
    public const int Classes = 43;

    private static readonly float[] Window = BuildWindow();

    private static float[] BuildWindow()
    {
        var w = new float[FftSize];
        // Periodic Hann window: it divides by FftSize, not FftSize - 1.
        for (var i = 0; i < FftSize; i++) w[i] = (float)(0.5 - 0.5 * Math.Cos(2 * Math.PI * i / FftSize));
        return w;
    }

    /// <summary>
    /// Puts the pitch bin 19 bins from the start. Example: 600 Hz / 15.625 = 38.4, rounds to 38,
    /// giving bins 19..57. The upper clamp of 90 keeps the last bin at 128, the Nyquist bin.
    /// </summary>
    public static int FirstBin(double pitchHz)
        => Math.Clamp((int)Math.Round(pitchHz / BinHz, MidpointRounding.ToEven) - 19, 0, FftSize / 2 - Bins + 1);

    /// <summary>Resamples audio to the model rate by FFT.</summary>
    public static float[] Resample(ReadOnlySpan<float> x, double rate)
    {
        if (rate == Rate) return x.ToArray();
        var n = x.Length;
        if (n == 0) return Array.Empty<float>();
        // Example: 8000 samples at 8000 Hz give 4000 output samples.
        var outN = (int)Math.Round(n * (double)Rate / rate, MidpointRounding.ToEven);
        if (outN <= 0) return Array.Empty<float>();

        var spectrum = new System.Numerics.Complex[n];
        for (var i = 0; i < n; i++) spectrum[i] = x[i];
        Fft.Transform(spectrum, inverse: false);

        // Only frequencies below both Nyquist limits are copied; higher input bins are dropped
        // when downsampling, and new bins stay zero when upsampling.
        var copy = Math.Min(outN / 2 + 1, n / 2 + 1);
        var resized = new System.Numerics.Complex[outN];
        for (var i = 0; i < copy; i++) resized[i] = spectrum[i];
        resized[0] = new System.Numerics.Complex(resized[0].Real, 0);
        if (outN % 2 == 0) resized[outN / 2] = new System.Numerics.Complex(resized[outN / 2].Real, 0);
        // DC and the even-length Nyquist bin are made real, and the upper half mirrors the lower
        // half as conjugates, so the inverse transform is real.
        for (var k = 1; k < (outN + 1) / 2; k++)
            resized[outN - k] = System.Numerics.Complex.Conjugate(resized[k]);

        Fft.Transform(resized, inverse: true);
        // The inverse divides by outN while the forward spectrum grew with n, so outN / n restores
        // the original amplitude.
        var scale = outN / (double)n;
        var y = new float[outN];
        for (var i = 0; i < outN; i++) y[i] = (float)(resized[i].Real * scale);
        return y;
    }

    /// <summary>
    /// Frames are centred on samples 0, 20, 40 and so on, so 4000 samples give 201 frames.
    /// </summary>
    public static int FrameCount(int samples) => samples <= 0 ? 0 : 1 + samples / Hop;

    /// <summary>Compute log spectra around the pitch after per-recording median normalization.</summary>
    public static float[] Compute(ReadOnlySpan<float> audio, double pitchHz, out int frames)
    {
        frames = FrameCount(audio.Length);
        if (frames <= 0) { frames = 0; return Array.Empty<float>(); }
        var firstBin = FirstBin(pitchHz);
        const int leftPad = FftSize / 2;
        // A direct DFT of only the 39 needed bins replaces a full FFT; the basis is rebuilt on
        // each call because it depends on the pitch.
        var cos = new double[Bins * FftSize];
        var sin = new double[Bins * FftSize];
        for (var b = 0; b < Bins; b++)
            for (var n = 0; n < FftSize; n++)
            {
                var angle = 2 * Math.PI * (firstBin + b) * n / FftSize;
                cos[b * FftSize + n] = Math.Cos(angle);
                sin[b * FftSize + n] = Math.Sin(angle);
            }

        var result = new float[frames * Bins];
        var buf = new double[FftSize];
        for (var f = 0; f < frames; f++)
        {
            // Each frame is centred on f * Hop; samples that fall before or after the audio count
            // as zero.
            var start = f * Hop - leftPad;
            for (var n = 0; n < FftSize; n++)
            {
                var si = start + n;
                buf[n] = si >= 0 && si < audio.Length ? audio[si] * Window[n] : 0;
            }
            for (var b = 0; b < Bins; b++)
            {
                double re = 0, im = 0;
                var basis = b * FftSize;
                for (var n = 0; n < FftSize; n++) { re += buf[n] * cos[basis + n]; im += buf[n] * sin[basis + n]; }
                // The 1e-7 floor keeps the log finite on silent frames.
                result[f * Bins + b] = (float)Math.Log(Math.Sqrt(re * re + im * im) + 1e-7);
            }
        }

        var median = Median(result);
        // Scaling the audio by g shifts every log, and the median, by ln g, so subtracting the
        // median removes the level.
        for (var i = 0; i < result.Length; i++) result[i] = (float)((result[i] - median) / 4);
        return result;
    }

    private static double Median(float[] values)
    {
        // Sorting a clone leaves the feature layout untouched.
        var copy = (float[])values.Clone();
        Array.Sort(copy);
        var mid = copy.Length / 2;
        return copy.Length % 2 == 1 ? copy[mid] : ((double)copy[mid - 1] + copy[mid]) / 2;
    }

    /// <summary>
    /// Stateless greedy CTC collapse over a whole sequence of log probabilities.
    /// </summary>
    public static string Greedy(ReadOnlySpan<float> logProbs, int frames)
    {
        var decoder = new GreedyCtc();
        var raw = decoder.Push(logProbs, frames);
        // Drops leading and trailing spaces and collapses runs of spaces to one.
        return string.Join(' ', raw.Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    public sealed class GreedyCtc
    {
        /// <summary>
        /// Argmax of the last frame seen, blank included; kept across Push calls so a character
        /// split over two chunks is emitted once.
        /// </summary>
        private int _previous;
        /// <summary>
        /// Starts true so the output never opens with a space.
        /// </summary>
        private bool _lastWasSpace = true;

        public void Reset() { _previous = 0; _lastWasSpace = true; }

        public string Push(ReadOnlySpan<float> logProbs, int frames)
        {
            var output = new StringBuilder();
            for (var f = 0; f < frames; f++)
            {
                // Frame-major layout; Slice throws if logProbs holds fewer than frames * Classes
                // values.
                var row = logProbs.Slice(f * Classes, Classes);
                var best = 0;
                // Strict comparison sends ties to the lowest index, so the blank wins a tie.
                for (var i = 1; i < Classes; i++) if (row[i] > row[best]) best = i;
                // Example: frames A, A, blank, A emit "AA"; frames A, A, A emit "A".
                if (best != 0 && best != _previous)
                {
                    var ch = Chars[best - 1];
                    if (ch == ' ')
                    {
                        if (!_lastWasSpace) { output.Append(' '); _lastWasSpace = true; }
                    }
                    else { output.Append(ch); _lastWasSpace = false; }
                }
                _previous = best;
            }
            return output.ToString();
        }
    }
}

internal static class Fft
{
    /// <summary>
    /// Inverse results are divided by n here, so Radix2 and Bluestein are unnormalized. Lengths 0
    /// and 1 are returned unchanged.
    /// </summary>
    public static void Transform(System.Numerics.Complex[] data, bool inverse)
    {
        var n = data.Length;
        if (n <= 1) return;
        if ((n & (n - 1)) == 0) Radix2(data, inverse);
        else Bluestein(data, inverse);
        if (inverse)
            for (var i = 0; i < n; i++) data[i] /= n;
    }

    private static void Radix2(System.Numerics.Complex[] a, bool inverse)
    {
        var n = a.Length;
        // Bit-reversal permutation, so the butterflies below can work in place.
        for (int i = 1, j = 0; i < n; i++)
        {
            var bit = n >> 1;
            for (; (j & bit) != 0; bit >>= 1) j ^= bit;
            j ^= bit;
            if (i < j) (a[i], a[j]) = (a[j], a[i]);
        }
        // Each pass merges transforms of size len / 2 into size len; the sign of the twiddle angle
        // selects the inverse.
        for (var len = 2; len <= n; len <<= 1)
        {
            var sign = inverse ? 1.0 : -1.0;
            var half = len / 2;
            var w = new System.Numerics.Complex[half];
            w[0] = System.Numerics.Complex.One;
            for (var i = 1; i < half; i++)
            {
                var angle = sign * 2 * Math.PI * i / len;
                w[i] = new System.Numerics.Complex(Math.Cos(angle), Math.Sin(angle));
            }
            for (var i = 0; i < n; i += len)
                for (var j = 0; j < half; j++)
                {
                    var u = a[i + j];
                    var v = a[i + j + half] * w[j];
                    a[i + j] = u + v;
                    a[i + j + half] = u - v;
                }
        }
    }

    private static void Bluestein(System.Numerics.Complex[] x, bool inverse)
    {
        var n = x.Length;
        var m = 1;
        while (m < 2 * n - 1) m <<= 1;
        var sign = inverse ? 1.0 : -1.0;
        var chirp = new System.Numerics.Complex[n];
        for (var i = 0; i < n; i++)
        {
            // i squared mod 2n gives the same chirp angle but keeps the argument small for
            // precision.
            var k = ((long)i * i) % (2L * n);
            var angle = sign * Math.PI * k / n;
            chirp[i] = new System.Numerics.Complex(Math.Cos(angle), Math.Sin(angle));
        }
        var a = new System.Numerics.Complex[m];
        var b = new System.Numerics.Complex[m];
        for (var i = 0; i < n; i++) a[i] = x[i] * chirp[i];
        b[0] = System.Numerics.Complex.Conjugate(chirp[0]);
        // The kernel is filled at both ends so negative lags wrap to the end of the buffer.
        for (var i = 1; i < n; i++) b[i] = b[m - i] = System.Numerics.Complex.Conjugate(chirp[i]);
        Radix2(a, false);
        Radix2(b, false);
        for (var i = 0; i < m; i++) a[i] *= b[i];
        Radix2(a, true);
        // The radix-2 inverse is unnormalized, so the division by m is done here.
        for (var i = 0; i < n; i++) x[i] = a[i] / m * chirp[i];
    }
}

/// <summary>
/// Streaming Kaiser-windowed sinc resampler with phase controlled by the absolute output sample.
/// It accepts arbitrary chunk sizes and outputs audio at the model rate.
/// </summary>
public sealed class CwDecimator
{
    /// <summary>
    /// Fractional-delay phases per input sample; a position is rounded to the nearest 1/512.
    /// </summary>
    private const int Phases = 512;
    private const double Beta = 8;
    private readonly double _ratio;
    private readonly int _half;
    private readonly float[][] _table;
    private long _historyStart;
    private int _historyCount;
    private long _inputCount;
    private long _outputIndex;
    private float[] _history = Array.Empty<float>();

    public CwDecimator(int inputRate, double slowDown = 1.0)
    {
        InputRate = inputRate;
        SlowDown = slowDown;
        // Example: 48000 Hz with slowDown 1 gives ratio 12; slowDown 2 gives ratio 6, so twice as
        // many output samples per input sample.
        _ratio = inputRate / (NeuralCwFeatures.Rate * slowDown);
        // Taps on each side: 150 for ratio 12, so each row holds 300 taps.
        _half = Math.Max(4, (int)Math.Ceiling(12.5 * _ratio));
        _table = new float[Phases][];
        // Sinc zeros fall every _ratio input samples, which puts the cutoff at the output Nyquist.
        var cutoff = 1.0 / _ratio;
        for (var p = 0; p < Phases; p++)
        {
            var row = new double[2 * _half];
            var frac = p / (double)Phases;
            double sum = 0;
            for (var i = 0; i < row.Length; i++)
            {
                // Tap i reads input sample baseSample - _half + 1 + i; x is that sample's distance
                // from the exact position.
                var x = i - _half + 1 - frac;
                var t = cutoff * x;
                var sinc = Math.Abs(t) < 1e-12 ? 1 : Math.Sin(Math.PI * t) / (Math.PI * t);
                var r = x / _half;
                // Kaiser window with beta 8, zero at and beyond ±_half.
                var win = Math.Abs(r) >= 1 ? 0 : BesselI0(Beta * Math.Sqrt(1 - r * r)) / BesselI0(Beta);
                row[i] = sinc * win;
                sum += row[i];
            }
            // Normalize DC gain so decimation does not attenuate the tone.
            _table[p] = row.Select(v => (float)(v / sum)).ToArray();
        }
    }

    public int InputRate { get; }
    public double SlowDown { get; }

    public void Process(ReadOnlySpan<float> input, List<float> output)
    {
        // The buffer doubles so repeated small chunks do not resize on every call.
        if (_history.Length < _historyCount + input.Length)
            Array.Resize(ref _history, Math.Max(_history.Length * 2, _historyCount + input.Length));
        input.CopyTo(_history.AsSpan(_historyCount));
        _historyCount += input.Length;
        _inputCount += input.Length;

        while (true)
        {
            // Positions come from the absolute output index, not from an accumulated step, so
            // rounding does not drift between chunks.
            var position = _outputIndex * _ratio;
            var baseSample = (long)Math.Floor(position);
            var phase = (int)Math.Round((position - baseSample) * Phases);
            // A fraction that rounds up to a whole sample moves to the next base sample with phase
            // 0.
            if (phase == Phases) { phase = 0; baseSample++; }
            // The last tap reads baseSample + _half, so output waits until that sample has
            // arrived.
            if (baseSample + _half >= _inputCount) break;
            var row = _table[phase];
            var first = baseSample - _half + 1;
            double acc = 0;
            for (var i = 0; i < row.Length; i++)
            {
                var local = first + i - _historyStart;
                // Indices before the first input sample contribute zero.
                if (local >= 0 && local < _historyCount) acc += _history[local] * row[i];
            }
            output.Add((float)acc);
            _outputIndex++;
        }

        var nextBase = (long)Math.Floor(_outputIndex * _ratio);
        // The earliest sample the next output reads is nextBase - _half + 1, so everything before
        // it is dropped from the front.
        var keep = (int)Math.Clamp(nextBase - _half - _historyStart, 0, _historyCount);
        if (keep > 0)
        {
            Array.Copy(_history, keep, _history, 0, _historyCount - keep);
            _historyCount -= keep;
            _historyStart += keep;
        }
    }

    private static double BesselI0(double x)
    {
        double sum = 1, term = 1;
        var half = x / 2;
        for (var k = 1; k < 50; k++)
        {
            term *= half / k;
            var v = term * term;
            sum += v;
            if (v < 1e-16 * sum) break;
        }
        return sum;
    }
}
