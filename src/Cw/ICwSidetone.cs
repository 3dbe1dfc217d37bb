namespace FT710Remote.Cw;

/// <summary>Local CW sidetone generator.</summary>
public interface ICwSidetone : IDisposable
{
    /// <summary>
    /// Start sets pitch and volume; SetTone then keys the tone on and off without restarting it.
    /// </summary>
    void Start(int pitchHz, float volume);
    void SetTone(bool on);
    void Stop();
}
