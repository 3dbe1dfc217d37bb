using System.Windows;
using System.Windows.Controls;

namespace FT710Remote.Infrastructure;

/// <summary>The getting-started guide, one window at a time (F1 brings the open one forward).</summary>
public sealed class UserGuideWindow : Window
{
    private const string Guide =
        "GETTING STARTED\n\n" +
        "1. Connect the FT-710's USB cable. The Setup Assistant (also on the CAT port menu) finds the radio's COM port and its USB audio, and installs the bundled drivers if Windows has none.\n\n" +
        "2. Connect. The scope, meters and VFOs follow the radio; changes made on the radio show here.\n\n" +
        "3. Audio: choose the radio's receive and transmit audio, your microphone and your speakers. The audio check shows what each path is doing.\n\n" +
        "4. Transmit with the PTT key or the PTT button; Esc stops any transmission.\n\n" +
        "WHEN SOMETHING GOES WRONG\n\n" +
        "Report a problem sends a note with a diagnostic report (settings, recent logs, a picture of the window). " +
        "Create diagnostic report writes the same report to a zip on this PC without sending anything.";

    private static UserGuideWindow? _open;

    private UserGuideWindow()
    {
        Title = "710 Console — User guide";
        Width = 600;
        Height = 520;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Content = new ScrollViewer
        {
            Content = new TextBlock { Text = Guide, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(16) },
        };
        Closed += (_, _) => _open = null;
    }

    public static void ShowGuide()
    {
        _open ??= new UserGuideWindow { Owner = Application.Current?.MainWindow };
        _open.Show();
        _open.Activate();
    }
}
