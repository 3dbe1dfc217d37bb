using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using FT710Remote.Radio;
using FT710Remote.ViewModels;
using FT710Remote.Wspr;

namespace FT710Remote.Logbook;

/// <summary>
/// The Log globe pop-out: the log's contacts on the globe, one marker per station in its band
/// colour, filtered by band and period, with the period's summary and a close button.
/// </summary>
public sealed class LogbookGlobeView : UserControl
{
    private static readonly (string Text, LogGlobeRange Range)[] Periods =
        [("All time", LogGlobeRange.All), ("This week", LogGlobeRange.ThisWeek), ("Today", LogGlobeRange.Today), ("Last hour", LogGlobeRange.LastHour)];

    private readonly WsprGlobe _globe = new() { Hint = "Drag to spin · wheel to zoom · double-click to centre on home · point at a station for its QSO" };
    private readonly ComboBox _band = new() { Width = 70, Margin = new Thickness(8, 0, 0, 0) };
    private readonly ComboBox _period = new() { Width = 90, Margin = new Thickness(6, 0, 0, 0) };
    private readonly TextBlock _summary = new() { Foreground = new SolidColorBrush(Color.FromRgb(154, 164, 174)), FontSize = 10.5, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) };
    private readonly HashSet<string> _shown = new();
    private LogbookViewModel? _logbook;
    private ObservableCollection<LogEntry>? _entries;

    public LogbookGlobeView()
    {
        _band.ItemsSource = new[] { "All" }.Concat(LogbookGlobeModel.BandColours.Select(b => b.Band)).ToList();
        _band.SelectedIndex = 0;
        _period.ItemsSource = Periods.Select(p => p.Text).ToList();
        _period.SelectedIndex = 1;
        _band.SelectionChanged += (_, _) => Refresh();
        _period.SelectionChanged += (_, _) => Refresh();
        var close = new Button { Content = "CLOSE", Padding = new Thickness(8, 2, 8, 2), ToolTip = "Close the log globe (Esc)" };
        close.Click += (_, _) => CloseRequested?.Invoke(this, EventArgs.Empty);

        var bar = new DockPanel { Margin = new Thickness(8, 6, 8, 6), LastChildFill = true };
        DockPanel.SetDock(close, Dock.Right);
        bar.Children.Add(close);
        bar.Children.Add(new TextBlock { Text = "LOG GLOBE", Foreground = new SolidColorBrush(Color.FromRgb(208, 214, 220)), FontWeight = FontWeights.SemiBold, FontSize = 12, VerticalAlignment = VerticalAlignment.Center });
        bar.Children.Add(_band);
        bar.Children.Add(_period);
        bar.Children.Add(_summary);
        var root = new DockPanel { Background = new SolidColorBrush(Color.FromRgb(16, 20, 24)) };
        DockPanel.SetDock(bar, Dock.Top);
        root.Children.Add(bar);
        root.Children.Add(_globe);
        Content = root;
        IsVisibleChanged += (_, _) => { if (IsVisible) Refresh(); };
    }

    /// <summary>Raised by the close button; the host hides the view.</summary>
    public event EventHandler? CloseRequested;

    public LogbookViewModel? Logbook
    {
        get => _logbook;
        set
        {
            if (_logbook is not null) _logbook.PropertyChanged -= OnLogbookChanged;
            _logbook = value;
            if (value is not null) value.PropertyChanged += OnLogbookChanged;
            Watch(value?.Entries);
        }
    }

    private void OnLogbookChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is null or "" or nameof(LogbookViewModel.Entries)) Watch(_logbook?.Entries);
    }

    private void Watch(ObservableCollection<LogEntry>? entries)
    {
        if (_entries is not null) _entries.CollectionChanged -= OnEntries;
        _entries = entries;
        if (entries is not null) entries.CollectionChanged += OnEntries;
        Refresh();
    }

    private void OnEntries(object? sender, NotifyCollectionChangedEventArgs e) => Refresh();

    private void Refresh()
    {
        if (_logbook is null || !IsVisible) return;
        var now = DateTime.UtcNow;
        var stations = LogbookGlobeModel.Stations(_logbook.Entries, Periods[Math.Max(0, _period.SelectedIndex)].Range,
            _band.SelectedItem as string ?? "All", now, _logbook.MyLocation);
        _summary.Text = LogbookGlobeModel.Summary(stations);
        _globe.SetHome(_logbook.MyLocation);
        // A station that was not on the globe before pulses as it arrives.
        _globe.SetMarkers(stations.Select(s => LogbookGlobeModel.ToMarker(s, _shown.Add(s.Latest.Call.ToUpperInvariant()) ? now : null)));
    }
}
