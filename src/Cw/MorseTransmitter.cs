namespace FT710Remote.Cw;

// Applies a MorseElement sequence to the physical interface: keys it through the
// supplied key callback and, when a sidetone is enabled, sounds it. Reports the index
// of the element currently going out, so the UI can show progress.
//
// The key goes low in a finally block: a cancelled or faulted transmit must never
// leave the radio keyed down.
public sealed class MorseTransmitter
{
    private readonly Action<bool> _setKey;
    private readonly ICwSidetone _sidetone;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;

    public MorseTransmitter(Action<bool> setKey, ICwSidetone sidetone, Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        _setKey = setKey;
        _sidetone = sidetone;
        // Tests can pass their own delay so sending runs without real waiting; by default each
        // element waits on Task.Delay.
        _delay = delay ?? Task.Delay;
    }

    public async Task SendAsync(string text, int wpm, bool toneEnabled, int pitchHz, float volume, CancellationToken cancellationToken, Action<int>? progress = null)
    {
        var elements = MorseCode.Encode(text, out _);
        var unitMs = MorseCode.UnitMilliseconds(wpm);
        if (toneEnabled) _sidetone.Start(pitchHz, volume);
        try
        {
            for (var i = 0; i < elements.Count; i++)
            {
                // Checked before each element is keyed, so a cancel never starts another key
                // change; a cancel during the wait throws from the delay instead.
                cancellationToken.ThrowIfCancellationRequested();
                var element = elements[i];
                _setKey(element.KeyDown);
                _sidetone.SetTone(toneEnabled && element.KeyDown);
                progress?.Invoke(i);
                // Element length is unit length times Units, e.g. a 3-unit dah at 60 ms per unit
                // holds 180 ms.
                await _delay(TimeSpan.FromMilliseconds(unitMs * element.Units), cancellationToken);
            }
        }
        finally
        {
            try
            {
                _sidetone.SetTone(false);
                _sidetone.Stop();
            }
            finally
            {
                // Keyed up last, after the tone stops, even when cancellation or a fault ends the
                // loop or the tone cleanup.
                _setKey(false);
            }
        }
    }
}
