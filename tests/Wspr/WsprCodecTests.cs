using System.Diagnostics;
using FT710Remote.Wspr;

namespace FT710Remote.Tests.Wspr;

/// <summary>Needs WSJT-X's wsprsim and wsprd (Debian's wsjtx, installed by .ci/run).</summary>
public sealed class WsprCodecTests
{
    [Fact]
    public void ASlotMadeByWsprsimDecodesToCallGridPowerAndSnr()
    {
        var hashes = new Dictionary<int, string>();
        var decodes = WsprDecoder.Decode(Simulated("K1ABC FN42 37", snrDb: -18, offsetHz: 20), hashes, default);

        var d = Assert.Single(decodes);
        Assert.Equal(("K1ABC", "FN42", 37), (d.Call, d.Grid, d.Dbm));
        Assert.InRange(d.Snr, -21, -15);
        Assert.InRange(d.AudioHz, 1518, 1522);
        // wsprd learns the call's hash for later hashed messages.
        Assert.Contains("K1ABC", hashes.Values);
    }

    [Fact]
    public void TransmittedTonesDecodeBackToTheSameMessage()
    {
        var tones = WsprEncoder.Tones("G4XYZ", "IO91", WsprEncoder.Dbm(5));
        // One second after the slot starts, as transmitted, with a little noise under it.
        var random = new Random(7);
        var slot = new float[12000 * 114];
        WsprEncoder.Audio(tones, 1450, 12000, 0.1f).CopyTo(slot, 12000);
        for (int i = 0; i < slot.Length; i++) slot[i] += (float)(random.NextDouble() - 0.5) * 0.2f;

        var d = Assert.Single(WsprDecoder.Decode(slot, new Dictionary<int, string>(), default));
        Assert.Equal(("G4XYZ", "IO91", 37), (d.Call, d.Grid, d.Dbm));
        Assert.InRange(d.AudioHz, 1448, 1452);
    }

    /// <summary>
    /// wsprsim writes a .c2 file (complex samples at 375 Hz around 1500 Hz); this brings it up to
    /// the 12 kHz real audio the radio would deliver.
    /// </summary>
    private static float[] Simulated(string message, int snrDb, int offsetHz)
    {
        var folder = Directory.CreateTempSubdirectory("wsprsim").FullName;
        try
        {
            var run = new ProcessStartInfo("wsprsim") { WorkingDirectory = folder, RedirectStandardOutput = true };
            foreach (var a in new[] { "-s", snrDb.ToString(), "-f", offsetHz.ToString(), "-o", "sim.c2", message }) run.ArgumentList.Add(a);
            using (var p = Process.Start(run)!) { p.StandardOutput.ReadToEnd(); p.WaitForExit(); }
            using var reader = new BinaryReader(File.OpenRead(Path.Combine(folder, "sim.c2")));
            reader.ReadBytes(14 + 4 + 8); // name, type, dial frequency
            var iq = new (float I, float Q)[45000];
            for (int k = 0; k < iq.Length; k++) iq[k] = (reader.ReadSingle(), reader.ReadSingle());
            var audio = new float[iq.Length * 32];
            for (int n = 0; n < audio.Length; n++)
            {
                double at = n / 32.0;
                int k = (int)at;
                double u = at - k;
                var (i0, q0) = iq[k];
                var (i1, q1) = iq[Math.Min(k + 1, iq.Length - 1)];
                double i = i0 + (i1 - i0) * u, q = q0 + (q1 - q0) * u;
                double w = 2 * Math.PI * 1500 * n / 12000.0;
                audio[n] = (float)(0.05 * (i * Math.Cos(w) + q * Math.Sin(w)));
            }
            return audio;
        }
        finally { Directory.Delete(folder, true); }
    }
}
