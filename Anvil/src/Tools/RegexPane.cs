/*
 * Runs a regular expression over test text in the background and shows the result on one of five
 * right-hand pages: matches, replacement, explanation, example library and engine notes. Edits to
 * the pattern, test text or replacement, flag toggles and page changes call Schedule, which
 * restarts a debounce timer whose tick calls Run. Run copies the inputs on the UI thread, cancels
 * any earlier run and does the matching (plus the replacement, on the replace page) on a worker
 * thread. When the work returns, Run drops the results if a newer run has started since. The _idle
 * task stays pending from the first Schedule until a run settles, so WhenIdle, Snapshot and Set
 * let outside callers drive the pane and read it by string keys.
 */
namespace Anvil.Tools;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Controls.Primitives;
using Anvil.Core;
using Anvil.Core.Regexp;
using Anvil.Sys;
using Anvil.Ui;
using static Anvil.Ui.Bits;


/// <summary>Test a regular expression against sample text: flags, captures, named groups, replacement, piece by piece explanation.</summary>
public sealed class RegexPane : ToolView {

  /// <summary>
  /// Each entry becomes one chip, in this order, showing its label and tip; CurrentFlags ORs
  /// together the flags of the chips that are on.
  /// </summary>
  private static readonly (RegexFlags Flag, string Label, string Tip)[] Flags = [
    (RegexFlags.IgnoreCase, "i  ignore case", "Letters match in either case"),
    (RegexFlags.Multiline, "m  multiline", "^ and $ match at every line, not only the whole text"),
    (RegexFlags.Singleline, "s  dot matches newline", "The dot also matches a line break"),
    (RegexFlags.IgnorePatternWhitespace, "x  free spacing", "Spaces in the pattern are ignored and # starts a comment"),
    (RegexFlags.ExplicitCapture, "n  named groups only", "Plain ( ) only group; only named groups capture"),
    (RegexFlags.RightToLeft, "right to left", "Search from the end of the text"),
    (RegexFlags.EcmaScript, "ECMAScript", "JavaScript-like: \\d \\w \\s are ASCII only"),
    (RegexFlags.CultureInvariant, "culture invariant", "Compare case the same way on every PC"),
    (RegexFlags.NonBacktracking, "non-backtracking", "The engine that cannot run away (no lookarounds or backreferences)"),
  ];

  private readonly CodeBox _pattern;

  private readonly Anvil.Ui.IoPane _text;

  private readonly TextBox _replacement;

  private readonly CodeBox _replaced;

  private readonly FactsView _matches;

  private readonly StackPanel _explain;

  private readonly StackPanel _library;

  private readonly StackPanel _notes;

  private readonly Border _side;

  private readonly TextBlock _error;

  private readonly TextBlock _state;

  /// <summary>
  /// Flag to chip; CurrentFlags reads it, and Use and Set("flags") switch chips on or off through
  /// it.
  /// </summary>
  private readonly Dictionary<RegexFlags, Anvil.Ui.Bits.Chip> _chips;

  /// <summary>
  /// Page id to its radio button; checking a button runs its Checked handler, which switches the
  /// page and schedules a run.
  /// </summary>
  private readonly Dictionary<string, RadioButton> _tabs;

  /// <summary>
  /// Schedule restarts this timer on every edit, so only the last edit within one interval leads to
  /// a run.
  /// </summary>
  private readonly DispatcherTimer _debounce;

  private readonly System.Windows.Controls.DockPanel _replacePanel;

  /// <summary>
  /// Token of the run in flight; the next Run cancels it, and it is cleared once the current run's
  /// results are accepted.
  /// </summary>
  private CancellationTokenSource? _cts;

  /// <summary>
  /// Pending while a run is scheduled or working, completed once the latest run settles;
  /// TrySetResult lets several exits complete it without error.
  /// </summary>
  private TaskCompletionSource _idle;

  /// <summary>
  /// Id of the visible page; it also decides whether Run computes a replacement and an explanation.
  /// </summary>
  private string _tab = "matches";

  /// <summary>
  /// Text for the copy shortcut and for Snapshot: the match listing, the replaced text or the
  /// explanation, depending on the page.
  /// </summary>
  private string _lastOutput = "";

