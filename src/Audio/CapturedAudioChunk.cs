using NAudio.Wave;

namespace FT710Remote.Audio;

/// <summary>
/// One capture callback's audio, copied out of the device buffer, in the capture's own format.
/// </summary>
public sealed record CapturedAudioChunk(byte[] Bytes, WaveFormat Format);
