/*
 * Builds one row per stored CW memory in the DX and contest grids, with label and template text
 * boxes and a Log check box, and keeps those controls in lists. A fresh settings record is rebuilt
 * from the lists for every preview and again on Save. Result starts as the settings passed in, so
 * closing without saving hands them back unchanged.
 */
using System.Windows;
using System.Windows.Controls;
using FT710Remote.Cw;

namespace FT710Remote;

/// <summary>
/// Edits the PC's CW memories: the DX and contest sets (label, template, log after sending), the
/// RST and QTH the tokens send. The line under them shows what the template last edited would
/// send, with the worked call as (CALL). Save gives the edited settings in <see cref="Result"/>.
/// </summary>
public partial class PcCwMemoryEditWindow : Window
{
    /// <summary>
    /// Edited copies this record with "with", so any fields the window does not edit carry over as
    /// they were.
    /// </summary>
    private readonly PcCwMemorySettings _settings;
    private readonly string _myCall;
    private readonly List<(TextBox Label, TextBox Template, CheckBox Log)> _dx;
    private readonly List<(TextBox Label, TextBox Template, CheckBox Log)> _contest;
    /// <summary>
    /// This stays null until a template box gets focus, and ShowPreview does nothing before then.
    /// </summary>
    private TextBox? _previewed;

    public PcCwMemoryEditWindow(PcCwMemorySettings settings, string myCall)
    {
        _settings = settings;
        _myCall = myCall;
        Result = settings;
        InitializeComponent();
        // Rows has to run after InitializeComponent, because DxGrid and ContestGrid exist only
        // once the markup is loaded.
        _dx = Rows(DxGrid, settings.Dx);
        _contest = Rows(ContestGrid, settings.Contest);
        RstBox.Text = settings.Rst;
        QthBox.Text = settings.Qth;
    }

    public PcCwMemorySettings Result { get; private set; }

    private List<(TextBox, TextBox, CheckBox)> Rows(Grid grid, IReadOnlyList<PcCwMemory> memories)
    {
        // The label column is fixed at 100, the template column takes the remaining width, and the
        // Log column sizes to its check box.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var rows = new List<(TextBox, TextBox, CheckBox)>();
        foreach (var memory in memories)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var label = new TextBox { Text = memory.Label, Margin = new Thickness(0, 0, 6, 4) };
            var template = new TextBox { Text = memory.Template, Margin = new Thickness(0, 0, 6, 4) };
            var log = new CheckBox { Content = "Log", IsChecked = memory.LogAfterSend, VerticalAlignment = VerticalAlignment.Center };
            template.GotFocus += (_, _) => { _previewed = template; ShowPreview(); };
            template.TextChanged += (_, _) => ShowPreview();
            foreach (var (control, column) in new (UIElement, int)[] { (label, 0), (template, 1), (log, 2) })
            {
                // rows.Count is read before the add, so the first memory lands in grid row 0 and
                // the second in row 1.
                Grid.SetRow(control, rows.Count);
                Grid.SetColumn(control, column);
                grid.Children.Add(control);
            }
            rows.Add((label, template, log));
        }
        return rows;
    }

    /// <summary>
    /// Text is trimmed and RST is uppercased, so " 5nn " becomes "5NN".
    /// </summary>
    private PcCwMemorySettings Edited() => _settings with
    {
        Dx = [.. _dx.Select(Memory)],
        Contest = [.. _contest.Select(Memory)],
        Rst = RstBox.Text.Trim().ToUpperInvariant(),
        Qth = QthBox.Text.Trim(),
    };

    /// <summary>
    /// IsChecked is a nullable bool, so an indeterminate box counts as false.
    /// </summary>
    private static PcCwMemory Memory((TextBox Label, TextBox Template, CheckBox Log) row) =>
        new(row.Label.Text.Trim(), row.Template.Text.Trim(), row.Log.IsChecked == true);

    private void ShowPreview()
    {
        if (_previewed is null) return;
        // The expansion uses the unsaved edits, so the RST and QTH typed so far show up in the
        // preview.
        var text = Edited().Expand(_previewed.Text, "(CALL)", _myCall, tokens: ("(NR)", "(EXCH)"));
        PreviewText.Text = text is null
            ? "A token has nothing to send: set your callsign in the logbook and the QTH here."
            : "Sends: " + text;
    }

    private void Preview_Changed(object sender, TextChangedEventArgs e) => ShowPreview();

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        Result = Edited();
        // Setting DialogResult closes a dialog opened with ShowDialog and makes that call return
        // true.
        DialogResult = true;
    }
}