  /// <summary>
  /// Raised by each Run and by Closed; a run whose captured number no longer matches when it
  /// returns drops its results.
  /// </summary>
  private int _generation;

  public RegexPane() {
    this._pattern = new CodeBox(false) { Height = 58 };
    this._text = new Anvil.Ui.IoPane("Test text", true);
    this._replacement = Kit.Input(0, "");
    this._replaced = new CodeBox(true);
    this._matches = new FactsView();
    this._explain = new StackPanel { Margin = new(12, 8, 12, 12) };
    this._library = new StackPanel { Margin = new(8, 6, 8, 10) };
    this._notes = new StackPanel { Margin = new(14, 10, 14, 14) };
    this._side = new Border();
    this._error = Kit.T("", 12.5, Kit.Bad, wrap: true);
    this._state = Kit.T("", 12, Kit.Faint);
    this._chips = new();
    this._tabs = new();
    this._debounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(140) };
    this._replacePanel = new System.Windows.Controls.DockPanel();
    // Completed at once, so WhenIdle before any edit returns straight away.
    this._idle = new();
    this._idle.SetResult();

    // The pattern editor, one card that lights up while it has the focus.
    this._pattern.Editor.ShowLineNumbers = false;
    this._pattern.Editor.WordWrap = true;
    this._pattern.Editor.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
    var patternCard = new Border {
      Background = Kit.Panel, BorderBrush = Kit.Line, BorderThickness = new(1), CornerRadius = new(8),
      Padding = new(6, 2, 6, 2), Margin = new(10, 8, 10, 0), Child = this._pattern,
    };
    this._pattern.Editor.GotKeyboardFocus += (_, _) => patternCard.BorderBrush = Kit.Accent;
    this._pattern.Editor.LostKeyboardFocus += (_, _) => patternCard.BorderBrush = Kit.Line;

    // The flags, each a chip, and the sample button.
    var flagRow = new WrapPanel { Margin = new(12, 8, 10, 0) };
    foreach (var (flag, label, tip) in Flags) {
      var chip = new Anvil.Ui.Bits.Chip(label) { ToolTip = tip, Margin = new(0, 0, 6, 6) };
      // Toggling a flag reruns with the normal typing delay.
      chip.Toggled += _ => this.Schedule();
      this._chips[flag] = chip;
      flagRow.Children.Add(chip);
    }
    // Loads the first library entry, so RegexLibrary.All must hold at least one entry.
    var sample = new Act("\uE82F", "Sample", "Fill in an example pattern and text", () => this.Use(RegexLibrary.All[0]));
    flagRow.Children.Add(sample);

    var engineNote = Kit.T("Anvil uses the .NET regular expression engine. Patterns written for JavaScript, Python or PCRE mostly work, but not always the same way: see \"Engine notes\".", 12, Kit.Faint, wrap: true);
    engineNote.Margin = new(14, 2, 12, 0);
    this._error.Margin = new(14, 6, 12, 0);
    this._error.Visibility = Visibility.Collapsed;

    var top = new StackPanel();
    var heading = Kit.T("PATTERN", 11, Kit.Dim, bold: true);
    heading.Margin = new(14, 10, 0, -2);
    top.Children.Add(heading);
    top.Children.Add(patternCard);
    top.Children.Add(this._error);
    top.Children.Add(flagRow);
    top.Children.Add(engineNote);

    // The right hand pages, one radio button each.
    var tabRow = new WrapPanel { Margin = new(10, 8, 8, 2) };
    // A fresh group name per pane keeps these buttons from sharing one selection with radio
    // buttons elsewhere that use the same name.
    var group = Guid.NewGuid().ToString();
    ReadOnlySpan<(string Id, string Label)> pages = [("matches", "Matches"), ("replace", "Replace"), ("explain", "Explain"), ("library", "Library"), ("notes", "Engine notes")];
    foreach (var (id, label) in pages) {
      var tab = new RadioButton {
        Content = label,
        Style = (Style)Application.Current.FindResource("Pill"),
        GroupName = group,
        IsChecked = id == this._tab,
        Margin = new(0, 0, 0, 4),
      };
      // IsChecked was set in the initializer before this handler was attached, so building the
      // pane starts no run; later checks from Use or Set pass through here.
      tab.Checked += (_, _) => {
        this._tab = id;
        this.ShowTab();
        // Runs at once because the replace and explain pages need work that other pages skip.
        this.Schedule(0);
      };
      this._tabs[id] = tab;
      tabRow.Children.Add(tab);
    }

