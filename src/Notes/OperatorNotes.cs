using System;
using System.ComponentModel;
using System.IO;
using System.Text;

namespace FT710Remote.Notes;

// One place the operator's free text is kept while the application runs, and saved to a file
// that survives restarts. Editing saves automatically (debounced by the view); the saved copy
// is the source of truth across restarts.
public sealed class OperatorNotes : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    // Raised for edits only — not when the saved text arrives at startup — so the view can tell
    // "the operator typed this" from "the file spoke".
    public event EventHandler? Edited;

    internal static string DefaultPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "FT710Remote", "notes.txt");

    public static readonly TimeSpan SaveDelay = TimeSpan.FromSeconds(1.5);

    /// <summary>
    /// No byte-order mark, so the file holds only the text.
    /// </summary>
    private static readonly Encoding Utf8 = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
    private readonly string _path;
    private string _text = "";
    private string _status = "";
    private bool _dirty;
    private bool _transientStatus;
    // A saved file that existed but could not be read. Saving then stays off for the whole
    // session: the saved copy is the source of truth across restarts, so a save that replaced it
    // with a blank file would make the loss permanent. The file is left exactly as it was, and
    // the status says why nothing is being saved.
    private readonly bool _loadFailed;
    private const string LoadFailedStatus =
        "Saved notes could not be read, so they are left untouched and new notes " +
        "are not being saved. Use Copy to Clipboard to keep anything important.";

    public OperatorNotes(string? path = null)
    {
        _path = path ?? DefaultPath;
        try
        {
            // A missing file is a first run and leaves the log empty; it does not count as a
            // failed load.
            if (File.Exists(_path)) _text = File.ReadAllText(_path, Utf8);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            _loadFailed = true;
            _status = LoadFailedStatus;
        }
    }

    public string Text
    {
        get => _text;
        set
        {
            // Null from a binding is treated as empty text.
            value ??= "";
            // Setting the same text raises no events and marks nothing dirty, so no save is
            // scheduled.
            if (_text == value) return;
            _text = value;
            _dirty = true;
            // A status left over from copying is for an older text; showing it against a new one
            // would misstate what is on screen.
            if (_transientStatus) { _transientStatus = false; Status = _loadFailed ? LoadFailedStatus : ""; }
            // Property change first, then Edited, so the view has the new text before the debounce
            // restarts.
            Changed(nameof(Text));
            Edited?.Invoke(this, EventArgs.Empty);
        }
    }

    // Copy / save outcomes; empty in the normal case, so the line shows nothing by default.
    public string Status
    {
        get => _status;
        private set
        {
            if (_status == value) return;
            _status = value;
            Changed(nameof(Status));
        }
    }

    public bool HasUnsavedChanges => _dirty;

    // Writes the pending text, if any. Returns whether the current text is on disk afterwards —
    // true when there was nothing to write. Write-to-temp then move, so a failure mid-write can
    // lose this save (reported, and retried on the next edit) but can never half-replace the
    // previously saved copy.
    public bool Flush()
    {
        if (!_dirty) return true;
        // Nothing is written on a log that failed to load: the saved copy is the only source of
        // truth across restarts, so the blank this would replace it with must never exist.
        if (_loadFailed) return false;
        // The temporary file sits beside the target, so the move stays within one folder.
        var temp = _path + ".tmp";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(temp, _text, Utf8);
            // Overwrite replaces the previous copy in one step; until this line it is unchanged.
            File.Move(temp, _path, overwrite: true);
            _dirty = false;
            // Only a save-failure message is cleared here; a load or copy status is left as it
            // was.
            if (Status.StartsWith("Notes could not be saved", StringComparison.Ordinal)) Status = "";
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            // Best-effort removal of a partial temp file; a failure here must not hide the save
            // error.
            try { File.Delete(temp); } catch (Exception) { }
            // _dirty stays true, so the next edit or flush tries again.
            Status = $"Notes could not be saved ({ex.Message}). They are still here and saving will be retried.";
            return false;
        }
    }

    // The Clear button: everything, explicitly. Saved immediately — the undo an operator expects
    // from an empty log is that it stays empty, not that yesterday's text reappears on restart.
    public void Clear()
    {
        Text = "";
        Flush();
        // The status is cleared only when the empty text really reached disk; a save error or load
        // failure stays visible.
        if (!_loadFailed && !_dirty) Status = "";
    }

    // The whole text for the clipboard. The status that comes back stays until it is replaced
    // or the next edit clears it.
    public bool CopyToClipboard(Func<string, bool> setClipboard)
    {
        // An empty log reports instead of putting an empty string on the clipboard.
        if (_text.Length == 0)
        {
            Status = "Nothing to copy yet.";
            _transientStatus = true;
            return false;
        }
        bool ok;
        // Any exception from the clipboard call counts as a failed copy rather than escaping to
        // the button.
        try { ok = setClipboard(_text); } catch (Exception) { ok = false; }
        Status = ok
            ? "Copied to the clipboard."
            : "The clipboard is busy in another program. Please try again.";
        // Marked transient so the next edit clears it.
        _transientStatus = true;
        return ok;
    }

    private void Changed(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
