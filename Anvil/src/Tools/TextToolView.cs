using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Anvil.Core;
using Anvil.Sys;
using Anvil.Ui;

namespace Anvil.Tools
{
    /// <summary>
    /// <para>The whole tool screen, built once per tool kind: an optional notice, one row
    /// of mode pills, then the options for the chosen mode, then input and output side
    /// by side.
    /// </para>
    /// <para>Input can be a file instead of text. A file or a large text goes to the tool
    /// by path or as its large form, and the text box holds no full copy of it.
    /// </para>
    /// </summary>
    public sealed class TextToolView : ToolView
    {
        /// <summary>
        /// Returns an already completed source, so WhenIdle does not block before the first change.
        /// </summary>
        private static TaskCompletionSource Done()
        {
            var t = new TaskCompletionSource();
            t.SetResult();
            return t;
        }

        private readonly Spec _spec;
        private readonly IoPane _in = new("Input", true);
        private readonly IoPane _out = new("Output", false);

        private readonly WrapPanel _modes = new() { Margin = new Thickness(10, 8, 10, 0) };
        private readonly WrapPanel _options = new() { Margin = new Thickness(12, 8, 10, 2) };
        private readonly Dictionary<string, object> _values = new();
        private readonly Dictionary<string, RadioButton> _pills = new();
        private readonly DispatcherTimer _debounce = new();
        private readonly DispatcherTimer _tick = new() { Interval = TimeSpan.FromSeconds(1) };
        // Shown after a beat rather than at once, so a fast run never comes and goes
        // inside a frame. The row has its height either way.
        private readonly DispatcherTimer _slow = new() { Interval = TimeSpan.FromMilliseconds(250) };
        private readonly ProgressBar _bar = new()
            { Height = 4, Minimum = 0, Maximum = 1, Width = 160, Margin = new Thickness(0, 0, 10, 0),
              VerticalAlignment = VerticalAlignment.Center };
        private readonly TextBlock _state = Kit.T("", 11.5, Kit.Faint, false, false);
        private readonly Act _cancel;
        private readonly Act _swap;
        private readonly Act _run;
        private readonly StackPanel _busy = new() { Orientation = Orientation.Horizontal, Visibility = Visibility.Collapsed };
        private readonly Grid _split = new();
        private readonly ColumnDefinition _inCol = new() { Width = new GridLength(1, GridUnitType.Star), MinWidth = 180 };
        private readonly ColumnDefinition _midCol = new() { Width = GridLength.Auto };

        public double LastMs { get; private set; }

        private static string Plain(Exception e)
        {
            // Sentence case, a full stop, and nothing that names the framework.
            var s = e.Message.Trim();
            // For example, "Bad value" becomes "Bad value." and an empty message becomes the
            // fallback sentence.
            return s.Length == 0 ? "something unexpected happened." : s.EndsWith('.') ? s : s + ".";
        }

        private CancellationTokenSource? _cts;
        private Mode _mode;
        private int _generation;
        /// <summary>
        /// Starts settled, since a screen with no run pending counts as idle.
        /// </summary>
        private TaskCompletionSource _idle = Done();

        /// <inheritdoc/>
        /// <remarks>
        /// Settles when the output has caught up with the input, and it has to be this,
        /// not the run. A run is queued behind its debounce, so asking "am I idle" right
        /// after typing would otherwise say yes — nothing is in progress yet. And it has
        /// to be idle after <i>this run's</i> output, not any run's: a fast typist cancels
        /// and re-runs all the time, so a check placed after an action would race that
        /// loop and read output that is a generation stale.
        /// </remarks>
        public override Task WhenIdle() => _idle.Task;