    // The replacement line above the replaced text.
    var replaceBar = new System.Windows.Controls.DockPanel { Margin = new(12, 6, 10, 6) };
    var replaceLabel = Kit.T("Replace with", 12.5, Kit.Dim);
    replaceLabel.VerticalAlignment = VerticalAlignment.Center;
    replaceLabel.Margin = new(0, 0, 8, 0);
    var copy = new Act("\uE8C8", "Copy", "Copy the replaced text", () => Board.Set(this._replaced.Text));
    System.Windows.Controls.DockPanel.SetDock(replaceLabel, System.Windows.Controls.Dock.Left);
    System.Windows.Controls.DockPanel.SetDock(copy, System.Windows.Controls.Dock.Right);
    replaceBar.Children.Add(replaceLabel);
    replaceBar.Children.Add(copy);
    replaceBar.Children.Add(this._replacement);
    this._replacement.FontFamily = CodeBox.Mono;
    this._replacement.ToolTip = "$1 and ${name} insert groups, $& the whole match, $$ a dollar sign";
    // Replacement edits schedule a run on any page, but Run only computes the replacement on the
    // replace page.
    this._replacement.TextChanged += (_, _) => this.Schedule();
    System.Windows.Controls.DockPanel.SetDock(replaceBar, System.Windows.Controls.Dock.Top);
    this._replacePanel.Children.Add(replaceBar);
    this._replacePanel.Children.Add(this._replaced);

    var side = new System.Windows.Controls.DockPanel();
    System.Windows.Controls.DockPanel.SetDock(tabRow, System.Windows.Controls.Dock.Top);
    side.Children.Add(tabRow);
    side.Children.Add(this._side);

    // Test text on the left, the pages on the right, a splitter between.
    var grid = new Grid();
    grid.ColumnDefinitions.Add(new ColumnDefinition { MinWidth = 180 });
    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
    grid.ColumnDefinitions.Add(new ColumnDefinition { MinWidth = 220 });
    var left = new Border { Background = Kit.Panel, BorderBrush = Kit.Line, BorderThickness = new(1), CornerRadius = new(8), Child = this._text, Margin = new(10, 8, 0, 0) };
    var right = new Border { Background = Kit.Panel, BorderBrush = Kit.Line, BorderThickness = new(1), CornerRadius = new(8), Child = side, Margin = new(0, 8, 10, 0) };
    var splitter = new GridSplitter {
      Width = 10, Background = Brushes.Transparent,
      HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Stretch,
      ResizeBehavior = GridResizeBehavior.PreviousAndNext, Focusable = false,
    };
    Grid.SetColumn(splitter, 1);
    Grid.SetColumn(right, 2);
    grid.Children.Add(left);
    grid.Children.Add(splitter);
    grid.Children.Add(right);

    this._state.Margin = new(14, 6, 12, 8);
    var root = new System.Windows.Controls.DockPanel();
    System.Windows.Controls.DockPanel.SetDock(top, System.Windows.Controls.Dock.Top);
    System.Windows.Controls.DockPanel.SetDock(this._state, System.Windows.Controls.Dock.Bottom);
    // The grid is added last so the dock panel gives it the space left between the top block and
    // the status line.
    root.Children.Add(top);
    root.Children.Add(this._state);
    root.Children.Add(grid);
    this.Content = root;

    this._text.ShowSample(false);
    this._text.Changed += () => this.Schedule();
    this._pattern.Edited += () => this.Schedule();
    // Stopping first makes each scheduling lead to exactly one Run.
    this._debounce.Tick += (_, _) => {
      this._debounce.Stop();
      this.Run();
    };

