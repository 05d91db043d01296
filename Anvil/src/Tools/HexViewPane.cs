/*
 * A WPF tool pane that shows a file's bytes as rows of offset, hex and text, reading rows from a
 * HexView through a virtualized list backed by HexRows. Every way of opening a file (dialog, drop,
 * Load, Set) goes through OpenFile into Show. Show calls Closed first, then builds a fresh row
 * source. Go to and Find both end in Reveal, which selects and scrolls to an offset's row and
 * records it in _at as the base for the next step. Find runs its search on a worker thread, and
 * _cts serves both to cancel it and to tell whether its result is still current.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Anvil.Core;
using Anvil.Core.View;
using Anvil.Ui;

namespace Anvil.Tools;

/// <summary>
/// Looks at a file one byte at a time. The list is virtual, so only the rows in view are read, and the
/// file is only ever read, never written.
/// </summary>
public sealed class HexViewPane : ToolView
{
    /// <summary>
    /// Bytes per row, used for the row index in Reveal and for the width of each row's hex column
    /// in HexRows.
    /// </summary>
    private const int PerRow = 16;
    private HexView _view;
    /// <summary>
    /// Source of the running search, or null when none runs; Escape cancels it and WhenIdle polls
    /// it.
    /// </summary>
    private CancellationTokenSource _cts;
    private readonly ListBox _list = new();
    private readonly TextBlock _file = Kit.T("No file open. Open one, or drop it here.", 13, Kit.Dim);
    private readonly TextBlock _status = Kit.T("", 12, Kit.Faint);
    private readonly TextBlock _error = Kit.T("", 12.5, Kit.Bad, false, true);
    private readonly TextBox _goto = Kit.Input(130);
    private readonly TextBox _find = Kit.Input(220);
    private readonly Picker _kind = new(150);
    private readonly CheckBox _nocase = Kit.Check("Ignore case");
    /// <summary>
    /// Offset last revealed, or -1 before any. A forward Find starts one past it and a backward
    /// Find one before it. GoTo measures relative offsets from it.
    /// </summary>
    private long _at = -1;
    private string _name = "";

    public HexViewPane()
    {
        // The values 1 to 3 choose a text encoding in Find's switch; 0, or any other value, means
        // hex bytes.
        _kind.SetOptions(new[]
        {
            ("Hex bytes", 0L),
            ("Text, UTF-8", 1L),
            ("Text, UTF-16", 2L),
            ("Text, Windows-1252", 3L),
        }, 0L);
        _goto.ToolTip = "An offset: 4096, 0x1000 or 1000h. +16 and -16 move from where you are.";
        _find.ToolTip = "Bytes such as DE AD BE EF, or text. Enter finds the next, Shift+Enter the previous.";
        var open = new Act("\xE8E5", "Open", "Open a file (Ctrl+O)", OpenDialog);
        var close = new Act("\xE894", "Close", "Let go of the file (Ctrl+L)", Clear);
        var go = new Act("\xE72A", "Go", "Go to the offset", GoTo);
        var next = new Act("\xE74B", "Next", "Find the next (Enter)", () => Find(HexDirection.Forward));
        var prev = new Act("\xE74A", "Previous", "Find the previous (Shift+Enter)", () => Find(HexDirection.Backward));
        _goto.KeyDown += (_, e) => { if (e.Key == Key.Enter) { e.Handled = true; GoTo(); } };
        _find.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter) return;
            e.Handled = true;
            // Shift alone searches backward; any other modifier mix searches forward.
            Find(Keyboard.Modifiers == ModifierKeys.Shift ? HexDirection.Backward : HexDirection.Forward);
        };

        // Builds one bound column for the row template; the path names a property of HexRows.Row.
        FrameworkElementFactory Cell(string path, Brush fg, double right)
        {
            var f = new FrameworkElementFactory(typeof(TextBlock));
            f.SetBinding(TextBlock.TextProperty, new Binding(path));
            f.SetValue(TextBlock.ForegroundProperty, fg);
            f.SetValue(MarginProperty, new Thickness(0, 0, right, 0));
            return f;
        }

        var toolbar = new WrapPanel { Margin = new Thickness(12, 8, 10, 4) };
        foreach (FrameworkElement e in new FrameworkElement[]
                 {
                     open, close, Kit.T("Go to", 12.5, Kit.Dim),
                     _goto, go, Kit.T("Find", 12.5, Kit.Dim), _find, _kind, _nocase, prev, next,
                 })
        {
            e.VerticalAlignment = VerticalAlignment.Center;
            // Labels get an 8-unit gap to their field, while other controls get 12.
            e.Margin = new Thickness(0, 0, e is TextBlock ? 8 : 12, 6);
            toolbar.Children.Add(e);
        }

        _list.Background = Brushes.Transparent;
        _list.BorderThickness = new Thickness(0);
        _list.FontFamily = CodeBox.Mono;
        _list.Foreground = Kit.Fg;
        VirtualizingPanel.SetIsVirtualizing(_list, true);
        // With recycling virtualization only the rows in view are requested from HexRows, so a
        // huge file does not build a control per row.
        VirtualizingPanel.SetVirtualizationMode(_list, VirtualizationMode.Recycling);
        VirtualizingPanel.SetScrollUnit(_list, ScrollUnit.Item);
        var row = new FrameworkElementFactory(typeof(StackPanel));
        row.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        row.AppendChild(Cell("Offset", Kit.Faint, 22));
        row.AppendChild(Cell("Hex", Kit.Fg, 22));
        row.AppendChild(Cell("Ascii", Kit.Good, 0));
        _list.ItemTemplate = new DataTemplate { VisualTree = row };

        var bar = new DockPanel { Margin = new Thickness(14, 2, 12, 6) };
        // The status is docked right and added before the file name, so the name, as the last
        // child, fills the rest of the bar.
        DockPanel.SetDock(_status, Dock.Right);
        bar.Children.Add(_status);
        bar.Children.Add(_file);
        _error.Margin = new Thickness(14, 0, 12, 6);
        _error.Visibility = Visibility.Collapsed;

        var view = new Border
        {
            Background = Kit.Panel,
            BorderBrush = Kit.Line,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Margin = new Thickness(10, 0, 10, 10),
            Padding = new Thickness(8, 6, 4, 6),
            Child = _list,
        };

        var root = new DockPanel();
        DockPanel.SetDock(toolbar, Dock.Top);
        DockPanel.SetDock(bar, Dock.Top);
        DockPanel.SetDock(_error, Dock.Top);
        root.Children.Add(toolbar);
        root.Children.Add(bar);
        root.Children.Add(_error);
        // Added last, so the bordered list takes all the space the three top-docked parts leave.
        root.Children.Add(view);
        Content = root;
        AllowDrop = true;
        Drop += (_, e) =>
        {
            // Only the first of several dropped paths is opened.
            if (e.Data.GetData(DataFormats.FileDrop) is string[] paths && paths.Length > 0)
            {
                e.Handled = true;
                OpenFile(paths[0]);
            }
        };
        ApplyLook();
    }

    private void Say(string error)
    {
        // Null or empty clears the message and hides the line.
        _error.Text = error ?? "";
        _error.Visibility = string.IsNullOrEmpty(error) ? Visibility.Collapsed : Visibility.Visible;
    }

    private void OpenDialog()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Title = "Open a file to view", CheckFileExists = true };
        // ShowDialog returns a nullable bool; comparing with true treats cancel and null alike.
        if (dialog.ShowDialog(Window.GetWindow(this)) == true) OpenFile(dialog.FileName);
    }

    public void OpenFile(string path)
    {
        try
        {
            // Only InputException is turned into a message; any other exception from opening
            // propagates.
            Show(HexView.Open(path), Path.GetFileName(path));
        }
        catch (InputException problem)
        {
            Say(problem.Message);
        }
    }

    private void Show(HexView view, string name)
    {
        // Closed runs first so a search on the old view is cancelled and that view is disposed
        // before it is replaced.
        Closed();
        _view = view;
        _name = name;
        _at = -1;
        // A new HexRows per view keeps one file's cached pages from showing in another.
        _list.ItemsSource = new HexRows(view, PerRow);
        _file.Text = $"{name}   ·   {view.Length:N0} bytes ({Ui.IoPane.Size(view.Length)})";
        _file.Foreground = Kit.Fg;
        _status.Text = "Read-only. The file is never changed and other programs can still use it.";
        Say(null);
    }

    private void GoTo()
    {
        if (_view is null) return;
        try
        {
            // Relative input such as +16 starts from the last revealed offset, or from 0 if none.
            // Passing length 1 keeps the match count out of the status.
            Reveal(_view.ParseOffset(_goto.Text, _at >= 0 ? _at : 0), 1);
            Say(null);
        }
        catch (InputException problem)
        {
            Say(problem.Message);
        }
    }

    private void Reveal(long offset, int length)
    {
        _at = offset;
        // Clamped because list indexes are int, as HexRows.Count is.
        var line = (int)Math.Min(int.MaxValue - 1, HexText.RowOfOffset(offset, PerRow));
        // An offset past the last row still updates _at but selects nothing and leaves the status
        // as it was.
        if (line >= _list.Items.Count) return;
        _list.SelectedIndex = line;
        _list.ScrollIntoView(_list.Items[line]);
        _status.Text = $"At offset {offset:N0} (0x{offset:X})" + (length > 1 ? $", {length:N0} bytes matched" : "");
    }

    private async void Find(HexDirection direction)
    {
        // Held locally so a Show or Clear during the await does not change which view this search
        // reads.
        var view = _view;
        if (view is null || _find.Text.Length == 0) return;
        HexPattern pattern;
        try
        {
            pattern = _kind.Value switch
            {
                1 => HexText.PatternFromText(_find.Text, HexTextEncoding.Utf8, _nocase.IsChecked == true),
                2 => HexText.PatternFromText(_find.Text, HexTextEncoding.Utf16LE, _nocase.IsChecked == true),
                3 => HexText.PatternFromText(_find.Text, HexTextEncoding.Windows1252, _nocase.IsChecked == true),
                _ => HexText.PatternFromHex(_find.Text),
            };
        }
        catch (InputException problem)
        {
            Say(problem.Message);
            return;
        }

        Say(null);
        _cts?.Cancel();
        // Both the field and the local hold the new source. Later, field equal to local means this
        // is still the latest search; any other value means it was superseded or closed.
        var cts = _cts = new CancellationTokenSource();
        var length = view.Length;
        // Forward from _at -1 starts at 0, and from _at 100 at 101, capped at the length. Backward
        // from _at 100 starts at 99. Backward with _at 0 or -1 starts at the length.
        var from = direction == HexDirection.Forward ? Math.Min(_at + 1, length) : _at <= 0 ? length : _at - 1;
        if (from < 0) from = 0;
        var progress = new Progress<double>(p =>
        {
            // Progress created here posts its reports to the UI thread; reports from a superseded
            // search are dropped.
            if (_cts == cts) _status.Text = $"Searching… {p:P0}   (Esc stops)";
        });
        try
        {
            var found = await Task.Run(() => view.Find(pattern, from, direction, true, new Work(cts.Token, progress), HexView.DefaultBufferSize), cts.Token);
            // A result that arrives after a newer search or a close is ignored.
            if (_cts != cts) return;
            if (found < 0) _status.Text = "Not found anywhere in the file.";
            else Reveal(found, pattern.Length);
        }
        catch (OperationCanceledException)
        {
            if (_cts == cts) _status.Text = "Search stopped.";
        }
        catch (ObjectDisposedException) when (_cts != cts)
        {
            // The view was closed or replaced while this search still read it; the result is dropped.
        }
        catch (InputException problem)
        {
            Say(problem.Message);
        }
        finally
        {
            // Only the search that still owns the field clears it, so a newer search's source
            // survives.
            if (_cts == cts) _cts = null;
        }
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        // Escape is taken only while a search runs; otherwise it passes on as usual.
        if (e.Key == Key.Escape && _cts is not null)
        {
            e.Handled = true;
            _cts.Cancel();
        }

        base.OnPreviewKeyDown(e);
    }

    /// <summary>
    /// Text under 400 characters, with no invalid path characters, that names an existing file once
    /// outer spaces and quotes are stripped, opens that file. Any other text is shown as its own
    /// UTF-8 bytes from memory.
    /// </summary>
    public override void Load(string text)
    {
        // A long single line is almost certainly the text to look at, unless it names a real file.
        if (text.Length < 400 && text.IndexOfAny(Path.GetInvalidPathChars()) < 0 && File.Exists(text.Trim().Trim('"')))
            OpenFile(text.Trim().Trim('"'));
        else
            Show(new HexView(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(text), false), false), "Pasted text as UTF-8");
    }

    public override void Clear()
    {
        Closed();
        _list.ItemsSource = null;
        _file.Text = "No file open. Open one, or drop it here.";
        _file.Foreground = Kit.Dim;
        _status.Text = "";
        Say(null);
    }

    /// <summary>
    /// Setting _cts to null makes a running search see itself as superseded, so its
    /// ObjectDisposedException from the disposed view is swallowed.
    /// </summary>
    public override void Closed()
    {
        _cts?.Cancel();
        _cts = null;
        _view?.Dispose();
        _view = null;
    }

    public override void ApplyLook() => _list.FontSize = App.S.FontSize;
    public override void FocusInput() => _find.Focus();

    public override bool Shortcut(string name)
    {
        switch (name)
        {
            case "open":
                OpenDialog();
                return true;
            case "clear":
                Clear();
                return true;
            default:
                return false;
        }
    }

    public override Dictionary<string, string> Snapshot()
    {
        var state = new Dictionary<string, string> { ["file"] = _name, ["length"] = (_view?.Length ?? 0).ToString(), ["status"] = _status.Text, ["error"] = _error.Text, ["at"] = _at.ToString() };
        // With no selection, SelectedIndex is -1 and row 0 is reported.
        if (_list.Items.Count > 0 && _list.Items[Math.Max(0, _list.SelectedIndex)] is HexRows.Row line)
            state["output"] = $"{line.Offset}  {line.Hex}  {line.Ascii}";
        return state;
    }

    /// <summary>
    /// Unknown names are ignored. For "kind", long.Parse throws on a non-number.
    /// </summary>
    public override void Set(string name, string value)
    {
        switch (name)
        {
            case "file":
                OpenFile(value);
                break;
            case "goto":
                _goto.Text = value;
                GoTo();
                break;
            case "kind":
                _kind.Select(long.Parse(value));
                break;
            case "find":
                _find.Text = value;
                // Find is async void, so this returns once the search starts; WhenIdle waits for
                // it to end.
                Find(HexDirection.Forward);
                break;
        }
    }

    public override Task WhenIdle()
        => _cts is not null ? Task.Run(async () => { while (_cts is not null) await Task.Delay(20); }) : Task.CompletedTask;
}

/// <summary>
/// 256 rows at a time, held and thrown away rather than all at once - a file is allowed to have
/// millions of rows and the list still has to open straight away.
/// </summary>
internal sealed class HexRows : System.Collections.IList
{
    private readonly HexView _view;
    private readonly int _perRow;
    /// <summary>
    /// Keyed by page number; each entry holds up to Page rows read together.
    /// </summary>
    private readonly Dictionary<long, IReadOnlyList<HexRow>> _pages = new();
    private const int Page = 256;

    public HexRows(HexView view, int perRow)
    {
        _view = view;
        _perRow = perRow;
    }

    /// <summary>
    /// Capped because IList indexes by int.
    /// </summary>
    public int Count => (int)Math.Min(int.MaxValue, _view.RowCount(_perRow));

    public object this[int i]
    {
        get
        {
            // Row 1000 lies in page 3, which starts at row 768, at position 232 within it.
            long page = i / Page;
            if (!_pages.TryGetValue(page, out var rows))
            {
                // Past 40 cached pages the whole cache is dropped before the next read, bounding
                // memory to about 41 pages of 256 rows.
                if (_pages.Count > 40) _pages.Clear();
                try { rows = _view.ReadRows(page * Page, Page, _perRow); }
                catch (InputException) { rows = Array.Empty<HexRow>(); }
                _pages[page] = rows;
            }

            var at = i % Page;
            return at < rows.Count
                ? new Row(i, rows[at].OffsetText, rows[at].Hex.PadRight(_perRow * 3 - 1), rows[at].Ascii)
                : new Row(i, "", "", "");
        }
        set => throw new NotSupportedException();
    }

    /// <summary>
    /// The index is taken from the row itself, without scanning the list.
    /// </summary>
    public int IndexOf(object value) => value is Row row ? (int)row.Index : -1;
    /// <summary>
    /// True for any Row, whatever list or file it came from.
    /// </summary>
    public bool Contains(object value) => value is Row;
    public bool IsFixedSize => true;
    public bool IsReadOnly => true;
    public bool IsSynchronized => false;
    public object SyncRoot => this;
    public System.Collections.IEnumerator GetEnumerator() { for (var i = 0; i < Count; i++) yield return this[i]; }
    public void CopyTo(Array array, int index) { }
    public int Add(object value) => throw new NotSupportedException();
    public void Clear() => throw new NotSupportedException();
    public void Insert(int index, object value) => throw new NotSupportedException();
    public void Remove(object value) => throw new NotSupportedException();
    public void RemoveAt(int index) => throw new NotSupportedException();

    /// <summary>One line of the view, padded to the same width for its sister columns.</summary>
    public sealed record Row(long Index, string Offset, string Hex, string Ascii);
}
