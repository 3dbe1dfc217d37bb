using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using FT710Remote.Radio;
using FT710Remote.Wspr;

namespace FT710Remote.Logbook;

/// <summary>
/// The small globe beside the log: today's contacts, one marker per station in its band colour,
/// home from the logbook settings. Its <see cref="Entries"/> and <see cref="Home"/> are bound
/// from the logbook view model.
/// </summary>
public sealed class LogMiniGlobe : Grid
{
    public static readonly DependencyProperty EntriesProperty = DependencyProperty.Register(
        nameof(Entries), typeof(IEnumerable<LogEntry>), typeof(LogMiniGlobe),
        new PropertyMetadata(null, (d, e) => ((LogMiniGlobe)d).Watch(e.OldValue, e.NewValue)));

    public static readonly DependencyProperty HomeProperty = DependencyProperty.Register(
        nameof(Home), typeof((double Lat, double Lon)?), typeof(LogMiniGlobe),
        new PropertyMetadata(null, (d, _) => ((LogMiniGlobe)d).Refresh()));

    private readonly WsprGlobe _globe = new() { Hint = "Today's QSOs" };

    public LogMiniGlobe() => Children.Add(_globe);

    public IEnumerable<LogEntry>? Entries
    {
        get => (IEnumerable<LogEntry>?)GetValue(EntriesProperty);
        set => SetValue(EntriesProperty, value);
    }

    public (double Lat, double Lon)? Home
    {
        get => ((double Lat, double Lon)?)GetValue(HomeProperty);
        set => SetValue(HomeProperty, value);
    }

    private void Watch(object? old, object? now)
    {
        if (old is INotifyCollectionChanged before) before.CollectionChanged -= OnEntries;
        if (now is INotifyCollectionChanged after) after.CollectionChanged += OnEntries;
        Refresh();
    }

    private void OnEntries(object? sender, NotifyCollectionChangedEventArgs e) => Refresh();

    private void Refresh()
    {
        var stations = LogbookGlobeModel.Stations(Entries ?? [], LogGlobeRange.Today, "All", DateTime.UtcNow, Home);
        _globe.SetHome(Home);
        _globe.SetMarkers(stations.Select(s => LogbookGlobeModel.ToMarker(s, null)));
    }
}
