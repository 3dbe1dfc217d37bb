namespace FT710Remote.Cat;

public interface ITransport : IDisposable
{
    /// <summary>
    /// Open before Command or keying; IsOpen reports the current state.
    /// </summary>
    void Open();
    void Close();
    bool IsOpen { get; }

    /// <summary>Whether this transport supports CW keying through <see cref="SetCwKey"/>.</summary>
    bool SupportsCwKeying { get; }

    /// <summary>
    /// Callers should check SupportsCwKeying first.
    /// </summary>
    void SetCwKey(bool down);
    /// <summary>
    /// Timeout is in milliseconds; expectReply false sends without waiting for an answer.
    /// </summary>
    string Command(string cmd, bool expectReply = true, int timeoutMs = 600);
}
