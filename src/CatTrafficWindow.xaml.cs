/*
 * Shows a live view of a CatTrafficBuffer by copying a snapshot every 300 ms on the UI thread,
 * formatting each entry as a line and scrolling to the newest. The timer starts on Loaded and
 * stops on Closed.
 */
using FT710Remote.Cat;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Threading;

namespace FT710Remote;

public partial class CatTrafficWindow : Window
{
  private readonly DispatcherTimer _timer = new DispatcherTimer
  {
    Interval = TimeSpan.FromMilliseconds(300.0)
  };
  private readonly CatTrafficBuffer _traffic;

  public CatTrafficWindow(CatTrafficBuffer traffic)
  {
    InitializeComponent();
    _traffic = traffic;
    _timer.Tick += ((object _, EventArgs _) => RefreshTraffic());
    Loaded += ((object _, RoutedEventArgs _) =>
    {
      RefreshTraffic();
      _timer.Start();
    });
    Closed += ((object _, EventArgs _) => _timer.Stop());
  }

  private void RefreshTraffic()
  {
    // Each line holds the time to milliseconds, the client upper-cased and left-aligned in 14
    // columns, the direction and the text. Each tick replaces the whole list.
    string[] array = (from entry in _traffic.Snapshot()
                      select $"{entry.Timestamp:HH:mm:ss.fff}  {entry.Client.ToUpperInvariant(),-14} {entry.Direction}  {entry.Text}").ToArray();
    TrafficList.ItemsSource = array;
    if (array.Length != 0)
    {
      TrafficList.ScrollIntoView(array[array.Length - 1]);
    }
  }
}
