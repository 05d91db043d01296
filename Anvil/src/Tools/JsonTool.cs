/*
 * Registers a JSON tool whose modes each turn an Args into a Result: format, minify, validate,
 * sort keys, tree view, JSONPath query, and escaping or unescaping a string. Format, minify,
 * validate and tree read large inputs through a.Open() streams, and everything else works on
 * a.Text. Shape and Warnings turn a JsonReport into the info line and the notes. The tree mode
 * hands a parsed JsonTree to JsonTreeView. That view adds rows lazily a page at a time, searches
 * on a background task that a newer search cancels, reveals a hit by expanding along its route of
 * child indices, and disposes the tree when it is disposed.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

using Anvil.Core;
using Anvil.Core.Data;
using Anvil.Ui;

namespace Anvil.Tools;

/// <summary>JSON formatter, minifier, validator, sorter, tree view, JSONPath and string escaper.</summary>
public sealed class JsonTool : TextTool
{
    /// <summary>
    /// Default sample for the tool; the JSONPath mode's default path, $.store.book[*].title,
    /// selects from this shape.
    /// </summary>
    public const string Example = """{"store":{"name":"Anvil Books","open":true,"book":[{"title":"Forging Ahead","price":12.5,"tags":["craft","metal"]},{"title":"Offline First","price":8,"tags":[]}],"owner":null}}""";

    public override string Id => "json";
    public override string Name => "JSON";
    public override string Category => "Data";
    public override string Glyph => "\uE943";
    public override string Summary => "Format, minify, validate, sort keys, tree view, JSONPath, escape";
    public override string[] Keywords => ["pretty", "prettify", "beautify", "format", "minify", "validate", "lint", "jsonpath", "tree", "escape", "unescape", "sort keys", "stringify"];

    /// <summary>
    /// Each pair is the stored choice value and its label; Indent below maps the stored values
    /// back.
    /// </summary>
    public static readonly (string, string)[] Indents = [("2", "2 spaces"), ("4", "4 spaces"), ("tab", "Tabs")];
    /// <summary>
    /// Only "4" and "tab" are recognised, so a missing or unknown choice falls back to two spaces.
    /// </summary>
    public static JsonIndent Indent(Args a) => a.Choice("indent") switch { "4" => JsonIndent.Four, "tab" => JsonIndent.Tab, _ => JsonIndent.Two };

    /// <summary>
    /// For a hypothetical object with 14 values nested 4 levels, this reads "Valid JSON: object, 14
    /// values, 4 deep"; a count of exactly 1 says "value".
    /// </summary>
    static string Shape(JsonReport r) => $"Valid JSON: {r.RootKind.ToString().ToLowerInvariant()}, {r.ValueCount:N0} {(r.ValueCount == 1 ? "value" : "values")}, {r.Depth} deep";
    static Result Done(JsonOutput o) => Result.Of(o.Text, Shape(o.Report)).Note(Warnings(o.Report));

    /// <summary>
    /// At most 12 warnings are reported; one whose Line is 0 or less has no position, so only its
    /// message is shown.
    /// </summary>
    static IEnumerable<string> Warnings(JsonReport r) => r.Warnings.Take(12).Select(w => w.Line > 0 ? $"Line {w.Line}, column {w.Column}: {w.Message}" : w.Message);

    // Streaming path for large inputs, no whole-file string.
    static Result Streamed(Args a, Func<Stream, Stream, JsonReport> run)
    {
        using var src = a.Open();
        // The buffer starts at twice the input length, capped just under 1 GiB so the int cast
        // cannot overflow; a 300 MB input starts at 600 MB, and the stream still grows if the
        // output is larger.
        var dst = new MemoryStream((int)Math.Min(1024L * 1024 * 1024 - 1, a.Length * 2));
        var r = run(src, dst);
        // GetBuffer hands over the underlying array without copying, and it may be longer than the
        // written data, so Utf8Length carries the real length.
        return new Result { Utf8 = dst.GetBuffer(), Utf8Length = (int)dst.Length, Info = Shape(r) }.Note(Warnings(r));
    }

    protected override Spec Build() => new()
    {
        Sample = Example, InputSyntax = "json", OutputSyntax = "json",
        Options = [new Flag("lenient", "Accept comments and trailing commas", false)],
        Modes =
        [
            new Mode
            {
                // Format and minify name each other as Reverse, as escape and unescape do.
                Id = "format", Label = "Format", Reverse = "minify", SaveExt = "json",
                Options = [new Choice("indent", "Indent", Indents)],
                Run = a => a.IsLarge
                    ? Streamed(a, (i, o) => Json.Format(i, o, Indent(a), a.Flag("lenient"), a.Work))
                    : Done(Json.Format(a.Text, Indent(a), a.Flag("lenient"), a.Work))
            },

            new Mode
            {
                Id = "minify", Label = "Minify", Reverse = "format", SaveExt = "json",
                Run = a => a.IsLarge
                    ? Streamed(a, (i, o) => Json.Minify(i, o, a.Flag("lenient"), a.Work))
                    : Done(Json.Minify(a.Text, a.Flag("lenient"), a.Work))
            },

            new Mode
            {
                Id = "validate", Label = "Validate", OutputTitle = "Verdict",
                Run = a =>
                {
                    JsonReport r;
                    // The stream is opened only for large inputs and is disposed when this block
                    // ends.
                    if (a.IsLarge)
                    {
                        using var s = a.Open();
                        r = Json.Validate(s, a.Flag("lenient"), a.Work);
                    }
                    else r = Json.Validate(a.Text, a.Flag("lenient"), a.Work);

                    // The verdict row is built only once Validate has returned a report.
                    return Result.Facts(new Section("",
                    [
                        new Fact("Verdict", "Valid JSON", "good"),
                        new Fact("Top level", r.RootKind.ToString().ToLowerInvariant()),
                        new Fact("Values", r.ValueCount.ToString("N0")),
                        new Fact("Deepest nesting", r.Depth.ToString()),
                        new Fact("Size", $"{r.Bytes:N0} bytes"),
                        new Fact("Duplicate names", r.DuplicateKeys.ToString("N0"), r.DuplicateKeys > 0 ? "watch" : null),
                    ])).Note(Warnings(r));
                }
            },

            new Mode
            {
                Id = "sort", Label = "Sort keys", SaveExt = "json",
                Options = [new Choice("indent", "Indent", Indents)],
                Run = a => Done(Json.SortKeys(a.Text, Indent(a), a.Flag("lenient"), a.Work))
            },

            new Mode
            {
                Id = "tree", Label = "Tree", OutputTitle = "Tree",
                Run = a =>
                {
                    JsonTree tree;
                    // As in validate, a large input is parsed from a stream that is closed once
                    // parsing returns.
                    if (a.IsLarge)
                    {
                        using var s = a.Open();
                        tree = JsonTree.Parse(s, a.Flag("lenient"), a.Work);
                    }
                    else tree = JsonTree.Parse(a.Text, a.Flag("lenient"), a.Work);

                    // The tree is parsed once here; View is a factory, so each call builds a new
                    // JsonTreeView over that same tree.
                    return new Result { Info = Shape(tree.Report), View = () => new JsonTreeView(tree) }.Note(Warnings(tree.Report));
                }
            },

            new Mode
            {
                Id = "query", Label = "JSONPath", OutputTitle = "Matches", SaveExt = "json",
                Options =
                [
                    new TextOpt("path", "Path", "$.store.book[*].title", "A JSONPath expression (RFC 9535), such as $.store.book[?@.price < 10].title", 330, 1),
                    new Flag("paths", "Show where each match is", false),
                ],
                Run = a =>
                {
                    var path = a.Str("path").Trim();
                    // An empty or whitespace-only path gives a hint instead of an error.
                    if (path.Length == 0) return Result.Of("", "Type a path, such as $.store.book[*].title");

                    JsonPathResult r;
                    // Matches are capped at 10,000 and always indented by two spaces, since this
                    // mode has no indent option.
                    try { r = JsonPath.Query(a.Text, path, JsonIndent.Two, a.Flag("lenient"), 10000, a.Work); }

                    // Only an error in the path is an error in the path. One raised while searching means the document itself is faulty, and saying "In the path" would send the reader off to fix the wrong box.
                    catch (InputException e) when (IsPathError(a, path))
                    {
                        // The rethrow zeroes line and column so the message is not placed in the
                        // document, keeps e as the inner exception, and for a column of 7 reads
                        // "In the path, at character 7: …".
                        throw new InputException("In the path" + (e.Column > 0 ? $", at character {e.Column}" : "") + ": " + e.Message, 0, 0, e);
                    }

                    var found = r.Count == 0 ? "Nothing matches" : $"{r.Count:N0} {(r.Count == 1 ? "match" : "matches")}";
                    // Without paths, the note appears only when the result was truncated and gives
                    // the count of matches kept.
                    if (!a.Flag("paths")) return Result.Of(r.Text, found).Note(r.Truncated ? [$"Only the first {r.Matches.Count:N0} matches are shown."] : []);

                    var sb = new System.Text.StringBuilder();
                    // Each match is its path, then its value, then a blank line; TrimEnd drops the
                    // trailing blank lines.
                    foreach (var m in r.Matches) sb.Append(m.Path).Append('\n').Append(m.Value).Append("\n\n");
                    // Syntax is empty because paths and values are mixed, so the text is not JSON.
                    return new Result { Text = sb.ToString().TrimEnd(), Info = found, Syntax = "" };
                }
            },

            new Mode
            {
                Id = "escape", Label = "Escape as string", Reverse = "unescape",
                Sample = "He said \"hi\"\tand left.\nNew line, café.",
                InputSyntax = "", OutputSyntax = "",
                InputTitle = "Text", OutputTitle = "JSON string",
                Options = [new Flag("quotes", "Add the surrounding quotes", true), new Flag("ascii", "Write non-ASCII characters as \\uXXXX", false)],
                Run = a => Result.Of(Json.Escape(a.Text, a.Flag("quotes"), a.Flag("ascii")))
            },

            new Mode
            {
                Id = "unescape", Label = "Unescape", Reverse = "escape",
                Sample = """
                         "He said \"hi\"\tand left.\nNew line, caf\u00e9."
                         """,
                InputSyntax = "", OutputSyntax = "",
                InputTitle = "JSON string", OutputTitle = "Text",
                Run = a => Result.Of(Json.Unescape(a.Text))
            },
        ]
    };

    /// <summary>
    /// Checks the path on its own: if that alone throws, the earlier failure came from the path and
    /// not from the document.
    /// </summary>
    static bool IsPathError(Args a, string path)
    {
        try { JsonPath.Check(path); return false; }
        catch (InputException) { return true; }
    }
}

/// <summary>A collapsible view of a parsed document, built lazily a level at a time.</summary>
public sealed class JsonTreeView : DockPanel, IDisposable
{
    readonly JsonTree _tree;
    readonly TreeView _view;
    readonly TextBox _search;
    readonly TextBlock _found, _path;
    /// <summary>
    /// Rows loaded the first time a branch opens; each "Show more" adds 2,000 more.
    /// </summary>
    const int Page = 400;

    /// <summary>
    /// Hits of the latest finished search, with _hit the index of the current one (-1 before Step
    /// is first called).
    /// </summary>
    List<JsonTreeHit> _hits = [];
    int _hit = -1;
    /// <summary>
    /// Belongs to the newest search; RunSearch compares against it to drop results that a later
    /// search has replaced.
    /// </summary>
    System.Threading.CancellationTokenSource? _cts;

    public JsonTreeView(JsonTree tree)
    {
        _tree = tree;
        _view = new() { Background = System.Windows.Media.Brushes.Transparent, BorderThickness = new(0), FontFamily = CodeBox.Mono, FontSize = App.S.FontSize };
        _search = Kit.Input(260);
        _found = Kit.T("", 12, Kit.Faint);
        _path = Kit.T("", 12, Kit.Dim);

        // Selection and tint in the accent colour rather than the system grey.
        _view.Resources[System.Windows.SystemColors.HighlightBrushKey] = Kit.Alpha(Kit.Accent, 60);
        _view.Resources[System.Windows.SystemColors.InactiveSelectionHighlightBrushKey] = Kit.Alpha(Kit.Accent, 40);
        _view.Resources[System.Windows.SystemColors.HighlightTextBrushKey] = Kit.Fg;
        _view.Resources[System.Windows.SystemColors.InactiveSelectionHighlightTextBrushKey] = Kit.Fg;

        // With virtualization and recycling, large open branches create containers only for
        // visible rows.
        VirtualizingPanel.SetIsVirtualizing(_view, true);
        VirtualizingPanel.SetVirtualizationMode(_view, VirtualizationMode.Recycling);

        _search.ToolTip = "Find a name or a value. Enter goes to the next match, Shift+Enter to the previous.";

        var next = new Act("\uE74B", "Next", null, () => Step(1));
        var back = new Act("\uE74A", "Previous", null, () => Step(-1));
        // Both copy actions do nothing on a "Show more" row, because its Tag is not a node.
        var copyBranch = new Act("\uE8C8", "Copy branch", "Copy the selected branch as JSON", () => { if (Selected is { } n) Board.Set(n.ToJson()); });
        var copyPath = new Act("\uE71B", "Copy path", "Copy the selected item's JSONPath", () => { if (Selected is { } n) Board.Set(n.Path); });
        // Starts from the root row and stops once 3,000 containers have been queued.
        var expand = new Act("\uE8A9", "Open all", "Open every branch (up to a few thousand items)", () => ExpandAll((TreeViewItem)_view.Items[0]!, 3000));

        var tools = new WrapPanel { Margin = new(10, 2, 8, 4) };
        foreach (var c in new FrameworkElement[] { Kit.T("Search", 12.5, Kit.Dim), _search, back, next, _found, expand, copyBranch, copyPath })
        {
            c.VerticalAlignment = VerticalAlignment.Center;
            c.Margin = new(0, 0, 10, 4);
            tools.Children.Add(c);
        }

        // Every keystroke restarts the search; RunSearch cancels the previous one and waits
        // briefly before searching.
        _search.TextChanged += (_, _) => RunSearch();
        _search.KeyDown += (_, e) =>
        {
            // Handled stops Enter from reaching the text box; Shift+Enter steps backwards through
            // the hits.
            if (e.Key == Key.Enter) { e.Handled = true; Step(Keyboard.Modifiers == ModifierKeys.Shift ? -1 : 1); }
        };

        // Where the selection is, kept on one line beneath the rows.
        _path.Margin = new(12, 2, 10, 6);
        // Selecting a "Show more" row, or nothing, clears the path line.
        _view.SelectedItemChanged += (_, _) => _path.Text = Selected?.Path ?? "";

        DockPanel.SetDock(tools, Dock.Top);
        DockPanel.SetDock(_path, Dock.Bottom);
        Children.Add(tools);
        Children.Add(_path);
        Children.Add(_view);

        var root = Item(tree.Root);
        _view.Items.Add(root);
        // Setting IsExpanded raises Expanded, which loads the first page of the root's children.
        root.IsExpanded = true;

        // Unloading only cancels a pending search; the tree itself is released in Dispose.
        Unloaded += (_, _) => _cts?.Cancel();
    }

    /// <summary>
    /// Null when nothing is selected or the selection is a "Show more" row, whose Tag is null.
    /// </summary>
    JsonTreeNode? Selected => (_view.SelectedItem as TreeViewItem)?.Tag as JsonTreeNode;
    public int RootChildren => _tree.Root.ChildCount;

    /// <summary>
    /// Strings, numbers and booleans get their own colours; containers, null and anything else
    /// share the dim brush.
    /// </summary>
    static Brush Colour(JsonKind k) => k switch
    {
        JsonKind.String => Kit.Good,
        JsonKind.Number => Kit.Urgent,
        JsonKind.Boolean => Kit.Violet,
        _ => Kit.Dim,
    };

    /// <summary>Renders one node as a row, with an empty child so the expander appears for any branch.</summary>
    TreeViewItem Item(JsonTreeNode n)
    {
        var header = new TextBlock { Foreground = Kit.Fg };
        // An object member shows its key, an array element its index, and a node with neither
        // (Index below 0) shows "$" as the root.
        var key = n.Key ?? (n.Index >= 0 ? n.Index.ToString() : "$");

        header.Inlines.Add(new System.Windows.Documents.Run(key) { Foreground = n.Key != null ? Kit.Blue : Kit.Faint });
        header.Inlines.Add(new System.Windows.Documents.Run(n.IsContainer ? "  " : ": ") { Foreground = Kit.Faint });
        // Containers wrap their preview in brackets or braces matching their kind, and scalars
        // show their preview after a colon.
        header.Inlines.Add(new System.Windows.Documents.Run(n.IsContainer ? (n.Kind == JsonKind.Array ? "[ " : "{ ") + n.Preview + (n.Kind == JsonKind.Array ? " ]" : " }") : n.Preview) { Foreground = Colour(n.Kind) });

        var item = new TreeViewItem { Header = header, Tag = n, Foreground = Kit.Fg };

        // A single empty child both draws the expander arrow and defers the work until the branch is actually opened.
        if (n.IsContainer && n.ChildCount > 0)
        {
            item.Items.Add(null);
            // Expanded is a routed event that bubbles up from nested rows, so without the source
            // check opening a child would also refill this parent.
            item.Expanded += (_, e) => { if (ReferenceEquals(e.OriginalSource, item)) Fill(item, n, Page); };
        }

        return item;
    }

    /// <summary>Adds more children to an expanded branch, up to a page at a time, with a row to ask for more.</summary>
    void Fill(TreeViewItem item, JsonTreeNode n, int upTo)
    {
        // Counts loaded child rows: 0 while only the placeholder is there, otherwise the rows
        // tagged with a node, which excludes the "Show more" row.
        var have = item.Items.Count == 1 && item.Items[0] is null ? 0 : item.Items.OfType<TreeViewItem>().Count(i => i.Tag is JsonTreeNode);
        upTo = Math.Min(upTo, n.ChildCount);
        // Covers a repeat expand, or a Reveal asking for a child that is already loaded; nothing
        // is added, so the existing "Show more" row stays.
        if (upTo <= have) return;

        // The placeholder goes before the first page; on later pages the trailing "Show more" row
        // is removed so the new rows follow the existing ones.
        if (have == 0) item.Items.Clear();
        else if (item.Items[item.Items.Count - 1] is TreeViewItem t && t.Tag is null) item.Items.Remove(t);

        // Appends children have through upTo - 1, in document order, so row index matches child
        // index.
        foreach (var c in n.GetChildren(have, upTo - have)) item.Items.Add(Item(c));

        if (upTo < n.ChildCount)
        {
            // For 5,000 children the first fill shows "Show more (4,600 left)"; selecting it fills
            // up to 2,400.
            var more = new TreeViewItem { Header = new TextBlock { Text = $"Show more ({n.ChildCount - upTo:N0} left)", Foreground = Kit.Accent }, Cursor = System.Windows.Input.Cursors.Hand };
            more.Selected += (_, e) => { e.Handled = true; Fill(item, n, upTo + 2000); };
            item.Items.Add(more);
        }
    }

    /// <summary>
    /// Breadth first: setting IsExpanded runs Fill synchronously, so the first page of child rows
    /// already exists when they are queued. The budget counts queued containers, so branches beyond
    /// the first page stay unloaded.
    /// </summary>
    void ExpandAll(TreeViewItem item, int budget)
    {
        var q = new Queue<TreeViewItem>();
        q.Enqueue(item);
        while (q.Count > 0 && budget > 0)
        {
            var i = q.Dequeue();
            i.IsExpanded = true;
            foreach (var c in i.Items.OfType<TreeViewItem>().Where(c => c.Tag is JsonTreeNode { IsContainer: true })) { q.Enqueue(c); budget--; }
        }
    }

    /// <summary>
    /// Resets the hits at once, waits 180 ms so fast typing starts one search, searches up to 1,000
    /// hits off the UI thread, then selects the first hit.
    /// </summary>
    async void RunSearch()
    {
        _cts?.Cancel();
        _hits = [];
        _hit = -1;

        var q = _search.Text;
        if (q.Length == 0) { _found.Text = ""; return; }

        var cts = _cts = new();
        try
        {
            await Task.Delay(180, cts.Token);
            var r = await Task.Run(() => _tree.Search(q, false, 1000, new(cts.Token, null)), cts.Token);
            // A search that finished after a newer one began is discarded here.
            if (_cts != cts) return;

            _hits = r.Hits.ToList();
            // For example "1,000+ matches" when the search stopped at its limit.
            _found.Text = _hits.Count == 0 ? "No match" : $"{_hits.Count:N0}{(r.Truncated ? "+" : "")} {(_hits.Count == 1 ? "match" : "matches")}";
            if (_hits.Count > 0) Step(1);
        }

        // A superseded search carries nothing: the next one has already started.
        catch (OperationCanceledException) { }
        catch (ObjectDisposedException) { }
    }

    /// <summary>How many matches the last search found.</summary>
    public int Hits => _hits.Count;

    void Step(int by)
    {
        if (_hits.Count == 0) return;
        // Wraps both ways: with 5 hits, stepping back from index 0 gives (-1 % 5 + 5) % 5 = 4, the
        // last hit.
        _hit = ((_hit + by) % _hits.Count + _hits.Count) % _hits.Count;
        Reveal(_hits[_hit].Route);
        _found.Text = $"{_hit + 1:N0} of {_hits.Count:N0}";
    }

    /// <summary>Expands as far as a route goes, materialising only the branches it visits.</summary>
    void Reveal(IReadOnlyList<int> route)
    {
        // The route lists child indices from the root down to the hit.
        var item = (TreeViewItem)_view.Items[0]!;
        var node = _tree.Root;

        foreach (var n in route)
        {
            item.IsExpanded = true;
            // Loads at least n + 1 children, so child n exists as a row before it is looked up by
            // position.
            Fill(item, node, n + 1);
            // Node rows come before the "Show more" row, so position n is child n; the walk stops
            // early if the row is missing.
            if (item.Items.OfType<TreeViewItem>().ElementAtOrDefault(n) is not { } next || next.Tag is not JsonTreeNode m) break;
            item = next; node = m;
        }

        // Selecting also raises SelectedItemChanged, which updates the path line.
        item.IsSelected = true;
        item.BringIntoView();
    }

    /// <summary>
    /// The view owns the tree: disposing cancels any search, drops the rows, and disposes the tree,
    /// which must not be used after this.
    /// </summary>
    public void Dispose()
    {
        _cts?.Cancel();
        _view.Items.Clear();
        _tree.Dispose();
    }
}
