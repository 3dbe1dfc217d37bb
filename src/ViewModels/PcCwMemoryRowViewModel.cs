using System.ComponentModel;
using System.Runtime.CompilerServices;
using FT710Remote.Cw;

namespace FT710Remote.ViewModels;

/// <summary>One PC CW memory button: its place in the active set, the memory, and the text it
/// would send now (its tokens filled in).</summary>
public sealed class PcCwMemoryRowViewModel : INotifyPropertyChanged
{
    private string? _preview;

    public PcCwMemoryRowViewModel(int index, PcCwMemory memory)
    {
        Index = index;
        Memory = memory;
    }

    public int Index { get; }
    public PcCwMemory Memory { get; }

    public string? Preview
    {
        get => _preview;
        set { if (_preview == value) return; _preview = value; OnChanged(); }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnChanged([CallerMemberName] string? n = null) => PropertyChanged?.Invoke(this, new(n));
}
