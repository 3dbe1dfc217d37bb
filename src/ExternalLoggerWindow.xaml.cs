/*
 * Dialog that edits the logger settings, with Result holding the incoming settings until Save
 * replaces them.
 */
using System.Windows;
using System.Windows.Controls;
using FT710Remote.Infrastructure;

namespace FT710Remote;

public partial class ExternalLoggerWindow : Window
{
    public ExternalLoggerSettings Result { get; private set; }

    public ExternalLoggerWindow(ExternalLoggerSettings settings)
    {
        InitializeComponent();
        Result = settings;
        FunctionKeysBox.IsChecked = settings.FunctionKeysSendCwMemories;
        Log4omBox.IsChecked = settings.SendCallsignToLog4om;
        PortBox.Text = settings.Log4omPort.ToString();
        // Runs the checkbox handler once so the port box starts enabled or disabled to match the
        // loaded setting.
        Log4om_Click(this, null!);
    }

    private void Log4om_Click(object sender, RoutedEventArgs e) =>
        PortBox.IsEnabled = Log4omBox.IsChecked == true;

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // An input that isn't a whole number from 1 to 65535 keeps the dialog open after the hint,
        // whether or not Log4OM sending is ticked.
        if (!int.TryParse(PortBox.Text.Trim(), out int port) || port is < 1 or > 65535)
        {
            MessageBox.Show(this, "Enter the UDP port of Log4OM's Remote Control connection, for example 2241.",
                "Logging & Contest Programs", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        Result = new ExternalLoggerSettings(FunctionKeysBox.IsChecked == true, Log4omBox.IsChecked == true, port);
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
