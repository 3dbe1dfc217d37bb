using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace FT710Remote.Infrastructure;

/// <summary>The licence and other notices installed beside the program, and the About box.</summary>
public static class LegalNotices
{
    /// <summary>Shows a text document from the program's folder, or says that it is missing.</summary>
    public static void ShowDocument(Window owner, string title, string fileName)
    {
        var path = Path.Combine(AppContext.BaseDirectory, fileName);
        string text;
        try
        {
            text = File.ReadAllText(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(owner, $"{fileName} is missing from the 710 Console folder ({AppContext.BaseDirectory}). Reinstalling 710 Console puts it back.",
                title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        new Window
        {
            Title = title,
            Owner = owner,
            Width = 640,
            Height = 560,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new TextBox
            {
                Text = text,
                IsReadOnly = true,
                TextWrapping = TextWrapping.Wrap,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Margin = new Thickness(12),
            },
        }.ShowDialog();
    }

    public static void ShowAbout(Window owner, string version) =>
        MessageBox.Show(owner,
            $"710 Console {version}{(BuildFlavor.IsDev ? "\n" + BuildFlavor.DevBanner : "")}\n\n" +
            "A console for the Yaesu FT-710. 710 Console is independent software: it is not produced, endorsed or supported by Yaesu.\n\n" +
            "The licence agreement (EULA.txt) is installed with the program.",
            "About 710 Console", MessageBoxButton.OK, MessageBoxImage.Information);
}
