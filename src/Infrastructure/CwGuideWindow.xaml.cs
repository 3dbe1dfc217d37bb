/*
 * Shows a CW keyer guide and remembers, in a small JSON file, when the user asks not to see it
 * again. Due reads that file to decide whether the guide should appear, and Close_Click writes it
 * only when the box is ticked.
 */
using System.IO;
using System.Text.Json;
using System.Windows;

namespace FT710Remote.Infrastructure;

/// <summary>
/// First-run reference for the CW keyer, shown until the user asks not to
/// see it again.
/// </summary>
public partial class CwGuideWindow : Window
{
    private static string SettingsPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "FT710Remote", "cw-guide.json");

    public CwGuideWindow() => InitializeComponent();

    public static bool Due
    {
        get
        {
            try
            {
                var text = File.ReadAllText(SettingsPath);
                // Only a stored Shown of true suppresses the guide; a JSON null or Shown false
                // leaves it due.
                return JsonSerializer.Deserialize<Preferences>(text)?.Shown != true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                or JsonException)
            {
                // A missing file raises an IOException, so a first run lands here; unreadable or
                // malformed settings also count as due instead of throwing to the caller.
                return true;
            }
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        if (DontShowBox.IsChecked == true)
        {
            // A failed write is ignored and the window still closes, so the guide will show again
            // next time.
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
                File.WriteAllText(SettingsPath,
                    JsonSerializer.Serialize(new Preferences(true)));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }
        Close();
    }

    private sealed record Preferences(bool Shown);
}
