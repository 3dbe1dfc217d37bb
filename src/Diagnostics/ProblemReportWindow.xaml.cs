using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;

namespace FT710Remote.Diagnostics;

/// <summary>
/// The user's note for a problem report. The report zip is still being made when the window
/// opens; Send waits for it, queues it with the note and sends it. A report that can't be sent
/// now stays queued and goes with the next start. Cancel before sending deletes the zip.
/// </summary>
public partial class ProblemReportWindow : Window
{
    private readonly Task<string> _zip;
    private readonly string _installId;
    private bool _queued;

    public ProblemReportWindow(Task<string> zip, string installId, string? note)
    {
        InitializeComponent();
        _zip = zip;
        _installId = installId;
        NoteBox.Text = note ?? "";
        NoteBox.CaretIndex = NoteBox.Text.Length;
        StatusText.Text = "Preparing the report...";
        Loaded += async (_, _) =>
        {
            try
            {
                await _zip;
                StatusText.Text = "";
                SendButton.IsEnabled = true;
            }
            catch (Exception ex)
            {
                StatusText.Text = "The report could not be prepared: " + ex.GetBaseException().Message;
            }
        };
    }

    private async void Send_Click(object sender, RoutedEventArgs e)
    {
        SendButton.IsEnabled = false;
        StatusText.Text = "Sending...";
        ProblemReport.Uploader.Queue(await _zip, _installId, NoteBox.Text);
        _queued = true;
        int waiting = await ProblemReport.Uploader.SendPendingAsync();
        StatusText.Text = waiting == 0
            ? "Sent. Thank you."
            : "It could not be sent now. It is kept and will be sent the next time 710 Console starts.";
        CancelButton.Content = "Close";
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        if (!_queued && _zip.IsCompletedSuccessfully)
        {
            try { File.Delete(_zip.Result); } catch (IOException) { }
        }
        Close();
    }
}
