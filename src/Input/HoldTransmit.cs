namespace FT710Remote.Input;

/// <summary>
/// Keyboard transmission state machine. Holding a key through repeated press
/// events produces one start and one stop command.
/// </summary>
public sealed class HoldTransmit
{
    private readonly Action _start;
    private readonly Action _stop;

    public HoldTransmit(Action start, Action stop)
    {
        _start = start;
        _stop = stop;
    }

    public bool Held { get; private set; }

    /// <summary>
    /// Handle a press notification. Auto-repeated down events and presses while
    /// a text field is being edited are ignored, and a press that is not
    /// allowed starts nothing.
    /// </summary>
    public bool Press(bool allowed, bool repeat, bool editing)
    {
        // Further presses while held, including auto-repeat, report handled without starting
        // again, so one hold gives exactly one start.
        if (Held)
            return true;
        if (!allowed || repeat || editing)
            return false;
        Held = true;
        try
        {
            _start();
        }
        catch
        {
            Held = false;
            _stop();
            throw;
        }
        return true;
    }

    /// <summary>Handle a release, or any event that means the key is no longer
    /// physically down. Safe to call repeatedly and when nothing is held.</summary>
    public void Release()
    {
        if (!Held)
            return;
        // Held is cleared before calling stop, so a stop that throws still leaves the machine
        // released.
        Held = false;
        _stop();
    }
}
