/*
 * Dialog for the callbook, logbook-upload and station-location settings. It writes into the
 * LogbookSettings object it was given and saves it only when Save is clicked and the location
 * checks pass. Location_Changed re-validates the grid and coordinates as they are typed, and its
 * status line is reused as the error message on Save. TestKey_Click checks the entered key against
 * QRZ using a separate, unsaved settings object.
 */
using System.Windows;
using System.Windows.Controls;
using FT710Remote.Logbook;

namespace FT710Remote;

public partial class LogbookSettingsWindow : Window
{
    private readonly LogbookSettings _settings;

    public LogbookSettingsWindow(LogbookSettings settings)
    {
        _settings = settings;
        InitializeComponent();
        UserBox.Text = settings.QrzUsername;
        PasswordBox.Password = settings.QrzPassword;
        AutoLookupBox.IsChecked = settings.AutoLookup;
        LogbookKeyBox.Password = settings.QrzLogbookKey;
        HamUserBox.Text = settings.HamQthUsername;
        HamPasswordBox.Password = settings.HamQthPassword;
        UploadBox.IsChecked = settings.UploadToQrz;
        MyCallBox.Text = settings.MyCall;
        GridBox.Text = settings.MyGrid;
        // Coordinates are shown only when both latitude and longitude are set, in invariant
        // culture so the decimal separator stays a dot.
        LatLonBox.Text = settings.MyLat is { } lat && settings.MyLon is { } lon
            ? string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{lat:0.#####}, {lon:0.#####}")
            : "";
        ColumnsBox.IsChecked = settings.ShowDetailColumns;
        // Fills the status line for the values just loaded, because setting the boxes here happens
        // before any handler is known to have produced it.
        Location_Changed(this, null!);
    }

    /// <summary>
    /// Shows what the station location will resolve to as the grid and coordinates are
    /// typed. Coordinates win over the grid when both are filled; from a grid square the
    /// centre is used.
    /// </summary>
    private void Location_Changed(object sender, TextChangedEventArgs e)
    {
        // The handler can run before LocationStatus exists, for example while InitializeComponent
        // sets up the text boxes.
        if (LocationStatus == null) return;
        string grid = GridBox.Text.Trim();
        string latLon = LatLonBox.Text.Trim();
        var fromLatLon = MaidenheadLocator.ParseLatLon(latLon);
        var fromGrid = MaidenheadLocator.ToCoordinates(grid);

        // Arms are tried in order: a bad lat/lon, then a bad grid, then valid coordinates, which
        // win over any grid, then the grid centre. Empty boxes fall through to the last arm.
        LocationStatus.Text = (latLon.Length, fromLatLon, grid.Length, fromGrid) switch
        {
            (> 0, null, _, _) => "Latitude, longitude not recognised - use decimal degrees, e.g. 53.4808, -2.2426",
            (_, _, > 0, null) => "Grid locator not recognised - use 4, 6 or 8 characters, e.g. IO83wl",
            _ when fromLatLon is { } ll => string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"Using {ll.Lat:0.0000}, {ll.Lon:0.0000}  ({MaidenheadLocator.FromCoordinates(ll.Lat, ll.Lon, 6)})"),
            _ when fromGrid is { } gc => string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"Using the centre of {grid.ToUpperInvariant()}: {gc.Lat:0.0000}, {gc.Lon:0.0000}"),
            _ => "No location set - distance and bearing will not be shown.",
        };
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        var latLon = MaidenheadLocator.ParseLatLon(LatLonBox.Text.Trim());
        string grid = GridBox.Text.Trim();
        // Each non-empty box must parse; an empty box is allowed and clears that part of the
        // location.
        if ((LatLonBox.Text.Trim().Length > 0 && latLon == null) ||
            (grid.Length > 0 && !MaidenheadLocator.IsValid(grid)))
        {
            // Shows the status line as the reason, which Location_Changed has already filled with
            // the matching error.
            MessageBox.Show(this, LocationStatus.Text, "Logbook settings", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        _settings.QrzUsername = UserBox.Text.Trim();
        _settings.QrzPassword = PasswordBox.Password;
        _settings.AutoLookup = AutoLookupBox.IsChecked == true;
        _settings.QrzLogbookKey = LogbookKeyBox.Password;
        _settings.HamQthUsername = HamUserBox.Text.Trim();
        _settings.HamQthPassword = HamPasswordBox.Password;
        // Uploading stays off unless a non-blank logbook key is present, even if the box is
        // ticked.
        _settings.UploadToQrz = UploadBox.IsChecked == true && LogbookKeyBox.Password.Trim().Length > 0;
        _settings.MyCall = MyCallBox.Text.Trim().ToUpperInvariant();
        _settings.MyGrid = grid;
        _settings.MyLat = latLon?.Lat;
        _settings.MyLon = latLon?.Lon;
        _settings.ShowDetailColumns = ColumnsBox.IsChecked == true;
        _settings.Save();
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    // Checks the key in the box with QRZ without saving the settings.
    private async void TestKey_Click(object sender, RoutedEventArgs e)
    {
        // A new settings object holds only the call and key from the boxes, so _settings is left
        // unchanged by a test.
        var trial = new LogbookSettings { MyCall = MyCallBox.Text.Trim().ToUpperInvariant() };
        trial.QrzLogbookKey = LogbookKeyBox.Password;
        KeyStatus.Text = "Checking with QRZ...";
        // The placeholder text stays until TestAsync returns the message that replaces it.
        KeyStatus.Text = await new QrzLogbookUploader(() => trial).TestAsync(trial);
    }
}
