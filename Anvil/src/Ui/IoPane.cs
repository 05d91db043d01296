using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;

namespace Anvil.Ui;

/// <summary>
/// One side of a tool page: a label, the text, and the buttons that belong to it. Input and output are
/// both just this. The output adds Copy, Save, Send to and a status line, and that is the whole
/// difference, so the two are built by one widget.
///
/// A file can be either a file to read or a file to operate on. In the first role it is read back into
/// the box as text and can be edited like any other. In the second it is handed on as a path.
/// `KeepFiles` is the difference.
/// </summary>
public sealed class IoPane : DockPanel
{
    private readonly TextBlock _title;
    private readonly TextBlock _status;
    private readonly TextBlock _error;
    private readonly StackPanel _actions;
    private readonly StackPanel _notes;
    private readonly Border _errorBar;
    private readonly Border _fileChip;
    private readonly Border _body;
    private readonly TextBlock _fileText;
    private readonly FactsView _facts = new FactsView();
    private readonly Act _send;
    private readonly Border _preview = new Border { Visibility = Visibility.Collapsed, Margin = new Thickness(10, 0, 10, 8) };
    private int _errLine;
    private int _errCol;

    /// <summary>The pane's text.</summary>
    public readonly CodeBox Box;
    public readonly bool IsInput;

    /// <summary>The file this pane has open, or null. Shown instead of the text while it is set.</summary>
    public string? FilePath { get; private set; }

    /// <summary>Fired when something in the pane changes, so the tool can re-run against it.</summary>
    public event Action? Changed;

    /// <summary>What the Sample button fills in. Null means this pane has no samples.</summary>
    public Func<string?>? Sample;

    /// <summary>True for the tools that only accept a path.</summary>
    public bool KeepFiles;

    /// <summary>Binary output. When it is set, Save writes it under <see cref="BinaryName"/>.</summary>
    public byte[]? Binary;
    public string BinaryName = "output.bin";

    /// <summary>What Save offers by default, for text output.</summary>
    public string SaveExt = "txt";

    /// <summary>Hand this result to another tool. The tool that composed it knows the move and its options; the pane only shows the menu.</summary>
    public Action<string, string>? SendTo;

    /// <summary>The moves worth offering this result into, read live when Send to opens.</summary>
    public Func<string, IEnumerable<(string ToolId, string Label)>>? SendChoices;

    /// <summary>What the bottom line says by default, set by whoever composed the pane.</summary>
    private string? _fixedStatus;

    public IoPane(string title, bool input)
    {
        IsInput = input;
        Box = new CodeBox(readOnly: !input);

        LastChildFill = true;

        _title = new TextBlock
        {
            Text = title.ToUpperInvariant(), FontSize = 11, FontWeight = FontWeights.SemiBold,
            Foreground = Kit.Dim, VerticalAlignment = VerticalAlignment.Center,
        };
        var caption = new DockPanel { Margin = new Thickness(12, 6, 6, 4), MinHeight = 26 };
        _actions = new StackPanel { Orientation = Orientation.Horizontal };
        // The actions are added before the title because a DockPanel's last child fills. This way
        // the title takes what the right-docked buttons leave.
        DockPanel.SetDock(_actions, Dock.Right);
        caption.Children.Add(_actions);
        caption.Children.Add(_title);
        DockPanel.SetDock(caption, Dock.Top);
        Children.Add(caption);

        if (input)
        {
            _actions.Children.Add(new Act("\uE77F", "Paste", "Replace with what is on the clipboard", Paste));
            _actions.Children.Add(new Act("\uE8E5", "Open", "Load from a file (Ctrl+O)", OpenDialog));
            _actions.Children.Add(new Act("\uE82F", "Sample", "Fill in an example", () =>
            {
                var s = Sample?.Invoke();
                if (s != null) SetText(s);
            }));
            _actions.Children.Add(new Act("\uE894", "Clear", "Empty this box (Ctrl+L)", () => SetText("")));
        }
        else
        {
            _actions.Children.Add(new Act("\uE8C8", "Copy", "Copy the result (Ctrl+Shift+C)", Copy));
            _actions.Children.Add(new Act("\uE74E", "Save", "Save the result to a file (Ctrl+S)", SaveDialog));
            _actions.Children.Add(_send = new Act("\uE72A", "Send to", "Open this result in another tool", SendMenu));
        }

        // The line along the bottom: a status message when there is nothing to report.
        _status = Kit.T("", 11.5, Kit.Faint, false, false);
        var footer = new DockPanel { Margin = new Thickness(12, 3, 10, 5) };
        _status.HorizontalAlignment = HorizontalAlignment.Right;
        footer.Children.Add(_status);
        // Bottom-docked children stack upward in the order they are added. The footer is lowest,
        // then notes, then the error bar, then the preview.
        DockPanel.SetDock(footer, Dock.Bottom);
        Children.Add(footer);

        // Explanations live under the box, where the bottom line is, not above it next to the error.
        _notes = new StackPanel { Margin = new Thickness(12, 0, 10, 2) };
        DockPanel.SetDock(_notes, Dock.Bottom);
        Children.Add(_notes);

        _error = Kit.T("", 12.5, Kit.Bad, false, true);
        _error.Cursor = Cursors.Hand;
        // The error sits on a faint wash of the warning colour.
        _errorBar = new Border
        {
            Background = Kit.Alpha(Kit.Bad, 28), BorderBrush = Kit.Alpha(Kit.Bad, 110), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6), Padding = new Thickness(10, 7, 10, 7),
            Margin = new Thickness(10, 4, 10, 2), Child = _error, Visibility = Visibility.Collapsed,
        };
        // A line of 0 means the error has no position, so clicking it goes nowhere.
        _errorBar.MouseLeftButtonUp += (_, _) => { if (_errLine > 0) Box.GoTo(_errLine, _errCol); };
        DockPanel.SetDock(_errorBar, Dock.Bottom);
        Children.Add(_errorBar);

