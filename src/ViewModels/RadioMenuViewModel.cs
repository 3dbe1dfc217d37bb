using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using FT710Remote.Radio;

namespace FT710Remote.ViewModels;

/// <summary>
/// The RADIO MENU tab: the catalogued EX settings by submenu. Opening the tab or choosing a
/// submenu reads that submenu's values from the radio; a value is written to the selected setting
/// and shown as the radio reads it back. Radio work runs off the UI thread; results come back
/// through the UI callback, and an older read never replaces a newer one.
/// </summary>
public sealed class RadioMenuViewModel : INotifyPropertyChanged
{
    private readonly Func<IRadioSession> _radio;
    private readonly Func<bool> _connected;
    private readonly Func<bool> _transmitting;
    private readonly Action<Action> _onUi;
    private RadioMenuGroup _selectedGroup;
    private IReadOnlyList<RadioMenuRow> _rows;
    private RadioMenuRow? _selectedRow;
    private string _editValue = "";
    private string _status = "";
    private bool _busy;
    private bool _opened;
    private int _version;

    public RadioMenuViewModel(Func<IRadioSession> radio, Func<bool> connected, Func<bool> transmitting, Action<Action> onUi)
    {
        _radio = radio;
        _connected = connected;
        _transmitting = transmitting;
        _onUi = onUi;
        _selectedGroup = Groups[0];
        _rows = Unread(_selectedGroup);
        RefreshCommand = new RelayCommand(_ => ReadGroup(), _ => !_busy && _connected());
        WriteCommand = new RelayCommand(_ => Write(), _ => CanWrite);
    }

    public IReadOnlyList<RadioMenuGroup> Groups => RadioMenuCatalog.Groups;

    public RadioMenuGroup SelectedGroup
    {
        get => _selectedGroup;
        set
        {
            if (value is null || ReferenceEquals(_selectedGroup, value)) return;
            _selectedGroup = value;
            OnChanged();
            Rows = Unread(value);
            ReadGroup();
        }
    }

    public IReadOnlyList<RadioMenuRow> Rows
    {
        get => _rows;
        private set { _rows = value; OnChanged(); SelectedRow = null; }
    }

    public RadioMenuRow? SelectedRow
    {
        get => _selectedRow;
        set
        {
            _selectedRow = value;
            OnChanged();
            OnChanged(nameof(CanWrite));
            // A choice starts from its option's own value, so a padded reply ("04") selects "4".
            EditValue = value is null ? "" : value.Item.FindOption(value.Raw)?.Raw ?? value.Raw?.Trim() ?? "";
        }
    }

    /// <summary>The value to write: an option's raw value, a number or text.</summary>
    public string EditValue
    {
        get => _editValue;
        set { if (_editValue == value) return; _editValue = value ?? ""; OnChanged(); }
    }

    public string Status
    {
        get => _status;
        private set { if (_status == value) return; _status = value; OnChanged(); }
    }

    public bool IsBusy
    {
        get => _busy;
        private set { if (_busy == value) return; _busy = value; OnChanged(); OnChanged(nameof(CanWrite)); }
    }

    /// <summary>Writes wait for a connected radio on receive, a writable setting and no read or
    /// write in flight.</summary>
    public bool CanWrite => !_busy && _selectedRow is { Item.IsReadOnly: false } && _connected() && !_transmitting();

    public ICommand RefreshCommand { get; }
    public ICommand WriteCommand { get; }

    /// <summary>The tab opened: its submenu is read again, since the front panel may have changed it.</summary>
    public void OnOpened()
    {
        _opened = true;
        ReadGroup();
    }

    /// <summary>A connect reads the submenu when the tab has been opened; a drop forgets the values.</summary>
    public void OnConnectionChanged(bool connected)
    {
        if (connected)
        {
            if (_opened) ReadGroup();
            return;
        }
        _version++;   // a read in flight must not fill the rows of a dropped connection
        IsBusy = false;
        Rows = Unread(_selectedGroup);
        Status = "Connect to the radio to read its menu.";
    }

    private static IReadOnlyList<RadioMenuRow> Unread(RadioMenuGroup group) =>
        group.Items.Select(item => new RadioMenuRow(item, null)).ToList();

    private void ReadGroup()
    {
        if (!_connected())
        {
            Status = "Connect to the radio to read its menu.";
            return;
        }
        var group = _selectedGroup;
        var version = ++_version;
        var radio = _radio();
        IsBusy = true;
        Status = "Reading " + group.Display + "…";
        _ = Task.Run(async () =>
        {
            IReadOnlyDictionary<string, string>? values = null;
            string? failure = null;
            try { values = await radio.ReadMenuAsync(group.Items.Select(item => item.Address).ToList(), CancellationToken.None); }
            catch (Exception ex) { failure = "The menu could not be read: " + ex.Message; }
            _onUi(() =>
            {
                if (version != _version) return;
                IsBusy = false;
                Rows = group.Items.Select(item => new RadioMenuRow(item, values?.GetValueOrDefault(item.Address))).ToList();
                Status = failure ?? "";
            });
        });
    }

    private void Write()
    {
        if (!CanWrite || _selectedRow is not { } row) return;
        var value = EditValue;
        var version = ++_version;
        var radio = _radio();
        IsBusy = true;
        Status = "Writing " + row.Item.Name + "…";
        _ = Task.Run(async () =>
        {
            string? answer = null, failure = null;
            // The radio's side checks the value against the setting's rules and says why it refused.
            try { answer = await radio.WriteMenuAsync(row.Item.Address, value, CancellationToken.None); }
            catch (Exception ex) { failure = ex.Message; }
            _onUi(() =>
            {
                if (version != _version) return;
                IsBusy = false;
                if (failure is not null) { Status = failure; return; }
                var written = new RadioMenuRow(row.Item, answer);
                Rows = _rows.Select(r => ReferenceEquals(r.Item, row.Item) ? written : r).ToList();
                SelectedRow = written;
                Status = row.Item.Name + " is " + written.Value + ".";
            });
        });
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnChanged([CallerMemberName] string? n = null) => PropertyChanged?.Invoke(this, new(n));
}
