namespace FT710Remote.Cw;

/// <summary>
/// Finds the stations in a window of decoder features: bins whose keyed tone stands clear of
/// the band, each at least three bins (about 47 Hz) from a stronger one.
/// </summary>
public static class CwStationFinder
{
    private const int MaxStations = 4;
    private const int Separation = 3;
    /// <summary>A station's score must reach this (features are log magnitude over 4).</summary>
    private const double MinScore = 0.5;

    /// <summary>
    /// Offsets in Hz from the pitch, strongest first; [0] alone when nothing stands out.
    /// </summary>
    public static List<double> FindCentres(float[] features, int frames, double pitchHz)
    {
        var bins = NeuralCwFeatures.Bins;
        var score = new double[bins];
        if (frames > 0)
        {
            // A bin's score is its loudest tenth of frames, averaged: keyed CW is loud only part
            // of the time, so a mean over all frames would hide it.
            var top = Math.Max(1, frames / 10);
            var column = new float[frames];
            for (var b = 0; b < bins; b++)
            {
                for (var f = 0; f < frames; f++) column[f] = features[f * bins + b];
                Array.Sort(column);
                score[b] = column.Skip(frames - top).Average(v => (double)v);
            }
        }
        var firstBin = NeuralCwFeatures.FirstBin(pitchHz);
        var picked = new List<int>();
        foreach (var b in Enumerable.Range(0, bins).OrderByDescending(b => score[b]))
        {
            if (picked.Count == MaxStations || score[b] < MinScore) break;
            var peak = (b == 0 || score[b] >= score[b - 1]) && (b == bins - 1 || score[b] >= score[b + 1]);
            if (peak && picked.All(p => Math.Abs(p - b) >= Separation)) picked.Add(b);
        }
        var centres = picked.Select(b => Centre(score, b) + (firstBin + b) * NeuralCwFeatures.BinHz - pitchHz).ToList();
        return centres.Count > 0 ? centres : [0];
    }

    /// <summary>Parabolic interpolation between a peak bin and its neighbours, in Hz.</summary>
    private static double Centre(double[] score, int b)
    {
        if (b == 0 || b == score.Length - 1) return 0;
        var curve = score[b - 1] - 2 * score[b] + score[b + 1];
        return curve >= 0 ? 0 : 0.5 * (score[b - 1] - score[b + 1]) / curve * NeuralCwFeatures.BinHz;
    }
}