        public TextToolView(ITool tool, Spec spec)
        {
            Tool = tool;
            _spec = spec;
            _mode = spec.Modes[0];

            foreach (var o in spec.Options.Concat(spec.Modes.SelectMany(m => m.Options)))
                _values.TryAdd(o.Id, Default(o));

            var core = new StackPanel();

            if (spec.Notice is { } notice)
            {
                var card = new Border
                {
                    Background = Kit.Alpha(Kit.Good, 24), CornerRadius = new CornerRadius(6),
                    Padding = new Thickness(12, 7, 12, 7), Margin = new Thickness(10, 8, 10, 0),
                    Child = Kit.T(notice, 12.5, Kit.Good, false, true),
                };
                core.Children.Add(card);
            }

            if (spec.Modes.Length > 1)
            {
                // One radio group per view, named by a fresh Guid.
                var group = Guid.NewGuid().ToString();
                foreach (var m in spec.Modes)
                {
                    var p = new RadioButton
                    {
                        Content = m.Label, Style = (Style)Application.Current.FindResource("Pill"),
                        GroupName = group, IsChecked = m == _mode,
                        Margin = new Thickness(0, 0, 0, 4),
                    };
                    // SetMode sets IsChecked itself, which raises Checked again. The guard keeps
                    // that from scheduling a second run.
                    p.Checked += (_, _) => { if (_mode != m) SetMode(m); };
                    _pills[m.Id] = p;
                    _modes.Children.Add(p);
                }
                core.Children.Add(_modes);
            }

            core.Children.Add(_options);

            _swap = new Act("\uE8AB", "Swap", "Move the result into the input and do the reverse", Swap);
            _run = new Act("\uE768", "Generate", "Run again (Ctrl+Enter)", () => Schedule(0));
            _cancel = new Act("\uE711", "Cancel", "Stop this run", () => _cts?.Cancel());
            _busy.Children.Add(_bar);
            _busy.Children.Add(_cancel);

            _split.ColumnDefinitions.Add(_inCol);
            _split.ColumnDefinitions.Add(_midCol);
            _split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 180 });

