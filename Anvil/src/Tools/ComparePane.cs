/*
 * Compares two texts, typed or loaded into the left and right editors, and lists the result as
 * numbered side-by-side rows. In text mode this is a line diff shaped by whitespace, case and
 * line-ending options; in JSON mode it is a comparison by meaning, followed by a line diff of both
 * documents rewritten the same way. Every edit, option toggle or mode switch goes through
 * Schedule, which restarts a debounce timer whose tick calls Run. Run reads the inputs and options
 * on the UI thread, does the comparison and the unified report on a worker, and applies the answer
 * only if no newer pass has begun. A generation counter and a shared cancellation source keep
 * stale passes off the screen, and a TaskCompletionSource lets WhenIdle callers wait until the
 * latest pass has shown its answer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Anvil.Core;
using Anvil.Core.Diff;
using Anvil.Sys;
using Anvil.Ui;
using static Anvil.Ui.Bits;
using static Anvil.Ui.Kit;

namespace Anvil.Tools;

/// <summary>
/// Two texts, side by side, with the differences marked.
///
/// Or two JSON documents compared by meaning rather than by spacing, which
/// is what you usually want when the question is "did this change apply",
/// and what a line diff gets asked quite wrong.
/// </summary>
public sealed class ComparePane : ToolView
{
    private readonly IoPane _left, _right;
    private readonly ListBox _rows;
    private readonly FactsView _facts;
    private readonly TextBlock _state, _error, _summary;
    private readonly Chip _edges, _allSpace, _case, _eol, _chars, _order;
    private readonly Chip _numbers, _onlyChanges;
    private readonly StackPanel _modes;
    private readonly WrapPanel _options;
    private readonly System.Windows.Threading.DispatcherTimer _debounce;
    private readonly ProgressBar _bar;
    /// <summary>
    /// Cancellation source of the pass in flight; Run cancels it before starting another and sets
    /// it to null once its own pass is the one that finishes.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Completed whenever nothing is pending: Schedule swaps in a fresh, unfinished one, and every
    /// exit of Run except the stale-pass return completes it.
    /// </summary>
    private TaskCompletionSource _idle = new();

    /// <summary>
    /// Last successful diff, kept so ShowRows can refilter for "Only show changes" without
    /// recomputing.
    /// </summary>
    private DiffResult? _result;
    private bool _json;
    /// <summary>
    /// Raised by each Run and by Closed; a pass compares its own number with this after the await
    /// and drops its answer if they differ.
    /// </summary>
    private int _generation;
    /// <summary>
    /// Unified diff used by the Copy action, the "copy" shortcut and Snapshot; empty when there is
    /// no result or the diff had more than 400,000 rows.
    /// </summary>
    private string _unified = "";
    /// <summary>
    /// The sample pair mixes real changes (an added tag, a dropped key, a new key, different name
    /// casing) with differences of key order and of how a number is written.
    /// </summary>
    private const string SampleLeft = "{\n  \"name\": \"anvil\",\n  \"version\": 1,\n  \"tags\": [\"offline\", \"tools\"],\n  \"debug\": false\n}";
    private const string SampleRight = "{\n  \"version\": 1.0,\n  \"name\": \"Anvil\",\n  \"tags\": [\"offline\", \"tools\", \"fast\"],\n  \"licence\": \"trial\"\n}";
    /// <summary>
    /// Plain "path: change" lines of the JSON differences, kept only for Snapshot; emptied in text
    /// mode.
    /// </summary>
    private string _lastFacts = "";

    public ComparePane()
    {
        _left = new IoPane("Original", true);
        _right = new IoPane("Changed", true);
        _rows = new ListBox();
        _facts = new FactsView { MaxHeight = 220 };
        _state = T("", 12, Faint, false, false);
        _error = T("", 12.5, Bad, false, true);
        _summary = T("", 13, null, true, false);
        _edges = new Chip("Ignore spaces at line ends");
        _allSpace = new Chip("Ignore all spaces");
        _case = new Chip("Ignore case");
        _eol = new Chip("Ignore line endings") { On = true };
        _chars = new Chip("Compare by character");
        _order = new Chip("List order matters") { On = true };
        _numbers = new Chip("1 equals 1.0") { On = true };
        _onlyChanges = new Chip("Only show changes");
        _options = new WrapPanel { Margin = new Thickness(12, 8, 10, 0) };
        // 200 ms is only the starting value, because Schedule sets the interval again before every
        // start.
        _debounce = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
        _bar = new ProgressBar { Height = 4, Minimum = 0, Maximum = 1, Width = 150, Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed };
        // Starts completed so that WhenIdle, called before any input, returns at once.
        _idle.SetResult();

        // A mode switch swaps the visible options and recomputes with no delay.
        _modes = Pills([("Text", 0), ("JSON, by meaning", 1)], 0, v =>
        {
            _json = v == 1;
            ShowOptions();
            Schedule(0);
        });
        _modes.Margin = new Thickness(10, 8, 10, 0);

        // All eight chips share one margin and one handler; "Only show changes" only refilters the
        // current rows, while the others change the comparison and so reschedule it.
        foreach (var c in new[] { _edges, _allSpace, _case, _eol, _chars, _order, _numbers, _onlyChanges })
        {
            c.Margin = new Thickness(0, 0, 6, 6);
            c.Toggled += _ =>
            {
                if (c == _onlyChanges) ShowRows();
                else Schedule(0);
            };
        }
        ShowOptions();

        // The Sample action on either side also fills the other box with its partner, so one click
        // loads the whole pair.
        _left.Sample = () => { _right.SetText(SampleRight); return SampleLeft; };
        _right.Sample = () => { _left.SetText(SampleLeft); return SampleRight; };
        // Edits take the size-scaled delay from Schedule rather than an immediate pass.
        _left.Changed += () => Schedule();
        _right.Changed += () => Schedule();

        // Two sheets with the pinned divider between them, each labelled.
        Border Card(UIElement child, Thickness margin) => new()
        {
            Child = child, Margin = margin,
            Background = Kit.Panel, BorderBrush = Line, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8)
        };
        // Three columns: left card, divider, right card, with minimum widths so dragging the
        // divider cannot collapse either input.
        var panes = new Grid();
        panes.ColumnDefinitions.Add(new ColumnDefinition { MinWidth = 160 });
        panes.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        panes.ColumnDefinitions.Add(new ColumnDefinition { MinWidth = 160 });
        var left = Card(_left, new Thickness(10, 6, 0, 0));
        var right = Card(_right, new Thickness(0, 6, 10, 0));
        // PreviousAndNext makes the divider resize the two columns on either side of it rather
        // than its own.
        var split = new GridSplitter { Width = 10, Background = System.Windows.Media.Brushes.Transparent, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Stretch, ResizeBehavior = GridResizeBehavior.PreviousAndNext, Focusable = false };
        Grid.SetColumn(split, 1);
        Grid.SetColumn(right, 2);
        panes.Children.Add(left);
        panes.Children.Add(split);
        panes.Children.Add(right);

        // The result: side by side, with the numbers of both sides of a line.
        _rows.Background = System.Windows.Media.Brushes.Transparent;
        _rows.BorderThickness = new Thickness(0);
        _rows.FontFamily = CodeBox.Mono;
        _rows.Foreground = Fg;
        // Only the visible rows get containers, and recycled ones at that, so a result of hundreds
        // of thousands of rows stays cheap to scroll.
        VirtualizingPanel.SetIsVirtualizing(_rows, true);
        VirtualizingPanel.SetVirtualizationMode(_rows, VirtualizationMode.Recycling);
        VirtualizingPanel.SetScrollUnit(_rows, ScrollUnit.Item);
        // With no horizontal scrolling, the star-sized text columns keep to the list's width and
        // long lines wrap instead of widening the rows.
        ScrollViewer.SetHorizontalScrollBarVisibility(_rows, ScrollBarVisibility.Disabled);

        // Builds a right-aligned line-number cell; NumberText turns 0 into a blank, so a line
        // missing on one side shows no number.
        static FrameworkElementFactory Num(string path)
        {
            var n = new FrameworkElementFactory(typeof(TextBlock));
            n.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(path) { Converter = new NumberText() });
            n.SetValue(TextBlock.ForegroundProperty, Faint);
            n.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Right);
            n.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 8, 0));
            return n;
        }
        // Row layout: a 52-pixel number column and a star-sized text column for each side, in the
        // order left number, left text, right number, right text.
        var grid = new FrameworkElementFactory(typeof(Grid));
        foreach (var w in new[] { new GridLength(52), new GridLength(1, GridUnitType.Star), new GridLength(52), new GridLength(1, GridUnitType.Star) })
        {
            var col = new FrameworkElementFactory(typeof(ColumnDefinition));
            col.SetValue(ColumnDefinition.WidthProperty, w);
            grid.AppendChild(col);
        }
        // Each text cell is bound to the whole row item, and RightSide picks which half of that
        // row it draws.
        FrameworkElementFactory Cell(bool right)
        {
            var c = new FrameworkElementFactory(typeof(DiffLine));
            c.SetBinding(DiffLine.RowProperty, new System.Windows.Data.Binding("."));
            c.SetValue(DiffLine.RightSideProperty, right);
            c.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
            c.SetValue(TextBlock.PaddingProperty, new Thickness(4, 0, 4, 0));
            return c;
        }
        var cells = new[] { Num("LeftNumber"), Cell(false), Num("RightNumber"), Cell(true) };
        for (var i = 0; i < cells.Length; i++)
        {
            cells[i].SetValue(Grid.ColumnProperty, i);
            grid.AppendChild(cells[i]);
        }
        _rows.ItemTemplate = new DataTemplate { VisualTree = grid };
        // Items get no padding, no border and no focus rectangle, and they stretch to full width,
        // so consecutive rows meet without gaps.
        var style = new Style(typeof(ListBoxItem));
        style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(0)));
        style.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));
        style.Setters.Add(new Setter(FrameworkElement.FocusVisualStyleProperty, null));
        style.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0)));
        _rows.ItemContainerStyle = style;

        // Copies the unified text from the most recent successful pass, or an empty string if
        // there is none.
        var copy = new Act("\uE8C8", "Copy as unified diff", "Copy the differences in the form patch tools read", () => Board.Set(_unified));
        var summaryBar = new DockPanel { Margin = new Thickness(12, 6, 6, 4) };
        DockPanel.SetDock(copy, Dock.Right);
        _onlyChanges.VerticalAlignment = VerticalAlignment.Center;
        DockPanel.SetDock(_onlyChanges, Dock.Right);
        summaryBar.Children.Add(copy);
        summaryBar.Children.Add(_onlyChanges);
        summaryBar.Children.Add(_summary);

        // Summary bar and facts dock to the top; the rows, added last, fill whatever height
        // remains.
        var body = new DockPanel();
        DockPanel.SetDock(summaryBar, Dock.Top);
        DockPanel.SetDock(_facts, Dock.Top);
        body.Children.Add(summaryBar);
        body.Children.Add(_facts);
        body.Children.Add(_rows);
        _facts.Visibility = Visibility.Collapsed;

        // Inputs and results share the column: a pinned divider between them,
        // so the page's own scroll position can never hide either.
        var lower = new Grid();
        // Inputs and results split the height 0.8 to 1.2, so the results start at 60 percent, and
        // each row keeps at least 110 pixels.
        lower.RowDefinitions.Add(new RowDefinition { Height = new GridLength(0.8, GridUnitType.Star), MinHeight = 110 });
        lower.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        lower.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1.2, GridUnitType.Star), MinHeight = 110 });
        var vsplit = new GridSplitter { Height = 10, Background = System.Windows.Media.Brushes.Transparent, HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Center, ResizeBehavior = GridResizeBehavior.PreviousAndNext, Focusable = false };
        var results = Card(body, new Thickness(10, 0, 10, 0));
        Grid.SetRow(vsplit, 1);
        Grid.SetRow(results, 2);
        lower.Children.Add(panes);
        lower.Children.Add(vsplit);
        lower.Children.Add(results);

        _error.Margin = new Thickness(14, 6, 12, 0);
        _error.Visibility = Visibility.Collapsed;

        // The progress strip takes its own space, so the words never lie on
        // top of the bar or fall off the end of it.
        var statusRow = new DockPanel { Margin = new Thickness(14, 6, 12, 8) };
        DockPanel.SetDock(_bar, Dock.Left);
        statusRow.Children.Add(_bar);
        statusRow.Children.Add(_state);
        // The modes are options about the comparison, not the thing being
        // compared, so they sit with the settings rather than at the foot of
        // one of the inputs.
        var controls = new StackPanel();
        controls.Children.Add(_modes);
        controls.Children.Add(_options);
        controls.Children.Add(_error);

        // Settings at the top, status at the bottom, and the inputs with their results fill the
        // space in between.
        var root = new DockPanel();
        DockPanel.SetDock(controls, Dock.Top);
        DockPanel.SetDock(statusRow, Dock.Bottom);
        root.Children.Add(controls);
        root.Children.Add(statusRow);
        root.Children.Add(lower);
        Content = root;

        // Stopping the timer in its own tick makes it fire once per Schedule. The task is
        // discarded because Run catches its own failures and reports them in the pane.
        _debounce.Tick += (_, _) => { _debounce.Stop(); _ = Run(); };
        ApplyLook();
    }

    /// <summary>
    /// Rebuilds the options row for the current mode: two JSON chips or five text chips. "Only show
    /// changes" lives in the summary bar, so it is never added here.
    /// </summary>
    private void ShowOptions()
    {
        _options.Children.Clear();
        var shown = _json ? new[] { _order, _numbers } : new[] { _edges, _allSpace, _case, _eol, _chars };
        foreach (var c in shown) _options.Children.Add(c);
        // Only a highlight that follows the language matches these texts: a
        // comparison of plain prose should stay plain, and a JSON comparison
        // should read as the JSON it is.
        _left.Box.SyntaxName = _right.Box.SyntaxName = _json ? "json" : null;
    }

    /// <summary>Start for instant refreshes; scale with the amount of work so a
    /// large, clearly unequal pair is not recomputed on every held keystroke.</summary>
    private void Schedule(int? ms = null)
    {
        // Whoever waits for the pane to settle waits until this pass has
        // shown its answer, not only until the work is handed off.
        if (_idle.Task.IsCompleted) _idle = new TaskCompletionSource();
        // Restarting the timer means a burst of keystrokes produces one pass after the last of
        // them. For example, 250,000 characters in total waits 350 ms, 2,500,000 waits 600 ms, and
        // an explicit 0 runs at the dispatcher's next chance.
        _debounce.Stop();
        var total = (long)_left.Box.Length + _right.Box.Length;
        _debounce.Interval = TimeSpan.FromMilliseconds(ms ?? (total > 2_000_000 ? 600 : total > 200_000 ? 350 : 200));
        _debounce.Start();
    }

    /// <summary>Milliseconds the most recent comparison took.</summary>
    public double LastMs { get; private set; }

    private async Task Run()
    {
        // Cancels any pass still in flight before claiming a new generation number.
        _cts?.Cancel();
        var gen = ++_generation;
        _error.Visibility = Visibility.Collapsed;
        _left.ShowError(null, 0, 0);
        _right.ShowError(null, 0, 0);

        // With both boxes empty there is nothing to compare, so every output is cleared and
        // waiters are released without starting any work.
        if (_left.IsEmpty && _right.IsEmpty)
        {
            _result = null;
            _rows.ItemsSource = null;
            _facts.Visibility = Visibility.Collapsed;
            _summary.Text = "Put a text in each box to compare them.";
            _state.Text = "";
            _unified = "";
            _idle.TrySetResult();
            return;
        }

        // Texts and options are read here on the UI thread, so the worker never touches controls
        // and later toggles cannot change a pass already under way.
        var left = _left.Text; var right = _right.Text;
        var json = _json;
        // Leaving "Compare by character" off selects word granularity.
        var options = new DiffOptions
        {
            IgnoreLeadingTrailingWhitespace = _edges.On,
            IgnoreAllWhitespace = _allSpace.On,
            IgnoreCase = _case.On,
            IgnoreLineEndings = _eol.On,
            Granularity = _chars.On ? DiffGranularity.Character : DiffGranularity.Word
        };
        var jsonOptions = new JsonCompareOptions { ArrayOrderMatters = _order.On, NumbersEqualByValue = _numbers.On };
        var cts = _cts = new CancellationTokenSource();
        // Progress reports arrive back on the UI thread; a report from a pass that has since been
        // superseded is ignored, so the bar only follows the latest pass.
        var progress = new Progress<double>(p =>
        {
            if (gen != _generation) return;
            _bar.Visibility = Visibility.Visible;
            _bar.Value = p;
        });
        // Work carries the token and the progress sink into the comparison and the report
        // building.
        var work = new Work(cts.Token, progress);
        var watch = System.Diagnostics.Stopwatch.StartNew();
        DiffResult? diff = null;
        JsonCompareResult? jr = null;
        string unified = "";
        Exception? error = null;
        try
        {
            // Both texts and the answer can run to hundreds of thousands of
            // lines, so none of it runs on the page's own thread.
            await Task.Run(() =>
            {
                if (json)
                {
                    jr = JsonCompare.Compare(left, right, jsonOptions, work);
                    // In JSON mode the line diff runs on the normalised texts with default
                    // options, so the text-mode chips have no effect on it.
                    diff = TextDiff.Compare(jr.NormalisedLeft, jr.NormalisedRight, new DiffOptions(), work);
                }
                else diff = TextDiff.Compare(left, right, options, work);
                // Built here, with the same cancellation and progress as the
                // comparison itself: a few hundred thousand differing lines is
                // a megabyte of report, and that work belongs inside the time
                // budget and under the Cancel button.
                unified = diff.Rows.Count > 400_000 ? "" : TextDiff.ToUnified(diff, 3, "original", "changed", work);
            }, cts.Token);
        }
        catch (Exception e) { error = e; }
        // A stale pass returns without touching the screen or _idle; the newer pass will complete
        // _idle. Closed also raises the generation, so a pass that finishes after the pane closes
        // is dropped here.
        if (gen != _generation) return;
        _cts = null;
        _bar.Visibility = Visibility.Collapsed;

        if (error is OperationCanceledException) { _state.Text = "Cancelled"; _idle.TrySetResult(); return; }
        if (error is InputException ie)
        {
            // The error goes to the right box if its message mentions "right", "changed" or
            // "second", in any case, and otherwise to the left. For example, "Second document:
            // unexpected token" lands on the right.
            var pane = ie.Message.Contains("right", StringComparison.OrdinalIgnoreCase)
                       || ie.Message.Contains("changed", StringComparison.OrdinalIgnoreCase)
                       || ie.Message.Contains("second", StringComparison.OrdinalIgnoreCase) ? _right : _left;
            pane.ShowError(ie.Display, ie.Line, ie.Column);
            // Clearing the result and the report keeps Copy and Snapshot from presenting a diff of
            // texts that no longer parse.
            _result = null; _rows.ItemsSource = null;
            _facts.Visibility = Visibility.Collapsed; _summary.Text = ""; _state.Text = ""; _unified = "";
            _idle.TrySetResult();
            return;
        }
        // Any other failure shows a banner but leaves the previous rows, summary and report in
        // place.
        if (error is not null || diff is null)
        {
            // The actual cause goes to the log, not only as a sentence in the
            // pane: this message is generic by design, but the thing that
            // failed is still the useful thing to have.
            Log.Problem("Tool diff", error ?? new InvalidOperationException());
            _error.Text = error is OutOfMemoryException ? "These texts are too large for this PC's free memory." : "These could not be compared.";
            _error.Visibility = Visibility.Visible;
            _idle.TrySetResult();
            return;
        }

        // The diff is stored before ShowRows, which reads it and applies the current filter.
        _result = diff;
        _unified = unified;
        ShowRows();

        if (jr is not null)
        {
            // The count is formatted with group separators and its noun agrees with it, so 1 reads
            // "1 difference" and 1234 reads "1,234 differences" in an English culture.
            _summary.Text = jr.Equal ? "The two documents mean the same." : $"{jr.Differences.Count:N0} {(jr.Differences.Count == 1 ? "difference" : "differences")} in meaning";
            _summary.Foreground = jr.Equal ? Good : Fg;
            // At most the first 500 differences become facts; added ones are tagged good, removed
            // ones bad, and changes of value or type watch.
            var facts = jr.Differences.Take(500).Select(d => new Fact(d.Path, d.Kind switch
            {
                JsonDifferenceKind.Added => "added: " + d.Right,
                JsonDifferenceKind.Removed => "removed: " + d.Left,
                JsonDifferenceKind.TypeChanged => $"{d.LeftType} {d.Left}  became  {d.RightType} {d.Right}",
                _ => d.Left + "  became  " + d.Right
            }, d.Kind == JsonDifferenceKind.Added ? "good" : d.Kind == JsonDifferenceKind.Removed ? "bad" : "watch")).ToList();
            // An empty section list, together with the collapsed view, hides the facts when the
            // documents mean the same.
            _facts.Show(facts.Count == 0 ? [] : [new Section("Differences by path", facts, "Below: both documents rewritten the same way (keys sorted, same spacing), so only real differences show. Numbers are shown as they were written.")]);
            _facts.Visibility = facts.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
            _lastFacts = string.Join("\n", facts.Select(f => f.Label + ": " + f.Value));
        }
        else
        {
            _facts.Visibility = Visibility.Collapsed;
            _lastFacts = "";
            // Text-mode summary counts rows by kind, each with group separators.
            _summary.Text = diff.Identical ? "The two texts are the same." : $"{diff.Changed:N0} changed, {diff.Added:N0} added, {diff.Removed:N0} removed, {diff.Same:N0} the same";
            _summary.Foreground = diff.Identical ? Good : Fg;
        }
        var ms = watch.Elapsed.TotalMilliseconds;
        LastMs = ms;
        // Times under a second show as whole milliseconds, with a floor of 1, so 0.3 ms shows "1
        // ms" and 1534 ms shows "1.5 s". A result that is not exact also gets the note about it
        // not being the shortest set.
        _state.Text = (ms < 1000 ? $"{Math.Max(1, ms):0} ms" : $"{ms / 1000:0.0} s") + (diff.Exact ? "" : "   ·   These texts are very large and very different, so the changes shown are correct but may not be the shortest possible set.");
        _idle.TrySetResult();
    }

    private void ShowRows()
    {
        if (_result is null) return;
        // Filtering builds a new list of the changed rows only; otherwise the result's own row
        // list is shown as is.
        _rows.ItemsSource = _onlyChanges.On ? _result.Rows.Where(r => r.Kind != DiffKind.Same).ToList() : _result.Rows;
    }

    public override void Load(string text)
    {
        // The first loaded text fills the left box while it is empty; any later one replaces the
        // right.
        if (_left.IsEmpty) _left.SetText(text); else _right.SetText(text);
        // Sent one file at a time, the second still arrives after the first;
        // a JSON pair shown as text by mistake is not what the question meant.
        var trimmed = text.TrimStart();
        // Text whose first non-whitespace character is { or [ switches the pane to JSON mode, if
        // it is not in it already.
        if ((trimmed.StartsWith('{') || trimmed.StartsWith('[')) && !_json) SetPill(_modes, 1);
        Schedule(0);
    }

    /// <summary>
    /// Empties both editors.
    /// </summary>
    public override void Clear() { _left.SetText(""); _right.SetText(""); }

    public override void ApplyLook()
    {
        _left.Box.ApplyLook(); _right.Box.ApplyLook();
        _rows.FontSize = App.S.FontSize;
    }

    /// <summary>
    /// Raising the generation makes any pass still running discard its answer; cancelling stops its
    /// work and stopping the timer drops a pending pass.
    /// </summary>
    public override void Closed()
    {
        _generation++; _cts?.Cancel(); _debounce.Stop();
    }

    public override void FocusInput() => _left.Box.Editor.Focus();

    /// <summary>
    /// Handles the named shortcuts and returns false for any name it does not know. "swap"
    /// exchanges the two texts.
    /// </summary>
    public override bool Shortcut(string name)
    {
        switch (name)
        {
            case "clear": Clear(); return true;
            case "copy": Board.Set(_unified); return true;
            case "run": Schedule(0); return true;
            case "swap":
                var l = _left.Text; var r = _right.Text;
                _left.SetText(r); _right.SetText(l);
                return true;
            default: return false;
        }
    }

    /// <summary>
    /// Completes once the latest scheduled pass has shown its answer, or at once when nothing is
    /// pending.
    /// </summary>
    public override Task WhenIdle() => _idle.Task;

    /// <summary>
    /// The error entry joins both boxes' error texts with the banner text, counting the banner only
    /// while it is visible. The timing uses the invariant culture, for example "12.3".
    /// </summary>
    public override Dictionary<string, string> Snapshot() => new()
    {
        ["mode"] = _json ? "json" : "text", ["output"] = _unified, ["summary"] = _summary.Text,
        ["differences"] = _lastFacts, ["state"] = _state.Text,
        ["error"] = _left.ErrorText + _right.ErrorText + (_error.Visibility == Visibility.Visible ? _error.Text : ""),
        ["rows"] = (_result?.Rows.Count ?? 0).ToString(),
        ["ms"] = LastMs.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)
    };

    /// <summary>
    /// Each literal backslash-n in a left or right value becomes a newline, so a single-line value
    /// can carry multi-line text. For "order" and "case" only "true" turns the option on, and names
    /// it does not know are ignored.
    /// </summary>
    public override void Set(string name, string value)
    {
        switch (name)
        {
            case "mode": SetPill(_modes, value == "json" ? 1 : 0); break;
            case "left": _left.SetText(value.Replace("\\n", "\n")); break;
            case "right": _right.SetText(value.Replace("\\n", "\n")); break;
            case "leftfile": _left.OpenFile(value); break;
            case "rightfile": _right.OpenFile(value); break;
            case "sample": _left.SetText(SampleLeft); _right.SetText(SampleRight); SetPill(_modes, 1); break;
            case "order": _order.On = value == "true"; Schedule(0); break;
            case "case": _case.On = value == "true"; Schedule(0); break;
        }
    }

    /// <summary>
    /// Shows a positive int as its digits and anything else as an empty string.
    /// </summary>
    private sealed class NumberText : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, Type t, object p, System.Globalization.CultureInfo c) => value is int n and > 0 ? n.ToString() : "";
        public object ConvertBack(object value, Type t, object p, System.Globalization.CultureInfo c) => 0;
    }
}
