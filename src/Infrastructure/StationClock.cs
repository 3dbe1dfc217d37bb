using System;
using System.ComponentModel;
using System.IO;
using System.Text.Json;
using System.Windows.Threading;
using Microsoft.Win32;

namespace FT710Remote.Infrastructure;

/// <summary>
/// Local and UTC clocks for logging contacts in either time, kept at the whole-minute precision
/// a log entry must keep. It is an operator's clock, not a propagation tool, so it says nothing
/// about time quality or leap seconds.
/// </summary>
public sealed class StationClock : INotifyPropertyChanged
{
    /// <summary>
    /// Local and UTC together, the ordinary operating view.
    /// </summary>
    public const ClockDisplay Default = ClockDisplay.LocalAndUtc;

    public event PropertyChangedEventHandler? PropertyChanged;

    private readonly string _path;
    private string _localText = "";
    private string _utcText = "";
    private ClockDisplay _display;
    private DispatcherTimer? _timer;
    /// <summary>
    /// -1 matches no real minute, so the first Refresh always re-reads the zone.
    /// </summary>
    private long _lastMinute = -1;

    public StationClock(string? settingsPath = null)
    {
        _path = settingsPath ?? DefaultSettingsPath;
        (_display, _twelveHour) = ReadPreferences(_path);
        if (_display != ClockDisplay.Off)
        {
            Start();
        }
    }

    public ClockDisplay Display
    {
        get => _display;
        set
        {
            if (_display == value)
            {
                return;
            }
            _display = value;
            Save();
            if (value == ClockDisplay.Off)
            {
                Stop();
            }
            else
            {
                Start();
            }
            // The computed flags follow the display, so their bindings are told as well.
            foreach (var name in new[] { nameof(Display), nameof(IsVisible), nameof(ShowLocal),
                nameof(ShowUtc), nameof(ShowBoth), nameof(IsOff), nameof(IsLocalAndUtc),
                nameof(IsUtcOnly), nameof(IsLocalOnly) })
            {
                Changed(name);
            }
        }
    }

    private bool _twelveHour;

    /// <summary>
    /// 12-hour display, for a station whose operator reads 12-hour clocks. Off means 24-hour,
    /// the ordinary logging format, and the default.
    /// </summary>
    public bool TwelveHour
    {
        get => _twelveHour;
        set
        {
            if (_twelveHour == value)
            {
                return;
            }
            _twelveHour = value;
            Save();
            Changed(nameof(TwelveHour));
            if (_display != ClockDisplay.Off)
            {
                Refresh();
            }
        }
    }

    public bool IsVisible => _display != ClockDisplay.Off;

    public bool ShowLocal => _display is ClockDisplay.LocalAndUtc or ClockDisplay.LocalOnly;

    public bool ShowUtc => _display is ClockDisplay.UtcOnly or ClockDisplay.LocalAndUtc;

    /// <summary>
    /// Both clocks, the only state whose layout carries a prefix (UTC:/Local:) label; the
    /// single-clock states show their one readout without one.
    /// </summary>
    public bool ShowBoth => _display == ClockDisplay.LocalAndUtc;

    /// <summary>
    /// Setters act only on true, so a radio button being unchecked never changes the display; only
    /// the newly checked choice sets it.
    /// </summary>
    public bool IsOff { get => _display == ClockDisplay.Off; set { if (value) Display = ClockDisplay.Off; } }

    public bool IsLocalAndUtc { get => _display == ClockDisplay.LocalAndUtc; set { if (value) Display = ClockDisplay.LocalAndUtc; } }

    public bool IsUtcOnly { get => _display == ClockDisplay.UtcOnly; set { if (value) Display = ClockDisplay.UtcOnly; } }

    public bool IsLocalOnly { get => _display == ClockDisplay.LocalOnly; set { if (value) Display = ClockDisplay.LocalOnly; } }

    public string LocalText
    {
        get => _localText;
        private set
        {
            if (_localText != value)
            {
                _localText = value;
                Changed(nameof(LocalText));
            }
        }
    }

    public string UtcText
    {
        get => _utcText;
        private set
        {
            if (_utcText != value)
            {
                _utcText = value;
                Changed(nameof(UtcText));
            }
        }
    }