        DockPanel.SetDock(_preview, Dock.Bottom);
        Children.Add(_preview);

        // When there is a file instead of text, this is shown and the box is hidden.
        _fileText = Kit.T("", 12.5, null, false, false);
        var reset = Kit.Link("Remove", () => { FilePath = null; ShowFileChip(); Changed?.Invoke(); }, 12.5);
        reset.Margin = new Thickness(14, 0, 0, 0);
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(Bits.Glyph("\uE8A5", 14));
        _fileText.Margin = new Thickness(10, 0, 0, 0);
        row.Children.Add(_fileText); row.Children.Add(reset);
        _fileChip = new Border
        {
            Background = Kit.Panel2, CornerRadius = new CornerRadius(6),
            Padding = new Thickness(12, 9, 12, 9), Margin = new Thickness(10, 4, 10, 6),
            Child = row, Visibility = Visibility.Collapsed,
        };
        // The file chip docks at the top, under the caption, and is shown only while FilePath is
        // set.
        DockPanel.SetDock(_fileChip, Dock.Top);
        Children.Add(_fileChip);

        _body = new Border { Child = Box };
        // The body is added last, so with LastChildFill it takes all the space the docked parts
        // leave.
        Children.Add(_body);

        Box.Edited += () => { UpdateStatus(); Changed?.Invoke(); };