    this.BuildLibrary();
    this.BuildNotes();
    this.ShowTab();
  }

  /// <summary>The chosen flags as one value.</summary>
  private RegexFlags CurrentFlags => this._chips.Where(c => c.Value.On).Aggregate(RegexFlags.None, (f, c) => f | c.Key);

  /// <summary>Two colours that take turns marking the matches.</summary>
  private static readonly Brush[] Marks = [Tint(90, 169, 255, 80), Tint(60, 203, 127, 80)];

  /// <summary>Show only the chosen right hand page.</summary>
  private void ShowTab() {
    // Any id not listed, "matches" included, falls back to the match list.
    this._side.Child = this._tab switch {
      "replace" => this._replacePanel,
      "explain" => Scroll(this._explain),
      "library" => Scroll(this._library),
      "notes" => Scroll(this._notes),
      _ => this._matches,
    };
  }

  /// <summary>Put a page into a scroller, reusing one that is already made.</summary>
  private static ScrollViewer Scroll(UIElement child) => LogicalTreeHelper.GetParent(child) as ScrollViewer ?? new ScrollViewer {
    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
    HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
    Content = child,
  };

  /// <summary>The example patterns, each clickable to put it in.</summary>
  private void BuildLibrary() {
    foreach (var entry in RegexLibrary.All) {
      var card = Kit.Stack(2,
        Kit.T(entry.Name, bold: true),
        Kit.T(entry.Description, 12, Kit.Dim, wrap: true),
        new TextBlock { Text = entry.Pattern, FontFamily = CodeBox.Mono, FontSize = 12, Foreground = Kit.Accent, TextTrimming = TextTrimming.CharacterEllipsis });
      var row = new Border { CornerRadius = new(6), Padding = new(10, 7, 10, 8), Background = Brushes.Transparent, Cursor = Cursors.Hand, Child = card, ToolTip = "Use this pattern with its example text" };
      row.MouseEnter += (_, _) => row.Background = Kit.Panel2;
      row.MouseLeave += (_, _) => row.Background = Brushes.Transparent;
      row.MouseLeftButtonUp += (_, _) => this.Use(entry);
      this._library.Children.Add(row);
    }
  }

  /// <summary>The engine notes, one heading and its points.</summary>
  private void BuildNotes() {
    foreach (var section in RegexNotes.Sections) {
      var heading = Kit.Caption(section.Heading);
      // The first heading gets no top gap and every later one gets 16.
      heading.Margin = new(0, this._notes.Children.Count == 0 ? 0 : 16, 0, 6);
      this._notes.Children.Add(heading);
      foreach (var point in section.Points) {
        var text = Kit.T("•  " + point, 12.5, wrap: true);
        text.Margin = new(0, 0, 0, 5);
        this._notes.Children.Add(text);
      }
    }
  }

  /// <summary>Load an entry into the pattern, the flags, and the test text.</summary>
  private void Use(RegexLibraryEntry e) {
    // Chips are set to exactly the entry's flags. Checking the matches button switches the page
    // only if another page was showing, so the Schedule(0) below covers the case where matches was
    // already shown.
    this._pattern.Set(e.Pattern);
    foreach (var (flag, chip) in this._chips) chip.On = e.Flags.HasFlag(flag);
    this._text.SetText(e.Sample);
    this._tabs["matches"].IsChecked = true;
    this.Schedule(0);
  }

  /// <summary>Run again shortly after the last keystroke, so typing never waits on the search.</summary>
  private void Schedule(int? ms = null) {
    // A completed task is swapped for a pending one; a still-pending one is kept, so several quick
    // edits share one task that the next finished run completes.
    if (this._idle.Task.IsCompleted) this._idle = new();
    this._debounce.Stop();
    // With no delay given, text over 200,000 characters waits 320 ms and shorter text 140 ms; an
    // explicit value such as 0 runs on the next tick.
    this._debounce.Interval = TimeSpan.FromMilliseconds(ms ?? (this._text.Box.Length > 200_000 ? 320 : 140));
    this._debounce.Start();
  }

  /// <summary>
  /// Frozen, so one brush can be shared by every mark and used from any thread.
  /// </summary>
  private static Brush Tint(byte r, byte g, byte b, byte a) { var c = new SolidColorBrush(Color.FromArgb(a, r, g, b)); c.Freeze(); return c; }

  /// <summary>Do the work in the background, cancel an older run when a new one starts.</summary>
  private async void Run() {
    // Cancelling the older run makes its worker stop early, and its continuation then sees a
    // changed generation and returns.
    this._cts?.Cancel();
    var gen = ++this._generation;
    // Inputs are copied here so the worker never reads a control.
    var pattern = this._pattern.Text;
    var text = this._text.Text;
    var replacement = this._replacement.Text;
    var flags = this.CurrentFlags;
    var tab = this._tab;

    // Clears any earlier error and its red mark before this run decides on a new one.
    this.ShowError(null);

    // Drawn before the empty check, so an empty pattern still shows its placeholder on the explain
    // page.
    if (tab == "explain") this.Explain(pattern, flags);
    // An empty pattern clears marks, matches, replacement and status without calling the engine.
    if (pattern.Length == 0) {
      this._text.Box.SetMarks([]);
      this._matches.Show([new Section("", [new("", "Type a pattern above, or pick one from the Library.", "dim")])]);
      this._replaced.Set("");
      this._state.Text = "";
      this._lastOutput = "";
      this._idle.TrySetResult();
      return;
    }

    var cts = this._cts = new CancellationTokenSource();
    var work = new Work(cts.Token, null);
    var watch = System.Diagnostics.Stopwatch.StartNew();
    RegexMatchResult? found = null;
    RegexReplaceResult? replaced = null;
    Exception? error = null;
    try {
      (found, replaced) = await Task.Run(() => {
        // The same work object goes to both calls, so cancelling cts stops whichever is running.
        var f = RegexTool.Match(pattern, flags, text, RegexTool.DefaultTimeout, RegexTool.DefaultMaxMatches, work);
        // Replacing only after a completed match means a timed-out pattern is not run a second
        // time.
        var r = tab == "replace" && f.Status == RegexStatus.Completed ? RegexTool.Replace(pattern, flags, text, replacement, RegexTool.DefaultTimeout, RegexTool.DefaultMaxMatches, work) : null;
        return (f, r);
      }, cts.Token);
    }
    catch (Exception ex) { error = ex; }

    // Results of a superseded run are dropped without touching the view or _idle.
    if (gen != this._generation) return;
    this._cts = null;

    // A cancelled run changes nothing on screen; it only marks the pane idle.
    if (error is OperationCanceledException) { this._idle.TrySetResult(); return; }
    // An invalid pattern shows the message with its 1-based column and clears the matches and
    // marks.
    if (error is InputException bad) {
      this.ShowError(bad.Message, bad.Column);
      this._text.Box.SetMarks([]);
      this._matches.Show([new Section("", [new("", "The pattern is not valid yet.", "dim")])]);
      this._state.Text = "";
      this._lastOutput = "";
      this._idle.TrySetResult();
      return;
    }
    // Any other failure is logged and reported on the error line; the matches, marks and status
    // from the last good run stay.
    if (error != null || found == null) {
      Log.Problem("Tool regex", error ?? new InvalidOperationException());
      this.ShowError("This pattern could not be run.");
      this._idle.TrySetResult();
      return;
    }

    // Mark the matches in the test text, the colours taking turns, and only when the text is small enough for the editor to do it.
    this._text.Box.SetMarks(this._text.Box.IsLarge ? [] : found.Matches.Where(m => m.Length > 0).Select((m, i) => (m.Index, m.Length, Marks[i % 2])));

    // The matches, with numbered and named groups, at most a couple of hundred shown.
    var shown = new List<Section>();
    // The timeout notice comes first, and the matches found before the stop are still listed under
    // it.
    if (found.Status == RegexStatus.TimedOut) shown.Add(new("Stopped", [new("Took too long", found.Message, "bad")], "A pattern with nested repeats, such as (a+)+, can take longer than the age of the universe on the wrong text. Anvil stops every run after " + RegexTool.DefaultTimeout.TotalSeconds.ToString("0") + " seconds. Try the non-backtracking engine, or make the repeats unambiguous."));
    var index = 0;
    // Only the first 200 are listed, numbered from 1.
    foreach (var m in found.Matches.Take(200)) {
      index++;
      var facts = new List<Fact> { new("Match", m.Value.Length == 0 ? "(empty)" : m.Value, "accent") };
      foreach (var group in m.Groups) {
        // A group whose name is its number is unnamed and shows as "Group 1"; a named one adds its
        // name, as in Group 2 "year".
        var label = group.Name == group.Number.ToString() ? $"Group {group.Number}" : $"Group {group.Number}  \"{group.Name}\"";
        // A repeated group with several captures lists them all, separated by "|", with their
        // count; a group that did not take part shows dim.
        facts.Add(new(label, group.Success ? group.Captures.Count <= 1 ? group.Value : $"{string.Join("  |  ", group.Captures.Select(c => c.Value))}    ({group.Captures.Count} captures, last one kept)" : "(took no part)", group.Success ? null : "dim"));
      }
      shown.Add(new($"{index}.  at {m.Index}, length {m.Length}", facts));
    }
    // After a timeout with no matches only the Stopped section appears, not "No match".
    if (found.Matches.Count == 0 && found.Status == RegexStatus.Completed) shown.Add(new("", [new("", "No match in the test text.", "dim")]));
    // For example, 250 matches add a note that 50 more are not listed.
    if (found.Matches.Count > 200) shown.Add(new("", [new("", $"{found.Matches.Count - 200:N0} more matches are highlighted in the text but not listed here.", "dim")]));
    this._matches.Show(shown);
    // The listing is the default copy text; the replace and explain steps below may override it.
    this._lastOutput = FactsView.AsText(shown);

    // The replacement.
    if (replaced != null) { this._replaced.Set(replaced.Text); this._lastOutput = replaced.Text; }
    else if (tab == "replace") this._replaced.Set(found.Status == RegexStatus.TimedOut ? "" : text);

    if (tab == "explain") this._lastOutput = RegexExplainer.ExplainAsText(pattern, flags);

    // For example, 1 gives "1 match", 0 gives "No matches", and 1234 with more not shown gives
    // "1,234+ matches".
    var shownCount = found.Matches.Count == 0 ? "No matches" : $"{found.Matches.Count:N0}{(found.MoreNotShown ? "+" : "")} {(found.Matches.Count == 1 ? "match" : "matches")}";
    this._state.Text = found.Status == RegexStatus.TimedOut
      ? $"Stopped: the pattern took too long ({watch.Elapsed.TotalSeconds:0.0} s). {shownCount} found before that."
      : $"{shownCount}   ·   {Math.Max(1, watch.ElapsedMilliseconds)} ms   ·   .NET engine";
    this._state.Foreground = found.Status == RegexStatus.TimedOut ? Kit.Bad : Kit.Faint;
    this._idle.TrySetResult();
  }

  /// <summary>
  /// A null message hides the line and removes the mark; a positive column adds the position and
  /// marks that character, so column 5 marks index 4 if it lies within the pattern.
  /// </summary>
  private void ShowError(string? message, int column = 0) {
    this._error.Text = message == null ? "" : column > 0 ? $"At character {column} of the pattern: {message}" : message;
    this._error.Visibility = message == null ? Visibility.Collapsed : Visibility.Visible;
    this._pattern.SetMarks(message != null && column > 0 && column <= this._pattern.Length ? [(column - 1, 1, Tint(239, 91, 91, 120))] : []);
  }

  /// <summary>The pattern taken apart: each piece, what name it goes by, and what it means, indented under its group.</summary>
  private void Explain(string pattern, RegexFlags flags) {
    this._explain.Children.Clear();
    if (pattern.Length == 0) {
      this._explain.Children.Add(Kit.T("Type a pattern and each piece of it is explained here.", 13, Kit.Dim, wrap: true));
      return;
    }
    foreach (var part in RegexExplainer.Explain(pattern, flags)) {
      var name = new TextBlock {
        Text = part.Text.Length > 60 ? part.Text[..60] + "…" : part.Text,
        FontFamily = CodeBox.Mono, FontSize = App.S.FontSize,
        Foreground = part.IsProblem ? Kit.Bad : Colour(part.Kind),
        MinWidth = 90, MaxWidth = 260, TextTrimming = TextTrimming.CharacterEllipsis,
        Margin = new(0, 0, 14, 0),
      };
      var meaning = Kit.T(part.Meaning, 12.5, part.IsProblem ? Kit.Bad : null, wrap: true);
      var row = new System.Windows.Controls.DockPanel { Margin = new(part.Depth * 18, 0, 0, 6) };
      System.Windows.Controls.DockPanel.SetDock(name, System.Windows.Controls.Dock.Left);
      row.Children.Add(name);
      row.Children.Add(meaning);
      this._explain.Children.Add(row);
    }
    this._lastOutput = RegexExplainer.ExplainAsText(pattern, flags);
  }

  /// <summary>
  /// The colour for a part's name on the explain page; kinds not listed use the normal text colour.
  /// </summary>
  private static Brush Colour(RegexPartKind k) => k switch {
    RegexPartKind.CharacterClass or RegexPartKind.Any => Kit.Blue,
    RegexPartKind.Anchor => Kit.Good,
    RegexPartKind.Repeat or RegexPartKind.Alternation or RegexPartKind.Group => Kit.Violet,
    RegexPartKind.Escape => Kit.Urgent,
    RegexPartKind.Comment => Kit.Faint,
    _ => Kit.Fg,
  };

  /// <summary>
  /// New test text is matched right away, without the typing delay.
  /// </summary>
  public override void Load(string text) { this._text.SetText(text); this.Schedule(0); }
  public override string? CurrentInput => null;
  /// <summary>
  /// Flags and the current page are kept; only the pattern, replacement and test text are emptied.
  /// </summary>
  public override void Clear() { this._pattern.Set(""); this._replacement.Text = ""; this._text.SetText(""); this.Schedule(0); }
  /// <summary>
  /// The pattern editor's line number and wrap settings are set again after its look is applied, as
  /// in the constructor.
  /// </summary>
  public override void ApplyLook() { this._pattern.ApplyLook(); this._pattern.Editor.ShowLineNumbers = false; this._pattern.Editor.WordWrap = true; this._text.Box.ApplyLook(); this._replaced.ApplyLook(); }
  /// <summary>
  /// Raising the generation makes a run still in flight drop its results when it returns.
  /// </summary>
  public override void Closed() { this._generation++; this._cts?.Cancel(); this._debounce.Stop(); }
  public override void FocusInput() => this._pattern.Editor.Focus();

  /// <summary>
  /// Returns true when the name is handled, false to leave it to the caller.
  /// </summary>
  public override bool Shortcut(string name) {
    switch (name) {
      case "open": this._text.OpenDialog(); return true;
      case "clear": this.Clear(); return true;
      case "copy": Board.Set(this._lastOutput); return true;
      case "run": this.Schedule(0); return true;
      default: return false;
    }
  }

  /// <summary>
  /// Completes once the run pending at the time of the call has settled.
  /// </summary>
  public override Task WhenIdle() => this._idle.Task;

  /// <summary>
  /// "marks" holds the number of marks in the test text, not the marks themselves.
  /// </summary>
  public override Dictionary<string, string> Snapshot() => new() {
    ["pattern"] = this._pattern.Text, ["output"] = this._lastOutput, ["error"] = this._error.Text, ["state"] = this._state.Text,
    ["tab"] = this._tab, ["marks"] = this._text.Box.Marks.Items.Count.ToString(), ["replaced"] = this._replaced.Text,
  };

  /// <summary>
  /// Inputs by name. "replacement" relies on the TextChanged handler to schedule, and an unknown
  /// page id or library name is ignored.
  /// </summary>
  public override void Set(string name, string value) {
    switch (name) {
      case "pattern": this._pattern.Set(value); this.Schedule(0); break;
      case "replacement": this._replacement.Text = value; break;
      case "mode" or "tab": if (this._tabs.TryGetValue(value, out var t)) t.IsChecked = true; break;
      case "flags":
        // Values are comma-separated flag names matched without case but not trimmed, so
        // "ignorecase,Multiline" sets both, while "IgnoreCase, Multiline" sets only IgnoreCase;
        // every flag not named is turned off.
        foreach (var (flag, chip) in this._chips) chip.On = value.Split(',').Contains(flag.ToString(), StringComparer.OrdinalIgnoreCase);
        this.Schedule(0);
        break;
      case "sample": this.Use(RegexLibrary.All[0]); break;
      case "library":
        if (RegexLibrary.Find(value) is { } found) this.Use(found);
        break;
    }
  }
}