    /// <summary>
    /// Both clocks in one step, from a single UTC reading and one time-zone lookup, so the rows
    /// always agree and the zone is not resolved twice.
    /// </summary>
    internal static (string Local, string Utc) Format(DateTime utcNow, TimeZoneInfo zone, bool twelveHour = false)
    {
        // ConvertTimeFromUtc throws for a Local-kind value; marking the reading as UTC keeps the
        // call from throwing.
        var at = DateTime.SpecifyKind(utcNow, DateTimeKind.Utc);
        var local = TimeZoneInfo.ConvertTimeFromUtc(at, zone);
        // Invariant culture pins the separators and AM/PM text. At 14:05 UTC in a UTC+2 zone, this
        // gives "16:05", or "4:05 PM" in 12-hour mode.
        return (local.ToString(twelveHour ? "h:mm tt" : "HH:mm", System.Globalization.CultureInfo.InvariantCulture),
            at.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture));
    }

    public void Refresh()
    {
        // The local zone is cached by .NET; it is re-read once each new minute, so a zone or
        // daylight-saving change shows up without a restart.
        var now = DateTime.UtcNow;
        // Minute index since year 1: ticks divided by 600,000,000. It changes exactly when the
        // wall minute turns.
        var minute = now.Ticks / TimeSpan.TicksPerMinute;
        if (minute != _lastMinute)
        {
            // The cache is cleared before TimeZoneInfo.Local is read below, so the new minute's
            // zone is the one used.
            TimeZoneInfo.ClearCachedData();
            _lastMinute = minute;
        }
        var (local, utc) = Format(now, TimeZoneInfo.Local, _twelveHour);
        LocalText = local;
        UtcText = utc;
    }

    private void Start()
    {
        // The timer and the SystemEvents handler are created once, so a repeated Start only
        // refreshes and restarts without subscribing twice.
        if (_timer is null)
        {
            _timer = new DispatcherTimer(DispatcherPriority.Normal)
            {
                Interval = TimeSpan.FromSeconds(1),
            };
            // The tick is every second while text is per minute. A new minute shows within a
            // second, and the text setters raise nothing while it is unchanged.
            _timer.Tick += (_, _) => Refresh();
            SystemEvents.TimeChanged += WindowsTimeChanged;
        }
        Refresh();
        _timer.Start();
    }

    private void Stop()
    {
        if (_timer is null)
        {
            return;
        }
        _timer.Stop();
        SystemEvents.TimeChanged -= WindowsTimeChanged;
        // SystemEvents is static. Unsubscribing drops its reference to this clock, and clearing
        // the timer lets the next Start subscribe again.
        _timer = null;
    }

    /// <summary>
    /// Windows reports its own clock changing - set, DST, zone - so the display follows it at
    /// once, ahead of the next per-minute check.
    /// </summary>
    private void WindowsTimeChanged(object? sender, EventArgs e)
    {
        // SystemEvents raises on its own thread, so the work is sent to the timer's dispatcher.
        // Once the clock is stopped, the timer is null and the change is ignored.
        _timer?.Dispatcher.BeginInvoke(new Action(() =>
        {
            _lastMinute = -1; // Force the very next Refresh to re-read the zone, whatever the minute.
            Refresh();
        }));
    }

    /// <summary>
    /// The persisted display choice, by the same rule the clock itself uses: anything that is
    /// not one of the four choices, or cannot be read, takes the default. Exposed for tests;
    /// the running clock reads it through its constructor.
    /// </summary>
    internal static ClockDisplay Read(string path) => ReadPreferences(path).Display;

    internal static string DefaultSettingsPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "FT710Remote", "clock.json");

    private static (ClockDisplay Display, bool TwelveHour) ReadPreferences(string path)
    {
        try
        {
            var saved = JsonSerializer.Deserialize<Preferences>(File.ReadAllText(path));
            // A value that is not one of the known choices takes the default rather than guessing.
            if (saved is not null && Enum.IsDefined(saved.Display))
            {
                return (saved.Display, saved.TwelveHour);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // No settings file yet, or one that cannot be read.
        }
        return (Default, false);
    }

    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path, JsonSerializer.Serialize(new Preferences(_display, _twelveHour)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The display still works for this session; not persisting is not an error.
        }
    }

    private void Changed(string name) => PropertyChanged?.Invoke(this, new(name));

    // A file saved without TwelveHour reads as 24-hour.
    private sealed record Preferences(ClockDisplay Display, bool TwelveHour = false);
}
