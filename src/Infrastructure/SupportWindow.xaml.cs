using System.Diagnostics;
using System.Windows;

namespace FT710Remote.Infrastructure;

/// <summary>
/// The support prompt: opens the support page, or is dismissed until later.
/// </summary>
public partial class SupportWindow : Window
{
    private const string SupportUrl = "https://vendor.example/support";

    public SupportWindow()
    {
        InitializeComponent();
    }

    private void Support_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // UseShellExecute hands the URL to the default browser; without it, the URL would be
            // started as an executable.
            Process.Start(new ProcessStartInfo(SupportUrl) { UseShellExecute = true });
        }
        catch
        {
            // No browser to hand off to: closing still clears the prompt.
        }
        Close();
    }

    private void Later_Click(object sender, RoutedEventArgs e) => Close();
}
