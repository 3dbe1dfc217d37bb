using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows.Controls;
using FT710Remote.Logbook;

namespace FT710Remote.Wspr;

/// <summary>
/// The WSPR tab: the station's settings and START/STOP, the globe with the stations we heard
/// (dots) and those that heard us (rings) in band colours, and the two lists.
/// </summary>
public partial class WsprView : UserControl
{
    private WsprViewModel? _vm;
    private readonly HashSet<string> _shown = new();

    public WsprView() => InitializeComponent();

    public WsprViewModel? ViewModel
    {
        get => _vm;
        set
        {
            if (_vm is not null)
            {
                _vm.PropertyChanged -= OnChanged;
                _vm.Decodes.CollectionChanged -= OnDecodes;
            }
            _vm = value;
            DataContext = value;
            if (value is null) return;
            value.PropertyChanged += OnChanged;
            value.Decodes.CollectionChanged += OnDecodes;
            Refresh();
        }
    }

    private void OnChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is "" or nameof(WsprViewModel.Spots) or nameof(WsprViewModel.Locator)) Refresh();
    }

    private void OnDecodes(object? sender, NotifyCollectionChangedEventArgs e) => Refresh();

    /// <summary>One marker per station and direction, the newest report of each; a station not
    /// shown before pulses.</summary>
    private void Refresh()
    {
        if (_vm is null) return;
        var now = DateTime.UtcNow;
        var heard = _vm.Decodes.GroupBy(d => d.Call).Select(g => g.First())
            .Where(d => d.Location is not null)
            .Select(d => new WsprGlobe.Marker(d.Call, d.Grid, d.Location!.Value.Lat, d.Location.Value.Lon, d.Dbm,
                $"Heard {d.TimeUtc:HH:mm} UTC on {d.BandName} · {d.Snr} dB · {d.Dbm} dBm", false, d.DistanceKm ?? 0,
                LogbookGlobeModel.BandColour(d.FrequencyHz), false, null));
        var heardMe = _vm.Spots.GroupBy(s => s.Receiver).Select(g => g.First())
            .Select(s => new WsprGlobe.Marker(s.Receiver, s.ReceiverLocator, s.Latitude, s.Longitude, s.PowerDbm,
                $"Heard me {s.TimeUtc:HH:mm} UTC on {s.BandName} · {s.Snr} dB · {s.DistanceKm:N0} km", true, s.DistanceKm,
                LogbookGlobeModel.BandColour(s.FrequencyHz), false, null));
        var markers = heard.Concat(heardMe)
            .Select(m => _shown.Add((m.Spot ? ">" : "<") + m.Call) ? m with { Added = now } : m).ToList();
        Globe.SetHome(MaidenheadLocator.ToCoordinates(_vm.Locator));
        Globe.SetMarkers(markers);
    }
}
