using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace FT710Remote.ViewModels;

/// <summary>One of the radio's CW text memories (M1-M5) as last read from the radio.</summary>
public sealed class CwMemoryRowViewModel : INotifyPropertyChanged
{
    private string _text = "";

    public CwMemoryRowViewModel(int slot) => Slot = slot;

    public int Slot { get; }

    public string Text
    {
        get => _text;
        set { if (_text == value) return; _text = value; OnChanged(); }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnChanged([CallerMemberName] string? n = null) => PropertyChanged?.Invoke(this, new(n));
}
