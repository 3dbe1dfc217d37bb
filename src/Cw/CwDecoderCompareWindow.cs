/*
 * Shows two decoder outputs side by side in one window, each column a bold header over a read-only
 * text box, both bound by property name to the view model passed in. The boxes scroll to their
 * newest text on every change. A plain click in either box looks up a callsign at the clicked
 * character and passes it to the static CallClicked handler, which every instance shares.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace FT710Remote.Cw;

/// <summary>
/// Left/right copy of the decoders, while the normal monitor stays in the main page.
/// </summary>
public sealed class CwDecoderCompareWindow : Window
{
    public CwDecoderCompareWindow(INotifyPropertyChanged viewModel)
    {
        Title = "CW decoder A/B (DEV)";
        Width = 900;
        Height = 420;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // All bindings built in AddColumn resolve against this object, so it must expose the four
        // Compare* properties by these exact names.
        DataContext = viewModel;
        SetResourceReference(BackgroundProperty, "Bg");

        var grid = new Grid { Margin = new Thickness(10) };
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        // The fixed 10-pixel middle column is only a gap; the decoder columns are 0 and 2 and
        // split the rest evenly.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        // Row 0 sizes to the header; row 1 takes the remaining height for the text box.
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition());

        AddColumn(grid, 0, "CompareLeftHeader", "CompareLeftText");
        AddColumn(grid, 2, "CompareRightHeader", "CompareRightText");

        Content = grid;
    }

    /// <summary>Set by the owner; receives a callsign clicked in either column.</summary>
    public static Action<string>? CallClicked { get; set; }

    private static void AddColumn(Grid grid, int column, string header, string text)
    {
        var label = new TextBlock
        {
            Margin = new Thickness(0, 0, 0, 6),
            FontWeight = FontWeights.Bold,
            FontSize = 12,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        label.SetResourceReference(TextBlock.ForegroundProperty, "Orange");
        label.SetBinding(TextBlock.TextProperty, new Binding(header));

        var box = new TextBox
        {
            IsReadOnly = true,
            TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            FontSize = 14,
            Padding = new Thickness(6, 3, 6, 3)
        };
        // Resource references, unlike fixed values, follow a theme swap at run time.
        box.SetResourceReference(FrameworkElement.StyleProperty, "ThemedTextBox");
        box.SetResourceReference(Control.BackgroundProperty, "Panel2");
        box.SetResourceReference(Control.ForegroundProperty, "Text1");
        box.SetResourceReference(Control.BorderBrushProperty, "Border1");
        // The monospace font applies only when the application defines a "Mono" FontFamily;
        // otherwise the default font stays.
        if (Application.Current?.TryFindResource("Mono") is FontFamily mono) { box.FontFamily = mono; }
        box.SetBinding(TextBox.TextProperty, new Binding(text) { Mode = BindingMode.OneWay });
        box.TextChanged += (_, _) => box.ScrollToEnd();
        // Clicking a decoded callsign hands it to CallClicked; a drag-selection is not a click.
        box.PreviewMouseLeftButtonUp += (_, e) =>
        {
            if (box.SelectionLength > 0) { return; }
            // With snapToText true, a click past the text still maps to the nearest character
            // index rather than -1.
            var call = DecodedCallsign.At(box.Text, box.GetCharacterIndexFromPoint(e.GetPosition(box), true));
            if (call != null) { CallClicked?.Invoke(call); }
        };

        Grid.SetColumn(label, column);
        grid.Children.Add(label);
        Grid.SetColumn(box, column);
        Grid.SetRow(box, 1);
        grid.Children.Add(box);
    }
}
