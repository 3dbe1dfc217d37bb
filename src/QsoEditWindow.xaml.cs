using System.Windows;
using FT710Remote.Radio;
using FT710Remote.ViewModels;

namespace FT710Remote;

/// <summary>Edit one logged exchange — call, when, what was reported, who it was, where it
/// was.</summary>
public partial class QsoEditWindow : Window
{
    private readonly Func<QsoEdit, string?> _save;

    /// <summary>The picker's default line, which commits nothing — every real entry after it is
    /// one of the operating modes a logged contact can carry ([Mode]).</summary>
    private const string PickPrompt = "Radio modes…";

    /// <param name="entry">The exchange as logged.</param>
    /// <param name="contest">Whether the radio is in a contest program — the sent/received
    /// exchange is a contest fact, meaningless in an ordinary mode.</param>
    /// <param name="save">Validates and applies an edit: null on success, the message to show
    /// otherwise.</param>
    public QsoEditWindow(LogEntry entry, bool contest, Func<QsoEdit, string?> save)
    {
        InitializeComponent();
        _save = save;

        var form = QsoEdit.From(entry);
        CallText.Text = entry.Call;
        // The header keeps the logged call and time, so it does not change while the fields below
        // are edited.
        WhenText.Text = entry.Date + " " + entry.Time + " UTC";
        CallBox.Text = form.Call;
        DateBox.Text = form.Date;
        TimeBox.Text = form.Time;
        FrequencyBox.Text = form.FrequencyMhz;
        ModeBox.Text = form.Mode;
        SentBox.Text = form.Sent;
        ReceivedBox.Text = form.Received;
        NameBox.Text = form.Name;
        QthBox.Text = form.Qth;
        GridBox.Text = form.Grid;
        NotesBox.Text = form.Notes;
        SentExchBox.Text = form.SentExchange;
        RcvdExchBox.Text = form.ReceivedExchange;

        // The exchange fields show only while a contest is running and the entry belongs to one.
        // Otherwise they stay collapsed but keep their text, which is still sent on save.
        var showContest = contest && entry.ContestId is not null;
        SentExchPanel.Visibility = RcvdExchPanel.Visibility = showContest ? Visibility.Visible : Visibility.Collapsed;
        QrzNote.Visibility = entry.Qrz is QrzSync.Corrected or QrzSync.Failed ? Visibility.Visible : Visibility.Collapsed;

        ModePicker.Items.Add(PickPrompt);
        foreach (var m in Modes)
            ModePicker.Items.Add(m);
        // Sets the prompt only after the items are added, because the handler ignores index 0.
        ModePicker.SelectedIndex = 0;

        // Focused once the window is up, with the call selected for overtyping.
        Loaded += (_, _) =>
        {
            CallBox.Focus();
            CallBox.SelectAll();
        };
    }

    private void ModePicker_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Index 0 is the prompt line, and -1 comes while the picker is empty or being reset.
        // Neither may overwrite the typed mode, and the reset back to 0 raises this handler again.
        if (ModePicker.SelectedIndex <= 0)
            return;
        ModeBox.Text = (string)ModePicker.SelectedItem;
        // A picker reads as a button: once a mode is chosen it snaps back to its prompt, ready
        // for the next edit.
        Dispatcher.BeginInvoke(() => ModePicker.SelectedIndex = 0);
    }

    /// <summary>
    /// Accepts a comma as the decimal separator and parses invariantly. For example "14,074"
    /// becomes 14.074 MHz, which rounds to 14 074 000 Hz for the band lookup. Empty, unparsable,
    /// zero or negative input shows a dash.
    /// </summary>
    private void Frequency_Changed(object sender, System.Windows.Controls.TextChangedEventArgs e) =>
        BandText.Text = decimal.TryParse(FrequencyBox.Text.Trim().Replace(',', '.'),
                System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var mhz)
            && mhz > 0
                ? LogbookViewModel.BandLabel((long)Math.Round(mhz * 1_000_000m))
                : "—";

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        var problem = _save(new QsoEdit(CallBox.Text, DateBox.Text, TimeBox.Text, FrequencyBox.Text, ModeBox.Text,
            SentBox.Text, ReceivedBox.Text, NameBox.Text, QthBox.Text, GridBox.Text, NotesBox.Text,
            SentExchBox.Text, RcvdExchBox.Text));
        // The window stays open on failure, so the message appears beside the unchanged fields and
        // the user can correct them and try again.
        if (problem is null)
        {
            DialogResult = true;
            return;
        }

        ProblemText.Text = problem;
        ProblemText.Visibility = Visibility.Visible;
    }

    /// <summary>The operating modes a logged contact can carry — the editor picks whole of these
    /// rather than expecting the exact radio token typed in (which stays typeable for the
    /// unusual case).</summary>
    private static readonly string[] Modes =
    [
        "USB", "LSB", "CW", "CW-L", "AM", "AM-N", "FM", "FM-N",
        "DATA", "DATA-L", "DATA-FM", "RTTY-L", "RTTY-U", "FT8",
    ];

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
