using System.Text;

namespace FT710Remote.Cat;

/// <summary>
/// Splits CAT bytes from a serial stream into complete ';'-terminated commands.
/// A command longer than the limit is discarded wholesale, including its overflow tail,
/// instead of producing several unrelated pseudo-commands.
/// </summary>
public sealed class CatCommandParser
{
    private readonly int _maxLength;
    private readonly StringBuilder _pending = new();
    private bool _discarding;

    public CatCommandParser(int maxLength) { _maxLength = maxLength; }

    public List<string> Feed(ReadOnlySpan<byte> bytes)
    {
        var commands = new List<string>();
        foreach (var b in bytes)
        {
            // Any ';' ends the current command and clears discard mode, so an oversized command
            // only costs the bytes up to its terminator.
            if (b == (byte)';')
            {
                // A bare ";" with nothing before it is dropped.
                if (!_discarding && _pending.Length > 0)
                    commands.Add(_pending.Append(';').ToString());
                _pending.Clear();
                _discarding = false;
                continue;
            }
            // Control and non-ASCII bytes such as CR and LF are dropped silently, even in the
            // middle of a command.
            if (b < 32 || b > 126 || _discarding) continue;
            // Leading spaces are trimmed; spaces inside a command are kept.
            if (b == (byte)' ' && _pending.Length == 0) continue;

            // One slot is kept for the ';'. Example: with a limit of 128, 127 characters are
            // accepted and the 128th discards the command.
            if (_pending.Length >= _maxLength - 1)
            {
                _pending.Clear();
                _discarding = true;
            }
            else
            {
                _pending.Append((char)b);
            }
        }
        return commands;
    }
}
