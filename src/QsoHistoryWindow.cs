using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using FT710Remote.ViewModels;

namespace FT710Remote;

/// <summary>
/// "Worked before": what the logbook holds for one callsign, shown in one window. It gives the count of
/// contacts, the last and first of them, the bands, modes and reports, and every form the call was logged as.
/// </summary>
public partial class QsoHistoryWindow : Window
{
    /// <summary>One logged QSO with its band label, as a row of the grid.</summary>
    public sealed record Row(Radio.LogEntry Entry, string Band);

    /// <summary>
    /// What a callsign's history comes to, settled once in <see cref="Describe"/> rather than re-read at each
    /// of the window's labels.
    /// </summary>
    internal sealed record WorkedBefore(string Call, bool Worked,
        string Station, string Count, string Last, string Bands, string Modes, string Reports, string LoggedAs);

    private readonly Func<string, IReadOnlyList<Radio.LogEntry>> _lookup;
    private string _call = "";

    public QsoHistoryWindow(string call, Func<string, IReadOnlyList<Radio.LogEntry>> lookup)
    {
        InitializeComponent();
        _lookup = lookup;
        ShowCall(call);
    }

    /// <summary>
    /// Fills the window for one callsign. Called when the window opens and again for each search made in it.
    /// </summary>
    private void ShowCall(string call)
    {
        var history = _lookup(call);
        var it = Describe(call, history);
        _call = it.Call;
        // This resets "Copied" or "Clipboard busy" from an earlier callsign.
        CopyButton.Content = "Copy callsign";

        Title = $"710 Console — Worked before — {it.Call}";
        SearchBox.Text = it.Call;
        // Selecting the text lets the next typed call replace it outright.
        SearchBox.SelectAll();

        CallText.Text = it.Call;
        StationText.Text = it.Station;
        CountText.Text = it.Count;
        // Orange marks a call that has not been worked.
        CountText.Foreground = (System.Windows.Media.Brush)FindResource(it.Worked ? "Text1" : "Orange");
        Show(LastText, it.Last);
        Show(BandsText, it.Bands);
        Show(ModesText, it.Modes);
        Show(ReportsText, it.Reports);
        Show(LoggedAsText, it.LoggedAs);
        // This runs after the Show calls above, so for an unworked call it replaces the empty
        // "last contact" text with a message in the same field.
        if (!it.Worked)
            Show(LastText, $"No QSOs with {it.Call}, or a portable form of it, are in your logbook.");

        // This is set even when nothing was worked, so the empty list clears the rows left from
        // the previous search.
        Rows.ItemsSource = history.Select(q => new Row(q, LogbookViewModel.BandLabel(q.FrequencyHz))).ToList();
        Rows.Visibility = it.Worked ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Everything the window says about a callsign's history, settled at once. Pulled out of
    /// <see cref="ShowCall"/> so the wording can be checked without a window to read it off: the station,
    /// how many times, the last and first contact, the bands and modes, the last reports and the forms the
    /// call was logged as.
    /// </summary>
    internal static WorkedBefore Describe(string call, IReadOnlyList<Radio.LogEntry> history)
    {
        // The call is settled here, trimmed and in upper case, so the title, labels and copied
        // text all use the same form.
        call = call.Trim().ToUpperInvariant();
        if (history.Count == 0)
            return new(call, false, "", "Not previously worked", "", "", "", "", "");

        // The history is read newest first, so the first entry is the last contact and the final
        // entry (history[^1]) is the first contact.
        var last = history[0];
        var station = history.FirstOrDefault(q => !string.IsNullOrWhiteSpace(q.Name))?.Name;
        var country = history.FirstOrDefault(q => !string.IsNullOrWhiteSpace(q.Country))?.Country;

        // The first non-blank name and country are joined; blank parts are dropped and case-only
        // duplicates are written once.
        var date = Join(new[] { station, country });

        var logged = $"Last contact {last.Date} {last.Utc:HH:mm} UTC";
        // The first date is added only when there are two or more contacts; with one contact it
        // would repeat the last.
        if (history.Count > 1) logged += $" · first {history[^1].Date}";

        // The reports line is dropped only when both sides are blank. A single blank side shows as
        // "-", as in "sent 59 · received -".
        var reports = last.Sent.Length > 0 || last.Received.Length > 0
            ? $"Last reports: sent {Dash(last.Sent)} · received {Dash(last.Received)}"
            : "";

        var forms = history.Select(q => q.Call.ToUpperInvariant()).Distinct().ToList();
        // The list has at least one entry here, so forms[0] exists. The "Logged as" line appears
        // only when the call was logged under more than one form, or under a form other than the
        // searched call. For example, searching DL1ABC with all entries logged as DL1ABC/P shows
        // "Logged as DL1ABC/P".
        var variant = forms.Count > 1 || forms[0] != call
            ? $"Logged as {string.Join(", ", forms)}"
            : "";

        return new(call, true,
            date,
            history.Count == 1 ? "Worked before: 1 QSO" : $"Worked before: {history.Count} QSOs",
            logged,
            $"Bands: {Join(history.Select(q => LogbookViewModel.BandLabel(q.FrequencyHz)))}",
            $"Modes: {Join(history.Select(q => q.Mode))}",
            reports, variant);
    }

    /// <summary>
    /// A one-line summary of a callsign's history: how many QSOs, when, and on which bands and modes.
    /// </summary>
    internal static string Summary(IReadOnlyList<Radio.LogEntry> history)
    {
        if (history.Count == 0)
            return "No QSOs in the logbook.";

        var spans = history.Count == 1 ? $"1 QSO, on {history[0].Date}"
                  : $"{history.Count} QSOs · first {history[^1].Date} · last {history[0].Date}";
        // Unlike Join, this keeps values that differ only in case apart and does not trim them.
        var bands = JoinDistinct(history.Select(q => LogbookViewModel.BandLabel(q.FrequencyHz)));
        var modes = JoinDistinct(history.Select(q => q.Mode));
        // The modes part is left out entirely when no entry carries a mode.
        return modes.Length > 0 ? $"{spans} · bands {bands} · modes {modes}" : $"{spans} · bands {bands}";
    }

    // ---- Small rules ---------------------------------------------------------

    /// <summary>Shown or hidden, so a field the contact carries no value for leaves no empty
    /// gap between the one above it and the one below.</summary>
    internal static void Show(TextBlock block, string text)
    {
        block.Text = text;
        block.Visibility = text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// The distinct, non-blank parts, trimmed and joined with ", "; parts differing only in case are
    /// written once.
    /// </summary>
    internal static string Join(IEnumerable<string> items) => string.Join(", ",
        items.Where(i => !string.IsNullOrWhiteSpace(i)).Select(i => i.Trim()).Distinct(StringComparer.OrdinalIgnoreCase));

    /// <summary>A report side that was never recorded shows as "-".</summary>
    internal static string Dash(string report) => report.Length > 0 ? report : "-";

    /// <summary>
    /// The distinct, non-empty values, each named once and joined with ", ".
    /// </summary>
    internal static string JoinDistinct(IEnumerable<string> items) => string.Join(", ",
        items.Where(i => i.Length > 0).Distinct());

    // ---- Searching and copying -----------------------------------------------

    /// <summary>Looks up whatever the callsign field holds — one already, or one just typed there.</summary>
    private void Search_Click(object sender, RoutedEventArgs e)
    {
        var call = LogbookViewModel.NormalizeCallsign(SearchBox.Text).Trim();

        // A problem with the input is reported on the count line, and the window keeps what it shows.
        var problem = LogbookViewModel.SearchProblem(call);
        // An early return leaves the current callsign, rows and copy target as they were.
        if (problem is not null)
        {
            CountText.Text = problem;
            CountText.Foreground = (System.Windows.Media.Brush)FindResource("Orange");
            SearchBox.Focus();
            return;
        }

        ShowCall(call);
        SearchBox.Focus();
    }

    /// <summary>Puts the callsign on the clipboard.</summary>
    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Clipboard.SetText(_call);
            CopyButton.Content = "Copied";
        }
        catch (System.Runtime.InteropServices.ExternalException)
        {
            // Only the clipboard failure is caught; the callsign stays on the button's target for
            // another try.
            CopyButton.Content = "Clipboard busy";   // another application holds it
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
