using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using FT710Remote.Infrastructure;

namespace FT710Remote.Notes;

// The operator's free-text notes, kept in a small persistent file.
public partial class NotesView : UserControl
{
    private readonly OperatorNotes _notes;
    private readonly NotesFont _font;
    private bool _fontReady;
    private readonly DispatcherTimer _saveTimer;
    private Window? _window;

    // Overridable for tests; asks before the log is emptied.
    internal Func<bool> ConfirmClear { get; set; }
    internal Func<string, bool> SetClipboard { get; set; } = SafeClipboard.TrySetText;

    internal static Func<OperatorNotes> NotesFactory { get; set; } = () => new OperatorNotes();
    internal static Func<NotesFont> FontFactory { get; set; } = () => new NotesFont(
        System.Windows.Media.Fonts.SystemFontFamilies.Select(f => f.Source).ToList());

    public NotesView()
    {
        InitializeComponent();
        _notes = NotesFactory();
        Root.DataContext = _notes;
        ConfirmClear = AskBeforeClearing;
        _font = FontFactory();
        FontBox.ItemsSource = _font.Families;
        SizeBox.ItemsSource = NotesFont.Sizes;
        // Set after the ItemsSource so the selection matches a choice that actually rendered,
        // and while _fontReady is still false — showing a saved choice is not changing it.
        FontBox.SelectedItem = _font.Family;
        SizeBox.SelectedItem = _font.Size;
        ApplyFont();
        _fontReady = true;
        // Background priority lets input and layout run before a save tick.
        _saveTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = OperatorNotes.SaveDelay };
        _saveTimer.Tick += (_, _) => Save();
        // Each edit restarts the timer, so a save happens SaveDelay (1.5 s) after the last
        // keystroke rather than during typing.
        _notes.Edited += (_, _) => { _saveTimer.Stop(); _saveTimer.Start(); };

        // Ways out that do not involve the Clear button, all routed to the same Save used
        // everywhere else (flushed synchronously; never stranded in a debounce timer):
        //   - the tab being hidden;
        //   - the window closing;
        //   - the Windows session ending;
        //   - the app's own shutdown, where the dispatcher is about to stop and a queued debounce
        //   tick with it.
        IsVisibleChanged += (_, _) => { if (!IsVisible) Save(); };
        Loaded += (_, _) =>
        {
            // Loaded can fire again when the tab is re-attached; this keeps Closing from being
            // subscribed more than once.
            if (_window is not null) return;
            _window = Window.GetWindow(this);
            if (_window is not null) _window.Closing += (_, _) => Save();
        };
        if (System.Windows.Application.Current is { } app)
        {
            app.SessionEnding += (_, _) => Save();
        }
        Dispatcher.ShutdownStarted += (_, _) => Save();
    }

    internal OperatorNotes Notes => _notes;
    internal NotesFont Font => _font;

    private void Font_Changed(object sender, SelectionChangedEventArgs e)
    {
        // During construction the boxes are being filled from the saved choice, which must not be
        // written back.
        if (!_fontReady) return;
        var family = FontBox.SelectedItem as string;
        var size = SizeBox.SelectedItem as double?;
        // Nothing is rewritten when both selections already match the current choice.
        if (family == _font.Family && size == _font.Size) return;
        _font.Set(family, size);
        ApplyFont();
    }

    private void ApplyFont()
    {
        if (_font.Family == NotesFont.AppFont)
        {
            // A resource reference, so the editor follows whatever UiFont resolves to.
            Editor.SetResourceReference(Control.FontFamilyProperty, "UiFont");
        }
        else
        {
            Editor.FontFamily = new System.Windows.Media.FontFamily(_font.Family);
        }

        Editor.FontSize = _font.Size;
    }

    internal void Save()
    {
        // Stopping first means a pending tick cannot run a second, redundant flush after this one.
        _saveTimer.Stop();
        _notes.Flush();
    }

    private void Copy_Click(object sender, RoutedEventArgs e) =>
        _notes.CopyToClipboard(SetClipboard);

    private void Clear_Click(object sender, RoutedEventArgs e)
    {
        // An empty log needs no prompt and no save.
        if (_notes.Text.Length == 0) return;
        if (!ConfirmClear()) return;
        // Explicit, but immediate rather than debounced: clearing once then typing must not let
        // the older pending save overtake it.
        _saveTimer.Stop();
        _notes.Clear();
    }

    // Yes clears everything, No leaves it. The default is No and the box is modal, so an
    // accidental Enter or Escape never empties the log.
    private bool AskBeforeClearing()
    {
        // Resolved fresh: from the constructor the host window is not attached yet, and the
        // prompt would then float loose instead of belonging to the application.
        var owner = Window.GetWindow(this);
        const string prompt =
            "Clear all notes?\n\n" +
            "This removes everything currently in the Notes tab, including the saved copy. " +
            "It cannot be undone.";
        var answer = owner is null
            ? MessageBox.Show(prompt, "710 Console", MessageBoxButton.YesNo,
                MessageBoxImage.Warning, MessageBoxResult.No)
            : MessageBox.Show(owner, prompt, "710 Console", MessageBoxButton.YesNo,
                MessageBoxImage.Warning, MessageBoxResult.No);
        return answer == MessageBoxResult.Yes;
    }
}