            var inBox = new Border
            {
                Background = Kit.Panel, BorderBrush = Kit.Line, BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8), Child = _in, Margin = new Thickness(10, 6, 0, 0),
            };
            var outBox = new Border
            {
                Background = Kit.Panel, BorderBrush = Kit.Line, BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8), Child = _out, Margin = new Thickness(0, 6, 10, 0),
            };
            var handle = new GridSplitter
            {
                Width = 10, Background = Brushes.Transparent,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Stretch,
                ResizeBehavior = GridResizeBehavior.PreviousAndNext, Focusable = false,
            };
            Grid.SetColumn(handle, 1);
            Grid.SetColumn(outBox, 2);
            _split.Children.Add(inBox);
            _split.Children.Add(handle);
            _split.Children.Add(outBox);

            // The status line under both panes, readable at the left edge.
            var meta = new DockPanel { Margin = new Thickness(12, 6, 12, 8), MinHeight = 24 };
            DockPanel.SetDock(_busy, Dock.Left);
            meta.Children.Add(_busy);
            _state.VerticalAlignment = VerticalAlignment.Center;
            meta.Children.Add(_state);

            var layout = new DockPanel();
            DockPanel.SetDock(core, Dock.Top);
            DockPanel.SetDock(meta, Dock.Bottom);
            layout.Children.Add(core);
            layout.Children.Add(meta);
            layout.Children.Add(_split);
            Content = layout;

            _in.Changed += () => Schedule();
            _in.Sample = PickSample;
            _out.SendTo = (id, text) => SendTo?.Invoke(id, text);
            _out.SendChoices = Recogniser.SendChoices;
            // The timer is one-shot. It stops before starting the run so it fires once per quiet
            // spell.
            _debounce.Tick += (_, _) => { _debounce.Stop(); Start(); };
            // Ticks are skipped while a run is in flight or the view is hidden, so a slow run is
            // never cancelled by its own refresh.
            _tick.Tick += (_, _) => { if (_mode.Ticks && IsVisible && _cts == null) Start(true); };
            // The row appears only if this run is still going when the timer fires.
            _slow.Tick += (_, _) => { _slow.Stop(); if (_cts != null) _busy.Visibility = Visibility.Visible; };
            Unloaded += (_, _) => _tick.Stop();
            Loaded += (_, _) => { if (_mode.Ticks) _tick.Start(); };

            ApplyMode();
        }

        private string? PickSample()
            => _spec.SampleFor?.Invoke(id => _values.TryGetValue(id, out var v) ? v as string ?? "" : "")
               ?? _mode.Sample ?? _spec.Sample;

        private static object Default(Opt o) => o switch
        {
            Flag f => f.Default,
            Choice c => c.Default ?? c.Options[0].Value,
            TextOpt t => t.Default,
            IntOpt i => i.Default,
            _ => "",
        };

        public string ModeId => _mode.Id;

        public void SetMode(string id)
        {
            if (_spec.Modes.FirstOrDefault(m => m.Id == id) is Mode m) SetMode(m);
        }

        private void SetMode(Mode m)
        {
            _mode = m;
            if (_pills.TryGetValue(m.Id, out var p)) p.IsChecked = true;
            ApplyMode();
            Schedule(0);
        }

        private void ApplyMode()
        {
            var m = _mode;

            // A tool with no input area at all (a generator) collapses that whole half —
            // no sample, no file button, no column divider, no border frame.
            var none = m.Input == InputKind.None;
            _inCol.Width = none ? new GridLength(0) : new GridLength(1, GridUnitType.Star);
            _inCol.MinWidth = none ? 0 : 180;
            // Children 0, 1 and 2 are the input box, the splitter and the output box, in the order
            // the constructor adds them.
            _split.Children[0].Visibility = _split.Children[1].Visibility =
                none ? Visibility.Collapsed : Visibility.Visible;
            ((Border)_split.Children[2]).Margin = new Thickness(none ? 10 : 0, 6, 10, 0);

            _in.Title = m.InputTitle ?? "Input";
            _out.Title = m.OutputTitle ?? "Output";
            _in.Box.SyntaxName = m.InputSyntax ?? _spec.InputSyntax;
            _out.SaveExt = m.SaveExt;
            _in.ShowSample((m.Sample ?? _spec.Sample) != null || _spec.SampleFor != null);

            // A mode that does not take a file reads its text; one that does keeps the
            // path across a mode change.
            var takesFile = m.Input == InputKind.TextOrFile;
            // The file is turned into text before KeepFiles is lowered, so a mode that reads only
            // text still has the file's content.
            if (!takesFile && _in.FilePath != null) _in.FileToText();
            _in.KeepFiles = takesFile;

            if (m.Ticks) _tick.Start(); else _tick.Stop();

            _options.Children.Clear();
            foreach (var o in _spec.Options.Concat(m.Options)) _options.Children.Add(Control(o));
            if (m.Reverse != null) _options.Children.Add(_swap);
            if (none) _options.Children.Add(_run);
            _options.Visibility = _options.Children.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        }

        private FrameworkElement Control(Opt o)
        {
            switch (o)
            {
                case Flag f:
                    var c = Kit.Check(f.Label);
                    c.IsChecked = (bool)_values[o.Id];
                    c.Margin = new Thickness(0, 0, 18, 6);
                    c.Checked += (_, _) => Put(o.Id, true);
                    c.Unchecked += (_, _) => Put(o.Id, false);
                    return c;

                case Choice ch:
                    // An id shared by modes may hold a value this mode's choice does not offer.
                    if (!ch.Options.Any(x => x.Value == (string)_values[o.Id])) _values[o.Id] = Default(o);
                    // The width scales with the longest label and is clamped to 90..300. For
                    // example, a 10-character label gives 10 × 7.4 + 44 = 118.
                    var p = new Picker(Math.Clamp(ch.Options.Max(x => x.Display.Length) * 7.4 + 44, 90, 300));
                    p.SetOptions(
                        ch.Options.Select((x, i) => (x.Display, (long)i)),
                        Array.FindIndex(ch.Options, x => x.Value == (string)_values[o.Id]));
                    p.Picked += i => Put(o.Id, ch.Options[(int)i].Value);
                    return Labelled(o, p);

                case TextOpt t:
                    var box = t.Lines > 1 ? Kit.Multi(t.Lines * 19 + 12) : Kit.Input();
                    box.Width = t.Width;
                    box.Text = (string)_values[o.Id];
                    box.ToolTip = t.Hint.Length > 0 ? t.Hint : null;
                    if (t.Lines > 1) box.FontSize = 12;
                    box.TextChanged += (_, _) => Put(o.Id, box.Text);
                    return Labelled(o, box, t.Lines > 1);

                case IntOpt i:
                    var num = Kit.Input(64, _values[o.Id].ToString());
                    num.TextChanged += (_, _) =>
                    {
                        // Only a whole number within range is stored. While the text is invalid,
                        // the last good value stays in effect and the box turns red.
                        var ok = int.TryParse(num.Text.Trim(), out var v) && v >= i.Min && v <= i.Max;
                        num.Foreground = ok ? Kit.Fg : Kit.Bad;
                        num.ToolTip = ok ? null : $"A whole number from {i.Min:N0} to {i.Max:N0}";
                        if (ok) Put(o.Id, v);
                    };
                    return Labelled(o, num);

                default: return new Border();
            }
        }

        /// <summary>Beside a small control, above a large one — a text area needs the width.</summary>
        private FrameworkElement Labelled(Opt o, FrameworkElement c, bool top = false)
        {
            var p = new StackPanel { Orientation = top ? Orientation.Vertical : Orientation.Horizontal,
                Margin = new Thickness(0, 0, 18, 6) };
            var l = Kit.T(o.Label, 12.5, Kit.Dim, false, false);
            l.VerticalAlignment = VerticalAlignment.Center;
            l.Margin = top ? new Thickness(0, 0, 0, 4) : new Thickness(0, 0, 8, 0);
            p.Children.Add(l);
            p.Children.Add(c);
            return p;
        }

        private void Put(string id, object value)
        {
            // Setting an option to the value it already holds triggers no rerun. This also covers
            // controls rebuilt by ApplyMode that raise their change events during setup.
            if (Equals(_values[id], value)) return;
            _values[id] = value;
            Schedule();
        }

        /// <summary>Set one option from outside — the file associations use the mode they know they arrived in.</summary>
        public void SetOption(string id, object value)
        {
            // Ids not declared by the spec or any mode are ignored. ApplyMode rebuilds the
            // controls so they display the new value.
            if (!_values.ContainsKey(id)) return;
            _values[id] = value;
            ApplyMode();
            Schedule(0);
        }

        private void Swap()
        {
            // A mode that names a partner, not every mode: the binary one has no text
            // the other side would accept.
            if (_mode.Reverse is not string back) return;
            // The output is read before the mode changes, because ApplyMode may alter the panes.
            var output = _out.AllText();
            // Options are adjusted before ApplyMode, so the rebuilt controls show the swapped
            // values.
            _mode.SwapOptions?.Invoke(_values);
            // The partner id must name one of the spec's modes, or First throws.
            _mode = _spec.Modes.First(m => m.Id == back);
            if (_pills.TryGetValue(back, out var p)) p.IsChecked = true;
            ApplyMode();
            _in.SetText(output);
            Schedule(0);
        }

        /// <summary>
        /// Waits before running, and waits again on every change, so a fast typist
        /// runs once at the end rather than at every keystroke.
        /// </summary>
        private void Schedule(int? ms = null)
        {
            // A fresh wait is made only when the last one has settled. Callers already awaiting a
            // pending one keep waiting until this new round of input produces output.
            if (_idle.Task.IsCompleted) _idle = new TaskCompletionSource();
            // Proportional to what is about to be analysed, because most of these runs
            // re-parse the whole input.
            var length = _in.Box.Length;
            // The wait grows with input length: 150,000 chars wait 110 ms, 250,000 wait 300 ms,
            // and 3,000,000 wait 500 ms. An explicit 0 runs at the next dispatcher turn.
            _debounce.Stop(); _debounce.Interval = TimeSpan.FromMilliseconds(
                ms ?? (length > 2_000_000 ? 500 : length > 200_000 ? 300 : 110));
            _debounce.Start();
        }

        /// <inheritdoc/>
        public override Dictionary<string, string> Snapshot() => new()
        {
            ["mode"] = _mode.Id,
            ["input"] = _in.FilePath != null ? "(file)" : _in.Box.IsLarge ? "(large)" : _in.Text,
            ["output"] = _out.Box.IsLarge ? "(large)" : _out.AllText(),
            ["outputBytes"] = (_out.Box.Large is { } l ? l.Bytes : _out.AllText().Length).ToString(),
            ["outputLines"] = (_out.Box.Large is { } l2 ? l2.Lines : _out.Box.Editor.Document.LineCount).ToString(),
            ["binary"] = _out.Binary is { } bin ? bin.Length.ToString() : "",
            ["error"] = _in.ErrorText,
            ["notes"] = string.Join(" | ", _out.Notes),
            ["state"] = _state.Text,
            ["ms"] = LastMs.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture),
        };

        /// <inheritdoc/>
        public override void Set(string name, string value)
        {
            if (name == "mode") { SetMode(value); return; }
            if (name == "sample") { if (PickSample() is { } s) Load(s); return; }
            if (!_values.TryGetValue(name, out var cur)) return;
            // Values are converted to the type of the stored default. A non-number for an int
            // option throws from int.Parse.
            SetOption(name, cur is bool
                ? value == "true"
                : cur is int ? int.Parse(value) : (object)value);
        }

        private async void Start(bool quiet = false)
        {
            // Only the previous token is cancelled here. Its run keeps going until it sees the
            // token, and the generation check drops whatever it returns.
            _cts?.Cancel();
            // Each run takes a new generation number. Progress reports and the finish check
            // compare against it, so a cancelled run that is still unwinding cannot write over
            // newer output.
            var gen = ++_generation;
            // The mode is captured now. A mode switch during the run must not change which mode's
            // output rules Show applies.
            var mode = _mode;

            // Empty input is not an error: it means there is nothing to transform yet,
            // so show a blank output with no message in either place.
            if (mode.Input != InputKind.None && !mode.RunsEmpty && _in.IsEmpty)
            {
                // No run is started on this path, so there is nothing left to cancel. Clearing
                // _cts also lets the tick timer fire again.
                _cts = null;
                _in.ShowError(null);
                _out.ClearOutput();
                _state.Text = "";
                _busy.Visibility = Visibility.Collapsed;
                _idle.TrySetResult();
                return;
            }

            var cts = _cts = new CancellationTokenSource();
            var progress = new Progress<double>(p =>
            {
                // Reports from a run that has since been replaced are ignored, so the bar never
                // jumps back to an older run's fraction.
                if (gen != _generation) return;
                _bar.IsIndeterminate = false;
                _bar.Value = p;
            });
            // A file goes by path and a large text as its large form, so the tool reads
            // them as they are and the text box holds no full copy.
            var arg = new Args(
                _in.FilePath != null || _in.Box.IsLarge ? null : _in.Text,
                _in.Box.Large,
                _in.FilePath,
                new Dictionary<string, object>(_values),
                new Work(cts.Token, progress));

            // Nothing is said while a run is quick — the bar appearing and gone again
            // inside a frame is noise, not news.
            _bar.IsIndeterminate = true;
            _bar.Value = 0;
            // Quiet runs from the tick timer never show the busy row, so a clock-style refresh
            // does not flicker it every second.
            if (!quiet) { _slow.Stop(); _slow.Start(); }

            var watch = Stopwatch.StartNew();
            Result? result = null;
            Exception? error = null;
            try
            {
                result = await Task.Run(() =>
                {
                    var r = mode.Run(arg);
                    // Big output is turned into its large form here, off the UI thread,
                    // so the view does not have to hold it as one string.
                    if (r.Utf8 != null && r.Utf8Length > CodeBox.EditorLimit)
                        r.Large = new LargeText(r.Utf8, r.Utf8Length);
                    else if (r.Utf8 == null && r.View == null && r.Sections == null
                             && r.Text is { } t && t.Length > CodeBox.EditorLimit)
                        r.Large = LargeText.From(t);
                    return r;
                }, cts.Token);
            }
            catch (Exception e) { error = e; }

            watch.Stop();
            // Only the newest run may touch the screen. A superseded run returns here without
            // settling _idle, because the run that replaced it settles it. A run cut off by Closed
            // also stops here.
            if (gen != _generation) return;
            _cts = null;
            _slow.Stop();
            _busy.Visibility = Visibility.Collapsed;

            // A cancelled run leaves the previous output and error in place and only reports the
            // state.
            if (error is OperationCanceledException)
            {
                _state.Text = "Cancelled";
            }
            else if (error is InputException ie)
            {
                _in.ShowError(ie.Display, ie.Line, ie.Column);
                _out.ClearOutput();
                _state.Text = "";
            }
            else if (error != null)
            {
                Log.Problem("Tool " + Tool.Id, error);
                // Other failures are logged. Only a plain sentence is shown.
                _in.ShowError(error is OutOfMemoryException
                    ? "This input is too large for this PC's free memory."
                    : "This could not be done: " + Plain(error));
                _out.ClearOutput();
                _state.Text = "";
            }
            else if (result != null)
            {
                _in.ShowError(null);
                Show(result, mode);
                var ms = watch.Elapsed.TotalMilliseconds;
                // For example, 0.4 shows "under 1 ms", 37.6 shows "38 ms" and 1234 shows "1.2 s".
                var t = ms < 1 ? "under 1 ms" : ms < 1000 ? $"{ms:0} ms" : $"{ms / 1000:0.0} s";
                _state.Text = (result.Info is { Length: > 0 } note ? note + "   ·   " : "") + t;
                LastMs = ms;
                QueueHistory();
            }
            // Reached by every run that is still current, whether it succeeded, failed or was
            // cancelled.
            _idle.TrySetResult();
        }

        private void Show(Result r, Mode mode)
        {
            _out.Binary = r.Binary; _out.BinaryName = r.BinaryName;
            var syntax = r.Syntax ?? mode.OutputSyntax ?? _spec.OutputSyntax;
            if (r.View != null) _out.ShowView(r.View(), r.Text ?? "");
            else if (r.Sections != null) _out.ShowSections(r.Sections, r.Text);
            else if (r.Large != null) _out.ShowLarge(r.Large);
            else if (r.Utf8 != null) _out.ShowText(Encoding.UTF8.GetString(r.Utf8, 0, r.Utf8Length), syntax);
            else _out.ShowText(r.Text ?? "", syntax);
            _out.ShowPreview(r.Preview?.Invoke());
            _out.ShowNotes(r.Notes);
        }

        /// <summary>
        /// Records this run, but not immediately: each run posts a save three seconds
        /// out, and typing on past that point cancels the pending one.
        /// </summary>
        private DispatcherTimer? _historyTimer;

        private void QueueHistory()
        {
            if (Tool.Secret || !App.Data.HistoryOn(Tool.Id)) return;
            _historyTimer ??= new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            // Restarting pushes the save three seconds past the latest successful run.
            _historyTimer.Stop();
            // Unhooking first keeps exactly one handler attached, however many times this is
            // called.
            _historyTimer.Tick -= SaveHistory;
            _historyTimer.Tick += SaveHistory;
            _historyTimer.Start();
        }

        private void SaveHistory(object? sender, EventArgs e)
        {
            _historyTimer?.Stop();
            // Conditions are checked again when the timer fires, since they may have changed
            // during the wait. Saving also needs the full licence.
            if (Tool.Secret || !Licensing.Full) return;
            if (CurrentInput is { Length: > 0 } text)
                App.Data.AddHistory(Tool.Id, text);
        }

        public override void Load(string text)
        {
            // Pick the mode the text is obviously in.
            var id = _spec.ModeFor?.Invoke(text);
            // The mode changes only when the detector names a different mode that exists. Setting
            // the pill raises Checked, but the guard in that handler sees the mode already set.
            if (id != null && id != _mode.Id && _spec.Modes.FirstOrDefault(m => m.Id == id) is Mode m)
            {
                _mode = m;
                if (_pills.TryGetValue(id, out var p)) p.IsChecked = true;
                ApplyMode();
            }
            // Text is set after ApplyMode, so a mode that takes no file does not convert the new
            // text.
            _in.SetText(text);
            Schedule(0);
        }

        /// <summary>
        /// Opens the input on a file — the drop, the shell's one argument, and the
        /// handlers all land here, and they need no text in hand to do it.
        /// </summary>
        public void LoadFile(string path) => _in.OpenFile(path);

        /// <summary>The input to save for history, or null when there is nothing worth keeping.</summary>
        public override string? CurrentInput
            => _in.FilePath == null && !_in.Box.IsLarge && _in.Box.Length is > 0 and <= Db.HistoryMaxChars
                ? _in.Text : null;

        /// <summary>The two sides, for tools that embed this one's screen (base64/image).</summary>
        public IoPane Input => _in;
        public IoPane Output => _out;

        /// <summary>The status line's current text (for tools that drive updates from outside).</summary>
        public string StateText => _state.Text;

        /// <inheritdoc/>
        public override void Clear() { _in.SetText(""); _out.ClearOutput(); }

        /// <inheritdoc/>
        public override void ApplyLook()
        {
            _in.Box.ApplyLook();
            _out.Box.ApplyLook();
        }

        /// <inheritdoc/>
        public override void Closed()
        {
            // A run still going when the tool is put away would report into a screen
            // nobody is looking at, and hold the large-file readers open until it ends.
            _generation++;
            _cts?.Cancel();
            _debounce.Stop();
            _tick.Stop();
            _historyTimer?.Stop();

            // Let go of what both panes were showing and stop their own work.
            _out.ClearOutput();
            // The input text is emptied before detaching, so the box lets go of its content.
            _in.Box.Set("");
            _in.Box.Detach();
            _out.Box.Detach();
        }

        /// <inheritdoc/>
        public override void FocusInput() { if (_mode.Input != InputKind.None) _in.Box.Editor.Focus(); }

        /// <inheritdoc/>
        public override bool Shortcut(string name)
        {
            switch (name)
            {
                // A mode with no input area ignores opening a file, but the key still counts as
                // handled.
                case "open": if (_mode.Input != InputKind.None) _in.OpenDialog(); return true;
                case "save": _out.SaveDialog(); return true;
                case "copy": _out.Copy(); return true;
                case "clear": Clear(); return true;
                case "run": Schedule(0); return true;
                case "swap": Swap(); return true;
                default: return false;
            }
        }
    }
}
