using NAudio.Wave;

namespace FT710Remote.Audio;

/// <summary>
/// Passes samples through unchanged and shows them on a visual source, so the display shows
/// exactly what goes out.
/// </summary>
public sealed class AudioTap : ISampleProvider
{
    private readonly ISampleProvider _source;
    private readonly AudioVisualSource _visual;

    public AudioTap(ISampleProvider source, AudioVisualSource visual)
    {
        _source = source;
        _visual = visual;
    }

    public WaveFormat WaveFormat => _source.WaveFormat;

    public int Read(float[] buffer, int offset, int count)
    {
        var read = _source.Read(buffer, offset, count);
        if (read > 0) _visual.Push(buffer, read, WaveFormat.Channels, WaveFormat.SampleRate, offset);
        return read;
    }
}
