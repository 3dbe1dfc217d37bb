using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace FT710Remote.Propagation;

/// <summary>
/// The Propagation screen: the world MUF map and solar conditions. Read-only; it is
/// handed a <see cref="HomeProvider"/> so it can draw our own station without
/// reaching into the radio session.
/// </summary>
public partial class PropagationView : UserControl
{
    /// <summary>Creates the (maybe network-backed) feed. Overridden by tests.</summary>
    internal static Func<PropagationFeed> FeedFactory { get; set; } = () => new PropagationFeed();

    public static readonly DependencyProperty IsExpandedProperty = DependencyProperty.Register(
        nameof(IsExpanded), typeof(bool), typeof(PropagationView),
        new PropertyMetadata(false, (d, _) => ((PropagationView)d).OnExpandedChanged()));

    private const double SolarFitFraction = 0.34;
    private const double SolarMinimumScale = 0.72;

    private readonly PropagationViewModel _vm = new();
    private PropagationFeed? _feed;
    private readonly DispatcherTimer _clock;

    public PropagationView()
    {
        InitializeComponent();
        Root.DataContext = _vm;
        BuildLegend();

        _clock = new DispatcherTimer(DispatcherPriority.Background)
        { Interval = TimeSpan.FromSeconds(30) };
        _clock.Tick += (_, _) => UpdateView();

        // The page is built once and kept, so visibility is the only cheap signal
        // for whether polling should run.
        IsVisibleChanged += (_, _) => { if (IsVisible) Activate(); else Deactivate(); };

        // Stop polling and release the feed when the dispatcher shuts down.
        Dispatcher.ShutdownStarted += (_, _) =>
        {
            _clock.Stop();
            // Polling stops before the feed is disposed so no tick reaches a disposed feed.
            _feed?.Dispose();
        };
    }

    /// <summary>Fills the window with the map and hides the controls around it.</summary>
    public bool IsExpanded
    {
        get => (bool)GetValue(IsExpandedProperty);
        set => SetValue(IsExpandedProperty, value);
    }

    /// <summary>Raised when <see cref="IsExpanded"/> changes, so the host can react.</summary>
    public event EventHandler? ExpandedChanged;

    /// <summary>Returns our station position as (latitude, longitude), or null if unknown.</summary>
    public Func<(double Lat, double Lon)?>? HomeProvider { get; set; }

    internal PropagationViewModel ViewModel => _vm;
    internal PropagationFeed? Feed => _feed;

    private void OnExpandedChanged()
    {
        ExpandButton.Content = IsExpanded ? "RESTORE" : "EXPAND";
        ExpandButton.ToolTip = IsExpanded ? "Restore the normal layout (Esc)" : "Fill the window with the map (Esc restores)";
        ExpandedChanged?.Invoke(this, EventArgs.Empty);
    }
    private void Expand_Click(object sender, RoutedEventArgs e) => IsExpanded = !IsExpanded;

    private void ApplyMode()
    {
        Globe.Visibility = _vm.HasMap ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>The shared colour scale, labelled with only the levels worth keeping.</summary>
    private void BuildLegend()
    {
        // Levels under 7 MHz are left out of the legend.
        foreach (var (mhz, label) in MufMapData.BandLevels.Where(b => b.Mhz >= 7))
        {
            // Frozen brushes are shared read-only and need no change tracking.
            var brush = new SolidColorBrush(MufMap.ColorFor(mhz)); brush.Freeze();
            var item = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 0, 9, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            item.Children.Add(new Border
            {
                Width = 12, Height = 2.5, Background = brush, CornerRadius = new CornerRadius(1),
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 1, 4, 0)
            });
            item.Children.Add(new TextBlock
            {
                Text = label, Foreground = brush, FontSize = 10.5, FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            });
            Legend.Children.Add(item);
        }
    }

    private void Activate()
    {
        // The feed is made once and kept across hide and show; only Start and Stop follow
        // visibility.
        if (_feed is null)
        {
            _feed = FeedFactory();
            // Changed may fire off the UI thread, so the update is marshalled to the dispatcher
            // before any control is touched.
            _feed.Changed += (_, _) => { if (Dispatcher.CheckAccess()) UpdateView(); else Dispatcher.BeginInvoke(new Action(UpdateView)); };
        }
        _feed.Start();
        _clock.Start();
        // Home is read on each activation, so a station position learned while the page was hidden
        // appears when it is shown again.
        Globe.SetHome(HomeProvider?.Invoke());
        UpdateView();
    }

    private void Deactivate()
    {
        _clock.Stop();
        _feed?.Stop();
    }

    private void UpdateView()
    {
        // Clock ticks can arrive before the first activation; with no feed there is nothing to
        // draw.
        if (_feed is null) return;
        var snap = _feed.Snapshot;
        var now = DateTime.UtcNow;
        Globe.SetData(snap.Map, now);
        _vm.Update(snap, now);   // raises PropertyChanged for every binding, once
        // Runs after the view model update so HasMap reflects the snapshot just read.
        ApplyMode();
        LayoutMap();
    }

    // The solar box rides over the bottom-left of the map rather than beside it,
    // so the globe gets the full width. It shrinks to take at most about a third
    // of the map's width, down to its readability floor.
    private void MapHost_SizeChanged(object sender, SizeChangedEventArgs e) => LayoutMap();

    private void SolarBox_SizeChanged(object sender, SizeChangedEventArgs e) => LayoutMap();

    private void LayoutMap()
    {
        var host = new Size(MapHost.ActualWidth, MapHost.ActualHeight);
        // Scale so the box takes about a third of the host width, clamped to 0.72..1; for example
        // a 600-wide host and a 250-wide box give 600*0.34/250 = 0.816.
        double fit = SolarBox.Visibility == Visibility.Visible && SolarBox.ActualWidth > 0
            ? Math.Clamp(host.Width * SolarFitFraction / SolarBox.ActualWidth,
                         SolarMinimumScale, 1)
            : 1;

        // The box anchors to the bottom-left of the map host and grows up and to
        // the right. Its own header states any failure, so the box is always
        // placed rather than withheld when the source cannot be read.
        SolarScale.ScaleX = SolarScale.ScaleY = fit;
        SolarBox.Margin = new Thickness(8, 0, 0, 8);
    }
}
