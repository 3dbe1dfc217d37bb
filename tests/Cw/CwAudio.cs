/*
 * Turns text into one key state per sample from MorseCode's elements and unit length, then moves a
 * gain toward 1 or 0 by one ramp step per sample to shape a sine, with seeded noise added.
 */
using FT710Remote.Cw;

namespace FT710Remote.Tests.Cw;

/// <summary>Keyed CW tone for the decoder tests: Morse timing, 5 ms edges, a little noise.</summary>
internal static class CwAudio
{
    public static float[] Tone(string text, int wpm, int rate, double pitchHz, double leadSeconds = 1, double tailSeconds = 2)
    {
        var unit = MorseCode.UnitMilliseconds(wpm) / 1000 * rate;
        var keyed = new List<bool>();
        keyed.AddRange(Enumerable.Repeat(false, (int)(leadSeconds * rate)));
        foreach (var element in MorseCode.Encode(text, out _))
            keyed.AddRange(Enumerable.Repeat(element.KeyDown, (int)Math.Round(element.Units * unit)));
        keyed.AddRange(Enumerable.Repeat(false, (int)(tailSeconds * rate)));
        // A fixed seed gives the same noise on every run, so decodes repeat.
        var noise = new Random(7);
        var ramp = 0.005 * rate;
        var gain = 0.0;
        var audio = new float[keyed.Count];
        for (var i = 0; i < audio.Length; i++)
        {
            // At 48 kHz the ramp is 240 samples, so the gain moves 1/240 per sample and each edge
            // takes 5 ms.
            gain = Math.Clamp(gain + (keyed[i] ? 1 : -1) / ramp, 0, 1);
            audio[i] = (float)(0.5 * gain * Math.Sin(2 * Math.PI * pitchHz * i / rate) + 0.01 * (noise.NextDouble() - 0.5));
        }
        return audio;
    }
}
