using System.ComponentModel;
using System.Runtime.CompilerServices;
using FT710Remote.Radio;

namespace FT710Remote.ViewModels;

/// <summary>
/// One memory button: either one of the PC's six slots (saved by this console, empty until a
/// channel is stored) or a channel read from the radio's own memory. The current flag marks the
/// slot the radio was last recalled to while it still sits on it.
/// </summary>
public sealed class MemorySlotViewModel : INotifyPropertyChanged
{
    private readonly int _slot;
    private readonly string _tag = "";
    private MemoryChannel? _channel;
    private bool _isCurrent;

    /// <summary>A PC memory slot, numbered from 1.</summary>
    public MemorySlotViewModel(int slot) => _slot = slot;

    /// <summary>A radio memory channel. A mode the console does not know is kept as empty text,
    /// so a recall tunes the frequency and leaves the mode alone.</summary>
    public MemorySlotViewModel(RadioMemoryChannel channel)
    {
        RadioChannel = channel.Number;
        _tag = channel.Name;
        _channel = new MemoryChannel(channel.FrequencyHz, channel.Mode ?? "");
    }

    public MemoryChannel? Channel => _channel;
    public bool HasChannel => _channel is not null;
    public int? RadioChannel { get; }
    public bool IsRadioChannel => RadioChannel is not null;

    /// <summary>"M1".."M6" for a PC slot; a radio channel's tag, or "CH 012" when it has none.</summary>
    public string Name => RadioChannel is { } number
        ? (_tag.Length > 0 ? _tag : $"CH {number:000}")
        : $"M{_slot}";

    /// <summary>The stored frequency and mode ("14.074.000 USB"), or "Empty".</summary>
    public string Description => _channel is { } c
        ? $"{c.FrequencyHz / 1_000_000}.{c.FrequencyHz / 1000 % 1000:000}.{c.FrequencyHz % 1000:000} {c.Mode}".TrimEnd()
        : "Empty";

    public bool IsCurrent
    {
        get => _isCurrent;
        set { if (_isCurrent == value) return; _isCurrent = value; OnChanged(); }
    }

    /// <summary>Shows new contents (null empties the slot).</summary>
    public void Apply(MemoryChannel? channel)
    {
        _channel = channel;
        OnChanged(nameof(Channel)); OnChanged(nameof(HasChannel)); OnChanged(nameof(Description));
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnChanged([CallerMemberName] string? n = null) => PropertyChanged?.Invoke(this, new(n));
}
