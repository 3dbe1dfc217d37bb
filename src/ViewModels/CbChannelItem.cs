using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace FT710Remote.ViewModels;

/// <summary>
/// One button of the CB channel grid. The grid keeps its items and renumbers them when the bank
/// changes; the active flag marks the radio's current channel.
/// </summary>
public sealed class CbChannelItem : INotifyPropertyChanged
{
    private int _number;
    private bool _isActive;

    public CbChannelItem(int number) => _number = number;

    public int Number
    {
        get => _number;
        set { if (_number == value) return; _number = value; OnChanged(); }
    }

    public bool IsActive
    {
        get => _isActive;
        set { if (_isActive == value) return; _isActive = value; OnChanged(); }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnChanged([CallerMemberName] string? n = null) => PropertyChanged?.Invoke(this, new(n));
}
