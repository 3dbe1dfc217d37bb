/*
 * Shows a startup notice that must be accepted before continuing, and records acceptance as a
 * marker file under the user's local application data. The window enables Continue only while the
 * accept box is ticked; Continue writes the marker and returns a true dialog result, and Exit
 * returns false. Acknowledged checks only whether the marker exists, so deleting the file brings
 * the notice back.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace FT710Remote.Infrastructure;

/// <summary>
/// One-time notice shown at startup. Continuing requires the user to accept it.
/// </summary>
public partial class BetaNoticeWindow : Window
{
    public BetaNoticeWindow()
    {
        InitializeComponent();
        BodyText.Text = BetaNotice.Text;
    }

    /// <summary>
    /// IsChecked is a nullable bool, so comparing with true treats both unchecked and indeterminate
    /// as not accepted.
    /// </summary>
    private void Accept_Changed(object sender, RoutedEventArgs e)
        => ContinueButton.IsEnabled = AcceptCheck.IsChecked == true;

    private void Continue_Click(object sender, RoutedEventArgs e)
    {
        // A failed marker write is swallowed inside Acknowledge, so the dialog still continues but
        // the notice appears again on the next start.
        BetaNotice.Acknowledge();
        DialogResult = true;
        Close();
    }

    private void Exit_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}

public static class BetaNotice
{
    public const string Text =
        "710 Console is independent software. It is not produced, endorsed or supported by Yaesu, and its development makes extensive use of AI-assisted coding tools.\n\n" +
        "710 Console communicates directly with your radio. Software errors, hardware or driver differences and configuration problems can cause unexpected radio behaviour, including changed settings and incorrect or unintended transmission, and could damage your radio or connected equipment. Supervise the radio when first using a new version, and check important settings before transmitting.\n\n" +
        "Remote operation depends on networks and services outside your control. You remain responsible for any station you operate remotely, including an unattended station, and should be able to stop it transmitting by other means.\n\n" +
        "You are responsible for operating your station safely and lawfully, in line with your licence conditions.\n\n" +
        "You use 710 Console at your own risk. To the extent permitted by law, the developer accepts no responsibility for damage to radios, computers or other connected equipment, incorrect radio configuration, unintended transmissions or other loss arising from use of the software, as set out in the 710 Console Licence Agreement. Nothing in this notice excludes or limits any liability that cannot be excluded or limited by law.";

    private static readonly string AckPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FT710Remote", "beta-acknowledged.txt");

    public static bool Acknowledged
    {
        get
        {
            // Any error while probing the file counts as not acknowledged, which shows the notice
            // again rather than skipping it.
            try { return File.Exists(AckPath); }
            catch { return false; }
        }
    }

    public static void Acknowledge()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(AckPath)!);
            // The version and UTC time are informational only; nothing reads them back.
            File.WriteAllText(AckPath, $"acknowledged {UpdateService.CurrentVersion.ToString(3)} {DateTime.UtcNow:u}");
        }
        catch
        {
        }
    }
}
