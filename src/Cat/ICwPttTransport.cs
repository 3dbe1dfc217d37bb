namespace FT710Remote.Cat;

/// <summary>
/// A transport that can drive PTT for CW keying. Separate interface rather than
/// widening <see cref="ITransport"/>, since not every transport has such a line.
/// </summary>
public interface ICwPttTransport
{
    /// <summary>Raises or drops PTT for CW.</summary>
    void SetCwPtt(bool on);
}
