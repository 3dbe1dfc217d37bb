using System.Windows;

namespace FT710Remote.Infrastructure;

/// <summary>
/// Offers a newer release: Install now downloads it (checked against the manifest's SHA-256 by
/// UpdateService) and hands over to the installer, which closes this program after
/// <c>prepareForExit</c> has run; Skip this version is not offered again unless the user checks
/// by hand; Later just closes.
/// </summary>
public partial class UpdateWindow : Window
{
    private readonly UpdateInfo _info;
    private readonly Action _prepareForExit;
    private readonly CancellationTokenSource _cancel = new();

    public UpdateWindow(UpdateInfo info, Action prepareForExit)
    {
        InitializeComponent();
        _info = info;
        _prepareForExit = prepareForExit;
        HeadingText.Text = $"710 Console {info.Version} is available (released {info.Released}; you have {UpdateService.CurrentVersion.ToString(3)}).";
        NotesBox.Text = info.Notes;
        // Closing mid-download stops it; the partial file is deleted by the download itself.
        Closed += (_, _) => _cancel.Cancel();
    }

    private async void Install_Click(object sender, RoutedEventArgs e)
    {
        InstallButton.IsEnabled = SkipButton.IsEnabled = false;
        Progress.Visibility = Visibility.Visible;
        StatusText.Text = $"Downloading {_info.File} ({_info.Size / 1048576.0:0.0} MB)...";
        var path = await UpdateService.DownloadAsync(_info, new Progress<double>(value => Progress.Value = value), _cancel.Token);
        if (path is null)
        {
            if (!_cancel.IsCancellationRequested)
            {
                StatusText.Text = "The download failed or did not match its checksum. Try again later.";
                InstallButton.IsEnabled = SkipButton.IsEnabled = true;
            }
            return;
        }
        StatusText.Text = "Starting the installer...";
        try
        {
            UpdateInstaller.Launch(path, _prepareForExit);
        }
        catch (Exception ex)
        {
            StatusText.Text = "The installer could not be started: " + ex.Message;
            InstallButton.IsEnabled = true;
        }
    }

    private void Skip_Click(object sender, RoutedEventArgs e)
    {
        UpdateService.Skip(_info.Version);
        Close();
    }

    private void Later_Click(object sender, RoutedEventArgs e) => Close();
}
