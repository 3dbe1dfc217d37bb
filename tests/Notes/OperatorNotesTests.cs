/*
 * Tests OperatorNotes: saving text to a file and reading it back, recovering from a failed save,
 * and copying to the clipboard. The notes path lies in a subfolder that doesn't exist yet, so a
 * save has to create it. Text edits raise Edited and mark unsaved changes until Flush writes them,
 * and Status carries the messages the user sees.
 */
using FT710Remote.Notes;

namespace FT710Remote.Tests.Notes;

public sealed class OperatorNotesTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("notes").FullName;
    private string NotesPath => Path.Combine(_folder, "sub", "notes.txt");

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public void NotesAreSavedAndReadBackAfterARestart()
    {
        var notes = new OperatorNotes(NotesPath);
        int edits = 0;
        notes.Edited += (_, _) => edits++;
        // One assignment raises Edited once, and the later Flush doesn't raise it again, as the
        // count of 1 shows.
        notes.Text = "JA1ABC 14.025 599 — QSL via bureau";
        Assert.True(notes.HasUnsavedChanges);
        Assert.True(notes.Flush());
        Assert.False(notes.HasUnsavedChanges);
        Assert.Equal(1, edits);

        var restarted = new OperatorNotes(NotesPath);
        Assert.Equal("JA1ABC 14.025 599 — QSL via bureau", restarted.Text);
        // No .tmp file remains after the save: the text is written beside the target and then
        // moved into place.
        Assert.False(File.Exists(NotesPath + ".tmp"));
        // The file holds only the text: no byte-order mark.
        Assert.NotEqual(0xEF, File.ReadAllBytes(NotesPath)[0]);

        restarted.Clear();
        // Clear reaches the file as well, so a fresh instance reads empty text.
        Assert.Equal("", new OperatorNotes(NotesPath).Text);
    }

    [Fact]
    public void AFailedSaveKeepsTheTextAndRetries()
    {
        // A folder where the file should be makes the move fail.
        Directory.CreateDirectory(NotesPath);
        var notes = new OperatorNotes(NotesPath);
        notes.Text = "CQ contest";
        Assert.False(notes.Flush());
        Assert.True(notes.HasUnsavedChanges);
        Assert.StartsWith("Notes could not be saved", notes.Status);

        Directory.Delete(NotesPath);
        // The text stayed in memory, so the retry after the folder is removed writes it and clears
        // Status.
        Assert.True(notes.Flush());
        Assert.Equal("", notes.Status);
        Assert.Equal("CQ contest", File.ReadAllText(NotesPath));
    }

    [Fact]
    public void CopyHandsTheWholeTextToTheClipboardAndSaysWhenItIsBusy()
    {
        var notes = new OperatorNotes(NotesPath);
        Assert.False(notes.CopyToClipboard(_ => true));
        Assert.Equal("Nothing to copy yet.", notes.Status);

        notes.Text = "VP8 pileup 14.195 up 5";
        string? clipboard = null;
        Assert.True(notes.CopyToClipboard(text => { clipboard = text; return true; }));
        Assert.Equal(("VP8 pileup 14.195 up 5", "Copied to the clipboard."), (clipboard, notes.Status));

        Assert.False(notes.CopyToClipboard(_ => throw new InvalidOperationException()));
        Assert.StartsWith("The clipboard is busy", notes.Status);
        // The next edit clears a copy status.
        notes.Text += ", QSX 14.200";
        Assert.Equal("", notes.Status);
    }
}
