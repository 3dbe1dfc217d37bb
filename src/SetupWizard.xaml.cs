/*
 * Guides first-run setup through four pages, showing one at a time and highlighting its matching
 * step label. The constructor fills the shared view model's port and audio device lists before
 * page 0 appears. Next moves forward or, on the last page, finishes; Skip finishes from any page.
 * Finishing marks setup complete on the view model and ends the dialog with a true result. Both
 * driver buttons run the same bundled installer and report its outcome.
 */
using System;
using System.Windows;
using FT710Remote.ViewModels;

namespace FT710Remote;

public partial class SetupWizard : Window
{
    private readonly MainViewModel _viewModel;
    private int _step;
    private readonly System.Windows.Controls.StackPanel[] _pages;
    private readonly System.Windows.Controls.TextBlock[] _labels;

    public SetupWizard(MainViewModel viewModel)
    {
        InitializeComponent();
        DataContext = _viewModel = viewModel;
        // Pages and labels are matched by index, so ShowStep expects both arrays to have the same
        // length and order.
        _pages =
        [
            RadioPage,
            SpectrumPage,
            AudioPage,
            TestPage
        ];
        _labels = [Step1Label, Step2Label, Step3Label, Step4Label];
        _viewModel.RefreshPorts();
        _viewModel.RefreshAudioDevices();
        ShowStep(0);
    }

    private void ShowStep(int step)
    {
        // The clamp keeps any request in range: ShowStep(-1) stays on 0, and ShowStep(4) stays on
        // page 3.
        _step = Math.Clamp(step, 0, _pages.Length - 1);
        for (var i = 0; i < _pages.Length; i++)
        {
            _pages[i].Visibility = i == _step ? Visibility.Visible : Visibility.Collapsed;
            _labels[i].SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty,
                i == _step ? "Cyan" : "Muted");
        }
        BackButton.IsEnabled = _step > 0;
        // On page 3 of 0 to 3 the button reads Finish, which agrees with Next_Click calling Finish
        // there.
        NextButton.Content = _step == _pages.Length - 1 ? "Finish" : "Next";
    }

    private void Back_Click(object sender, RoutedEventArgs e) => ShowStep(_step - 1);
    private void Next_Click(object sender, RoutedEventArgs e)
    {
        if (_step < _pages.Length - 1)
        {
            ShowStep(_step + 1);
            return;
        }
        Finish();
    }

    private void Skip_Click(object sender, RoutedEventArgs e) => Finish();

    private void Finish()
    {
        // Setup is recorded before DialogResult is set, because setting it closes the dialog.
        _viewModel.CompleteFirstRunSetup();
        DialogResult = true;
    }

    private void RefreshRadio_Click(object sender, RoutedEventArgs e)
    {
        _viewModel.RefreshPorts();
        _viewModel.RefreshAudioDevices();
    }

    private void OpenYaesuDriver_Click(object sender, RoutedEventArgs e)
        => InstallBundledDrivers();

    private void OpenFtdiDriver_Click(object sender, RoutedEventArgs e)
        => InstallBundledDrivers();

    private void InstallBundledDrivers()
    {
        switch (Infrastructure.DriverInstaller.Run())
        {
            case Infrastructure.DriverInstallOutcome.Missing:
                MessageBox.Show(this, "The bundled drivers were not found. Reinstall 710 Console and leave the driver option ticked.",
                    "Drivers", MessageBoxButton.OK, MessageBoxImage.Warning);
                break;
            case Infrastructure.DriverInstallOutcome.Installed:
                MessageBox.Show(this, "Radio drivers installed. Reconnect the FT-710 USB cable, then press Scan Again.",
                    "Drivers", MessageBoxButton.OK, MessageBoxImage.Information);
                // Only a successful install rescans, so the new ports and devices appear; outcomes
                // not listed here show no message.
                _viewModel.RefreshPorts();
                _viewModel.RefreshAudioDevices();
                break;
            case Infrastructure.DriverInstallOutcome.Failed:
                MessageBox.Show(this, "Driver installation did not complete. Details were written to:\n" + Infrastructure.DriverInstaller.LogPath,
                    "Drivers", MessageBoxButton.OK, MessageBoxImage.Warning);
                break;
        }
    }
}