        if (input)
        {
            AllowDrop = true;
            Drop += (_, e) =>
            {
                // Only the first dropped file is opened. Drops that carry no file paths are left
                // unhandled.
                if (e.Data.GetData(DataFormats.FileDrop) is not string[] paths || paths.Length == 0) return;
                e.Handled = true;
                OpenFile(paths[0]);
            };
        }
        UpdateStatus();
    }

    public string Title { set => _title.Text = value.ToUpperInvariant(); }

    public void ShowSample(bool on)
    {
        // Index 2 is the Sample button, so this depends on the order the input actions are added
        // above.
        if (IsInput) _actions.Children[2].Visibility = on ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>What the editor holds.</summary>
    public string Text => Box.Text;

    /// <summary>True when there is nothing here: no text and no file.</summary>
    public bool IsEmpty => FilePath == null && Box.Length == 0;

    public void SetText(string text)
    {
        FilePath = null;
        ShowFileChip();
        Box.Set(text);
        UpdateStatus();
        Changed?.Invoke();
    }

    /// <summary>As SetText, for text too long to put in a box.</summary>
    public void SetLarge(LargeText text)
    {
        FilePath = null; ShowFileChip();
        Box.Set(text);
        UpdateStatus();
        Changed?.Invoke();
    }
    private void Paste()
    {
        var text = Board.Get();
        if (text.Length > 0) SetText(text);
    }

    public void OpenDialog()
    {
        var dialog = new OpenFileDialog { Title = "Open a file", CheckFileExists = true };
        if (dialog.ShowDialog(Window.GetWindow(this)) == true) OpenFile(dialog.FileName);
    }

    /// <summary>Read a file into the pane, or keep it as a path when the tool only works on files.</summary>
    public async void OpenFile(string path)
    {
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists) { ShowError("That file could not be found."); return; }
            // A kept file is passed on as a path only. The box is emptied so IsEmpty and the
            // status line reflect the file, not old text.
            if (KeepFiles) { FilePath = path; Box.Set(""); ShowFileChip(); UpdateStatus(); Changed?.Invoke(); return; }
            // The size check comes before any read. A text read is therefore at most MaxTextFile
            // (400 MB) as far as the length seen here goes.
            if (info.Length > MaxTextFile)
            {
                ShowError($"That file is {Size(info.Length)}. Files over {Size(MaxTextFile)} are not opened as text.");
                return;
            }
            // The read and the conversion run on a background thread.
            _status.Text = $"Reading {Size(info.Length)}…";
            // The await resumes on the UI thread, so the Set calls below touch controls safely. IO
            // errors from the background read land in the filter below.
            var (small, big) = await System.Threading.Tasks.Task.Run(() => ReadText(path));
            if (big != null) SetLarge(big);
            else SetText(small!);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            // A file that vanishes or is locked between the check and the read ends up here.
            ShowError("That file could not be read. It may be in use by another program, or you may not have permission.");
            UpdateStatus();
        }
    }

    /// <summary>
    /// A file from disk as what the box holds: text, or for a large file a <see cref="LargeText"/>.
    /// </summary>
    private static (string?, LargeText?) ReadText(string path)
    {
        byte[] whole;
        // Sharing read, write and delete lets a file be opened while another program still holds
        // it.
        using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
        {
            whole = new byte[stream.Length];
            stream.ReadExactly(whole);
        }

        // Only UTF-8 with or without a BOM, UTF-16 with a BOM, and a single-byte fallback are
        // recognised. UTF-16 without a BOM is not told apart from other bytes.
        bool utf8Bom = whole.Length >= 3 && whole[0] == 0xEF && whole[1] == 0xBB && whole[2] == 0xBF;
        bool utf16Le = whole.Length >= 2 && whole[0] == 0xFF && whole[1] == 0xFE, utf16Be = whole.Length >= 2 && whole[0] == 0xFE && whole[1] == 0xFF;
        // A UTF-16 BOM wins even when the bytes also happen to be valid UTF-8. Plain ASCII passes
        // as valid UTF-8.
        if (!utf16Le && !utf16Be && System.Text.Unicode.Utf8.IsValid(whole))
        {
            // Large valid UTF-8 is kept as bytes, without decoding.
            if (whole.Length > CodeBox.EditorLimit)
                return utf8Bom ? (null, new(whole[3..], whole.Length - 3)) : (null, new(whole, whole.Length));
            // The BOM's three bytes are skipped so they never reach the text.
            return (Encoding.UTF8.GetString(whole, utf8Bom ? 3 : 0, whole.Length - (utf8Bom ? 3 : 0)), null);
        }
        string text;
        if (utf16Le || utf16Be)
            text = (utf16Le ? Encoding.Unicode : Encoding.BigEndianUnicode).GetString(whole, 2, whole.Length - 2);
        else
        {
            // Code page 1252 is not built into .NET without this provider. Registering it again on
            // a later call is harmless.
            Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
            // Any bytes that are not valid UTF-8 and carry no UTF-16 BOM are read as 1252, which
            // maps every byte to some character.
            text = Encoding.GetEncoding(1252).GetString(whole);
        }
        // For decoded text the 1,500,000 limit counts characters, not bytes as in the UTF-8 branch
        // above.
        return text.Length > CodeBox.EditorLimit ? (null, LargeText.From(text)) : (text, null);
    }

    private void ShowFileChip()
    {
        if (FilePath == null)
        {
            _fileChip.Visibility = Visibility.Collapsed;
            _body.Visibility = Visibility.Visible;
            return;
        }
        long size = 0;
        // If the file has gone missing or cannot be read, the chip shows a size of 0 B rather than
        // failing.
        try { size = new FileInfo(FilePath).Length; } catch (IOException) { }
        _fileText.Text = Path.GetFileName(FilePath) + "   ·   " + Size(size);
        _fileChip.Visibility = Visibility.Visible;
        _body.Visibility = Visibility.Collapsed;
    }

    /// <summary>Read the file held as a path back into the box as text.</summary>
    public void FileToText()
    {
        var path = FilePath;
        if (path == null) return;
        // KeepFiles is cleared first. Otherwise OpenFile would keep the path again instead of
        // reading it.
        FilePath = null; KeepFiles = false; ShowFileChip();
        OpenFile(path);
    }

    private void DropView()
    {
        // Only a custom view is disposed. The box and the facts view are reused for the life of
        // the pane.
        if (!ReferenceEquals(_body.Child, Box) && !ReferenceEquals(_body.Child, _facts)
            && _body.Child is IDisposable d)
        {
            d.Dispose();
        }
    }

    /// <summary>
    /// Show output as plain text in the same box the input uses, so selecting and copying is identical
    /// on both sides.
    /// </summary>
    public void ShowText(string text, string? syntax = null)
    {
        DropView();
        _sections = null;
        Box.SyntaxName = syntax;
        Box.Set(text);
        _body.Child = Box;
        UpdateStatus();
    }

    /// <summary>As <see cref="ShowText"/>, for output too long to put in one place.</summary>
    public void ShowLarge(LargeText text)
    {
        DropView();
        _sections = null;
        Box.Set(text);
        _body.Child = Box;
        UpdateStatus();
    }

    private IReadOnlyList<Section>? _sections;
    /// <summary>The plain form a tool gave beside its sections, which Copy, Save and Send read when set.</summary>
    private string? _sectionsText;

    /// <summary>
    /// Show output as highlighted label/value pairs rather than text. The plain form is kept too, for
    /// copying, saving, and piping into the next tool, which all read it the same way they read text.
    /// </summary>
    public void ShowSections(IReadOnlyList<Section> sections, string? textForm = null)
    {
        DropView();
        _sections = sections;
        _sectionsText = textForm;
        // The box is emptied so its old text or Large content cannot leak into Copy or Save.
        // AllText then reads the sections instead.
        Box.Set("");
        _facts.Show(sections);
        _body.Child = _facts;
        // The status is set directly because UpdateStatus returns early while sections are shown.
        _status.Text = "Click a value to copy it";
    }

    /// <summary>A finished view that is neither text nor facts: an image, a grid, a chart. Whoever built
    /// it owns disposing it; <see cref="ShowText"/> and <see cref="ClearOutput"/> call `DropView` when
    /// they replace it, which disposes only what knows how.</summary>
    public void ShowView(FrameworkElement view, string textForm = "")
    {
        DropView();
        _sections = null;
        // textForm becomes what Copy, Save and Send to use for this view.
        Box.Set(textForm);
        _body.Child = view;
        // The status is set to empty directly. UpdateStatus is not called, so a fixed status is
        // not shown here.
        _status.Text = "";
    }

    public void ShowPreview(FrameworkElement? preview)
    {
        _preview.Child = preview;
        _preview.Visibility = preview == null ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// What Copy, Save and Send to use: the box's text, or for a sectioned result the sections' plain form.
    /// </summary>
    public string AllText()
    {
        if (_sections == null) return Box.Text;
        return _sectionsText ?? FactsView.AsText(_sections);
    }

    /// <summary>True when there is something here to copy, save, or push on.</summary>
    public bool HasOutput =>
        (_sections is { Count: > 0 }) || Box.Length > 0 || Binary != null;

    /// <summary>Remove whatever is here so a run that fails does not leave the previous result standing.</summary>
    public void ClearOutput()
    {
        DropView();
        _sections = null;
        Binary = null;
        Box.Set("");
        _body.Child = Box;
        ShowPreview(null);
        ShowNotes(null);
        UpdateStatus();
    }

    public void Copy()
    {
        var text = AllText();
        if (text.Length == 0) return;
        // The outcome is reported, because a copy that silently does nothing is easy to miss.
        Flash(Board.Set(text) ? "Copied" : "The clipboard is busy; try again");
    }

    public void SaveDialog()
    {
        if (!HasOutput) return;
        var binary = Binary != null;
        // The extension comes from the binary's name. For example, "output.bin" gives "bin" and
        // the filter "BIN file (*.bin)|*.bin|All files (*.*)|*.*".
        var ext = binary ? Path.GetExtension(BinaryName).TrimStart('.') : SaveExt;
        var dialog = new SaveFileDialog
        {
            FileName = binary ? BinaryName : "anvil-output." + ext,
            Filter = $"{ext.ToUpperInvariant()} file (*.{ext})|*.{ext}|All files (*.*)|*.*",
            DefaultExt = "." + ext,
        };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
        try
        {
            if (binary) File.WriteAllBytes(dialog.FileName, Binary!);
            else if (Box.Large is { } large && _sections == null)
                using (var file = File.Create(dialog.FileName)) file.Write(large.Utf8.Span); // no copy of the text
            else File.WriteAllText(dialog.FileName, AllText(), new UTF8Encoding(false));
            Flash("Saved");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Flash("Could not save there"); }
    }

    private void SendMenu()
    {
        // An input pane has no Send to button, so it never opens this menu.
        if (SendTo == null || _send == null) return;
        var text = AllText();
        if (text.Length == 0) return;
        var items = new List<(string Label, Action? Run)>();
        foreach (var (id, label) in SendChoices?.Invoke(text) ?? Array.Empty<(string, string)>())
            if (id.Length == 0) items.Add((label, null)); else items.Add((label, () => SendTo(id, text)));
        if (items.Count > 0) Bits.Menu(_send, items, System.Windows.Controls.Primitives.PlacementMode.Bottom);
    }

    public void ShowError(string message, int line = 0, int column = 0)
    {
        _errLine = line; _errCol = column;
        _error.Text = message ?? "";
        // Click to go there.
        _error.ToolTip = line > 0 ? "Click to go there" : null;
        _errorBar.Visibility = string.IsNullOrEmpty(message) ? Visibility.Collapsed : Visibility.Visible;
        // Line 0 clears the marked line whenever the message is empty.
        Box.MarkLine(string.IsNullOrEmpty(message) ? 0 : line);
    }

    /// <summary>The message the bar is currently showing, or empty when it is not. For the page to hand to a window.</summary>
    public string ErrorText => _errorBar.Visibility == Visibility.Visible ? _error.Text : "";

    /// <summary>The work notes under the result: what got skipped, what was substituted, what the sizes were.</summary>
    public void ShowNotes(IEnumerable<string>? notes)
    {
        _notes.Children.Clear();
        foreach (var note in notes ?? Array.Empty<string>())
        {
            var t = Kit.T("•  " + note, 12, Kit.Watch);
            t.Margin = new Thickness(0, 0, 0, 3);
            _notes.Children.Add(t);
        }
    }

    /// <summary>
    /// Only TextBlocks are read, which is all ShowNotes adds. The leading bullet is part of each
    /// returned string.
    /// </summary>
    public IEnumerable<string> Notes => _notes.Children.OfType<TextBlock>().Select(t => t.Text);

    /// <summary>Set the bottom line, for the tools that compute it rather than know it themselves.</summary>
    public void SetStatus(string text) { _fixedStatus = text; UpdateStatus(); }

    private void Flash(string text)
    {
        _status.Text = text;
        _status.Foreground = Kit.Good;
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.4) };
        // After 1.4 s the colour returns to faint and the status is recomputed, replacing the
        // flashed message.
        timer.Tick += (_, _) => { timer.Stop(); _status.Foreground = Kit.Faint; UpdateStatus(); };
        timer.Start();
    }

    private void UpdateStatus()
    {
        // While sections are shown, their hint stays put and no other status replaces it.
        if (_sections != null) return;
        if (_fixedStatus != null) { _status.Text = _fixedStatus; return; }
        // A kept file has no text to count, so the status only says a file is held.
        if (FilePath != null) { _status.Text = "A file"; return; }
        if (Box.Large is { } large)
        {
            _status.Text = $"{Size(large.Bytes)}  ·  {large.Lines:N0} lines  ·  too large to edit, shown read-only";
            return;
        }
        int chars = Box.Editor.Document.TextLength;
        // The status is blank for an empty box. Counts use singular or plural wording, for example
        // "1 character  ·  1 line".
        _status.Text = chars == 0 ? "" : $"{chars:N0} {(chars == 1 ? "character" : "characters")}  ·  {Box.Editor.Document.LineCount:N0} {(Box.Editor.Document.LineCount == 1 ? "line" : "lines")}";
    }

    /// <summary>
    /// Powers of 1024 are used, with up to one decimal place (two for GB). For example, 1536 gives
    /// "1.5 KB", 3 &lt;&lt; 30 gives "3 GB", and 1023 gives "1023 B".
    /// </summary>
    public static string Size(long bytes) => bytes switch
    {
        >= 1L << 30 => $"{bytes / (double)(1L << 30):0.##} GB",
        >= 1L << 20 => $"{bytes / (double)(1L << 20):0.#} MB",
        >= 1L << 10 => $"{bytes / (double)(1L << 10):0.#} KB",
        _ => $"{bytes} B",
    };

    /// <summary>The largest file that will be opened as text. Bigger ones belong in a tool that runs over them.</summary>
    public const long MaxTextFile = 400L << 20;
}
