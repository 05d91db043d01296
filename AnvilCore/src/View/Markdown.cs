/*
 * Turns Markdown text, parsed by Markdig, into either the UI's MdDocument block model or an HTML
 * string, and sorts link targets into kinds. Both entry points build a pipeline, parse with
 * ParseTree and then diverge: Parse hands the tree to Converter, while ToHtml may strip unsafe
 * targets and then renders with Markdig's HtmlRenderer. Work carries cancellation and progress: 0
 * before parsing, 0.5 once the tree exists, then 1 at the end. Parse also reports per top-level
 * block in between. Failures other than cancellation surface as InputException. RemoteResources
 * later walks a finished MdDocument with Collector, relying on the MdTarget that ClassifyTarget
 * attached to each link and image during conversion.
 */
using System.Globalization;
using System.Text;
using Markdig;
using Markdig.Extensions.AutoLinks;
using Markdig.Extensions.EmphasisExtras;
using Markdig.Extensions.Tables;
using Markdig.Extensions.TaskLists;
using Markdig.Renderers;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;

namespace Anvil.Core.View;

public static class Markdown
{
    /// <summary>Deepest container nesting the pipeline accepts.</summary>
    public const int MaxNesting = 128;

    /// <summary>
    /// Builds a new pipeline on every call. With rawHtml false, DisableHtml leaves HTML as literal
    /// text, which the renderer escapes. Parse always passes true, so HTML reaches the model as
    /// MdHtmlBlock and MdHtmlInline nodes.
    /// </summary>
    private static MarkdownPipeline Build(bool rawHtml)
    {
        // Enables GFM-rule pipe tables, task lists, only the strikethrough form of emphasis
        // extras, and bare URL autolinks, with Markdig's container nesting capped at MaxNesting.
        var b = new MarkdownPipelineBuilder { MaximumNestingDepth = MaxNesting }
            .UsePipeTables(new Markdig.Extensions.Tables.PipeTableOptions { UseGfmRules = true })
            .UseTaskLists()
            .UseEmphasisExtras(EmphasisExtraOptions.Strikethrough)
            .UseAutoLinks(new AutoLinkOptions());
        if (!rawHtml) b.DisableHtml();
        return b.Build();
    }

    /// <summary>Markdown to the UI's own block model. Throws <see cref="InputException"/> when the text cannot be read.</summary>
    public static MdDocument Parse(string markdown, Work work = null)
    {
        ArgumentNullException.ThrowIfNull(markdown);
        work ??= Work.None;
        // Checks before any parsing so that an already cancelled Work stops without cost.
        work.Check();
        work.Report(0);
        var doc = ParseTree(markdown, Build(rawHtml: true));
        work.Check();
        // Half the progress range is credited to parsing. Converter.Blocks fills the other half as
        // it finishes top-level blocks.
        work.Report(0.5);
        MdDocument result;
        try
        {
            var blocks = new Converter(markdown, work).Blocks(doc, 0, top: true);
            result = new MdDocument(blocks);
        }
        catch (Exception e) when (e is not OperationCanceledException and not InputException) { throw Unreadable(e); }
        work.Report(1);
        return result;
    }

    /// <summary>Markdown to HTML. Unless allowed, raw HTML is escaped; unless kept, links and autolinks whose targets are unsafe no longer carry them.</summary>
    public static string ToHtml(string markdown, MarkdownHtmlOptions options = null, Work work = null)
    {
        ArgumentNullException.ThrowIfNull(markdown);
        // The default refuses both, so raw HTML is escaped and unsafe targets are blanked.
        options ??= new MarkdownHtmlOptions(false, false);
        work ??= Work.None;
        work.Check();
        work.Report(0);
        var pipeline = Build(options.AllowRawHtml);
        var doc = ParseTree(markdown, pipeline);
        work.Check();
        work.Report(0.5);
        try
        {
            // Must run before rendering, because the renderer writes whatever URLs the tree still
            // holds at that point.
            if (!options.KeepUnsafeLinks) BlankUnsafeTargets(doc, work);
            // Sizes the buffer at about 1.25 times the input plus 16. For example, 400 characters
            // of Markdown reserve 516 characters.
            var sb = new StringBuilder(markdown.Length + markdown.Length / 4 + 16);
            var writer = new StringWriter(sb, CultureInfo.InvariantCulture);
            var renderer = new HtmlRenderer(writer);
            // Setup registers the extension renderers for tables, task lists and the rest; without
            // it those nodes would not render as their extensions intend.
            pipeline.Setup(renderer);
            renderer.Render(doc);
            writer.Flush();
            var html = writer.ToString();
            work.Check();
            work.Report(1);
            return html;
        }
        catch (Exception e) when (e is not OperationCanceledException and not InputException) { throw Unreadable(e); }
    }

    /// <summary>Every destination the document would refer to on the network, in order of first appearance, deduplicated, plus its unsafe targets.</summary>
    public static MdRemoteResources RemoteResources(MdDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        // Walks the model in document order. Remote images and remote links are deduplicated
        // separately. Unsafe targets from both go into one shared list.
        var c = new Collector();
        c.Blocks(document.Blocks);
        return new MdRemoteResources(c.Images.AsReadOnly(), c.Links.AsReadOnly(), c.Unsafe.AsReadOnly());
    }

    /// <summary>The kind of destination a Markdown link target points at.</summary>
    public static MdTarget ClassifyTarget(string url)
    {
        // A null url is treated as empty and classified None. The returned MdTarget keeps the
        // caller's original string, not the cleaned one.
        url ??= "";
        var text = Clean(url);
        var (kind, scheme) = ClassifyOnce(text);

        // Runs up to three rounds of percent-decoding and stops early once a round changes
        // nothing. The kind kept is whichever ranks higher in MdTargetKind's order. For example,
        // javascript%3Ax reads as LocalPath at first and as Unsafe after one round, so it is
        // reported as Unsafe if that kind ranks higher.
        if (text.Contains('%'))
        {
            for (var i = 0; i < 3 && text.Contains('%'); i++)
            {
                var next = Clean(PercentDecode(text));
                if (next == text) break;
                text = next;
                var (stepKind, stepScheme) = ClassifyOnce(text);
                if (stepKind > kind) (kind, scheme) = (stepKind, stepScheme);
            }
        }
        return new MdTarget(url, kind, scheme);
    }

    /// <summary>
    /// Both entry points parse through here, so every tree they handle has already had its
    /// unmatched delimiter runs turned back into text.
    /// </summary>
    private static MarkdownDocument ParseTree(string markdown, MarkdownPipeline pipeline)
    {
        try
        {
            var doc = Markdig.Markdown.Parse(markdown, pipeline);
            FlattenDelimiters(doc);
            return doc;
        }
        catch (Exception e) when (e is not OperationCanceledException) { throw Unreadable(e); }
    }

    /// <summary>
    /// Decides by exception type and message wording whether to blame nesting depth. Any other
    /// failure gets the generic message.
    /// </summary>
    private static InputException Unreadable(Exception e) => new(
        e is InsufficientExecutionStackException || e.Message.Contains("nest", StringComparison.OrdinalIgnoreCase) || e.Message.Contains("depth", StringComparison.OrdinalIgnoreCase)
            ? $"This document is nested too deeply to show (more than {MaxNesting} levels of quotes, lists or brackets inside one another)."
            : "This document could not be read as Markdown.", 0, 0, e);

    /// <summary>
    /// Raised by Converter when its own recursion passes 256 levels, which is separate from the
    /// pipeline's MaxNesting cap.
    /// </summary>
    private static InputException TooDeep() => new($"This document is nested too deeply to show (more than {MaxNesting} levels of quotes, lists or brackets inside one another).", 0, 0, null);

    // Each delimiter run left unmatched in the tree is replaced by its own text. After delimiter processing a run is a flat row of delimiters and
    // literal text, so its children move up without anything left behind.
    private static void FlattenDelimiters(MarkdownDocument doc)
    {
        // Gathers the runs first because the tree cannot be changed while Descendants is still
        // enumerating it.
        List<DelimiterInline> runs = null;
        foreach (var o in doc.Descendants())
            if (o is DelimiterInline d)
                (runs ??= []).Add(d);
        if (runs is null) return;
        foreach (var run in runs)
        {
            // Skips a run that is no longer attached to the tree.
            if (run.Parent is null) continue;
            // The run's own delimiter text comes first, at the run's span, followed by its former
            // children in order. For example, an unmatched ** run holding "a" becomes the literals
            // "**" and "a".
            var lead = new LiteralInline(run.ToLiteral());
            lead.Span = run.Span;
            Inline after = lead;
            run.InsertAfter(lead);
            // Re-reads FirstChild each round because removing a child moves the next one to the
            // front. The loop ends once the run is empty.
            for (var child = run.FirstChild; child is not null; child = run.FirstChild)
            {
                child.Remove();
                after.InsertAfter(child);
                after = child;
            }
            run.Remove();
        }
    }

    // Called only when the caller refused unsafe links. Links with unsafe destinations lose them, and unsafe autolinks become plain text.
    private static void BlankUnsafeTargets(MarkdownDocument doc, Work work)
    {
        // Counts visited nodes so that cancellation is checked once every 4096 nodes.
        var n = 0;
        List<AutolinkInline> autolinks = null;
        foreach (var o in doc.Descendants())
        {
            if ((++n & 0xFFF) == 0) work.Check();
            if (o is LinkInline link)
            {
                // Uses the dynamic URL in preference to Url, as Converter does. Both are cleared,
                // so neither can bring the target back. Images are LinkInline as well, so unsafe
                // image sources are blanked too.
                var raw = link.GetDynamicUrl?.Invoke();
                if (raw is null) raw = link.Url ?? "";
                if (ClassifyTarget(raw).IsUnsafe)
                {
                    link.GetDynamicUrl = null;
                    link.Url = "";
                }
            }
            else if (o is AutolinkInline a && !a.IsEmail && ClassifyTarget(a.Url).IsUnsafe)
                (autolinks ??= []).Add(a);
        }
        if (autolinks is null) return;
        foreach (var a in autolinks)
            a.ReplaceBy(new LiteralInline(a.Url ?? ""));
    }

    /// <summary>
    /// Drops every control and Unicode format character, such as zero-width or direction marks
    /// hidden inside a scheme, and then trims. The first pass avoids building a new string when
    /// nothing needs dropping.
    /// </summary>
    private static string Clean(string s)
    {
        var dirty = false;
        foreach (var ch in s)
            if (char.IsControl(ch) || char.GetUnicodeCategory(ch) == UnicodeCategory.Format) { dirty = true; break; }
        if (dirty)
        {
            var sb = new StringBuilder(s.Length);
            foreach (var ch in s)
                if (!char.IsControl(ch) && char.GetUnicodeCategory(ch) != UnicodeCategory.Format) sb.Append(ch);
            s = sb.ToString();
        }
        return s.Trim();
    }

    /// <summary>
    /// Each well-formed %XX becomes the single char with that code. Byte sequences are not joined
    /// as UTF-8. Malformed escapes such as %zz, or a % too close to the end, are copied as they
    /// stand.
    /// </summary>
    private static string PercentDecode(string s)
    {
        var sb = new StringBuilder(s.Length);
        for (var i = 0; i < s.Length; i++)
        {
            if (s[i] == '%' && i + 2 < s.Length && char.IsAsciiHexDigit(s[i + 1]) && char.IsAsciiHexDigit(s[i + 2]))
            {
                sb.Append((char)Convert.ToInt32(s.Substring(i + 1, 2), 16));
                i += 2;
            }
            else sb.Append(s[i]);
        }
        return sb.ToString();
    }

    private static bool IsSlash(char c) => c == '/' || c == '\\';

    /// <summary>
    /// Classifies a cleaned target once, without any decoding. Empty gives None, a leading # gives
    /// Fragment, and two leading slashes of either kind give Remote.
    /// </summary>
    private static (MdTargetKind kind, string scheme) ClassifyOnce(string s)
    {
        if (s.Length == 0) return (MdTargetKind.None, "");
        if (s[0] == '#') return (MdTargetKind.Fragment, "");
        if (s.Length >= 2 && IsSlash(s[0]) && IsSlash(s[1])) return (MdTargetKind.Remote, "");

        var i = 0;
        // A scheme must start with an ASCII letter and continue with letters, digits, + - or . up
        // to a colon.
        if (char.IsAsciiLetter(s[0]))
        {
            i = 1;
            while (i < s.Length && (char.IsAsciiLetterOrDigit(s[i]) || s[i] is '+' or '-' or '.')) i++;
        }
        // With no scheme-shaped prefix the target is a local path, for example docs/a.md, or 1x:y
        // because it starts with a digit.
        if (i == 0 || i >= s.Length || s[i] != ':') return (MdTargetKind.LocalPath, "");
        // A one-letter scheme is taken as a drive letter, so C:\dir counts as LocalPath rather
        // than Remote.
        if (i == 1) return (MdTargetKind.LocalPath, "");

        var scheme = s[..i].ToLowerInvariant();
        // Any other scheme, including mailto and unknown ones, is treated as Remote. Only the
        // listed script schemes count as Unsafe.
        var kind = scheme == "data" ? MdTargetKind.Data : scheme == "file" ? FileKind(s[(i + 1)..]) : ScriptSchemes.Contains(scheme) ? MdTargetKind.Unsafe : MdTargetKind.Remote;
        return (kind, scheme);
    }

    private static MdTargetKind FileKind(string rest)
    {
        var p = rest.Replace('\\', '/');
        var slashes = 0;
        while (slashes < p.Length && p[slashes] == '/') slashes++;
        if (slashes >= 4) return MdTargetKind.Remote; // UNC file URIs: file:////server/share/…
        if (slashes != 2) return MdTargetKind.LocalPath;
        var cut = p.IndexOf('/', 2);
        var host = cut < 0 ? p[2..] : p[2..cut];
        var post = cut < 0 ? "" : p[cut..];
        var localHost = host.Length == 2 && char.IsAsciiLetter(host[0]) && host[1] is ':' or '|' ||
                        host.Equals("localhost", StringComparison.OrdinalIgnoreCase);
        if (!localHost) return MdTargetKind.Remote;
        return post.StartsWith("//", StringComparison.Ordinal) ? MdTargetKind.Remote : MdTargetKind.LocalPath;
    }

    /// <summary>
    /// Lookups use the lowercased scheme, so ordinal comparison still matches any casing of these
    /// names.
    /// </summary>
    private static readonly HashSet<string> ScriptSchemes = new(StringComparer.Ordinal) { "javascript", "vbscript", "jscript", "livescript", "mocha" };

    // --------------------------------------------------------------------------------------- the converter

    private sealed class Converter
    {
        private readonly string _source;
        private readonly Work _work;
        /// <summary>
        /// Shared count of visited nodes across all recursion, so that Tick spaces its checks over
        /// the whole document.
        /// </summary>
        private int _count;

        public Converter(string source, Work work) { _source = source; _work = work; }

        private void Tick()
        {
            // Checks for cancellation once every 1024 visited blocks, items, rows or inlines.
            if ((++_count & 1023) == 0) _work.Check();
        }

        public List<MdBlock> Blocks(ContainerBlock container, int depth, bool top = false)
        {
            // Limits the converter's own recursion and throws TooDeep past 256 levels.
            if (depth > 256) throw TooDeep();
            var list = new List<MdBlock>(container.Count);
            foreach (var b in container)
            {
                Tick();
                AddBlock(b, list, depth);
                // Progress follows how far into the source the last top-level block ends. For
                // example, with 200 characters and a block ending at offset 99, progress is 0.5 +
                // 0.5 × 100 / 200 = 0.75.
                if (top && _source.Length > 0) _work.Report(0.5 + 0.5 * Math.Min(b.Span.End + 1, _source.Length) / _source.Length);
            }
            return list;
        }

        private void AddBlock(Block b, List<MdBlock> list, int depth)
        {
            // Case order matters. FencedCodeBlock must precede CodeBlock, and the specific
            // containers must precede the ContainerBlock and LeafBlock catch-alls, or they would
            // be swallowed by them.
            switch (b)
            {
                case HeadingBlock h:
                    // Clamps the level so the model always holds a heading level from 1 to 6.
                    list.Add(new MdHeading(Math.Clamp(h.Level, 1, 6), Inlines(h.Inline, depth + 1)));
                    break;
                case ParagraphBlock p:
                    list.Add(new MdParagraph(Inlines(p.Inline, depth + 1)));
                    break;
                case ListBlock l:
                    list.Add(List(l, depth));
                    break;
                case QuoteBlock q:
                    list.Add(new MdQuote(Blocks(q, depth + 1)));
                    break;
                case FencedCodeBlock f:
                    {
                        var language = f.Info ?? "";
                        // The info string recombines the language and any arguments with one space
                        // between them.
                        var info = string.IsNullOrEmpty(f.Arguments) ? language : language + " " + f.Arguments;
                        list.Add(new MdCodeBlock(LinesOf(f), language, info, true));
                        break;
                    }
                case CodeBlock c:
                    list.Add(new MdCodeBlock(LinesOf(c), "", "", false));
                    break;
                case ThematicBreakBlock:
                    list.Add(new MdThematicBreak());
                    break;
                case HtmlBlock h:
                    list.Add(new MdHtmlBlock(LinesOf(h)));
                    break;
                case Table t:
                    list.Add(TableOf(t, depth));
                    break;
                case LinkReferenceDefinitionGroup:
                case LinkReferenceDefinition:
                case BlankLineBlock:
                    break; // nothing rendered
                // Other container kinds leave no node of their own; their children are spliced
                // into the parent's list.
                case ContainerBlock c:
                    list.AddRange(Blocks(c, depth + 1));
                    break;
                // A leaf with no inline content keeps its raw lines as one text paragraph. Leaves
                // whose lines are empty are dropped.
                case LeafBlock l:
                    if (l.Inline is not null) list.Add(new MdParagraph(Inlines(l.Inline, depth + 1)));
                    else
                    {
                        var s = LinesOf(l);
                        if (s.Length > 0) list.Add(new MdParagraph(new MdInline[] { new MdText(s) }));
                    }
                    break;
            }
        }

        /// <summary>
        /// Joins the leaf's lines with \n. Empty lines still add their separator, so blank lines
        /// inside code are kept.
        /// </summary>
        private static string LinesOf(LeafBlock leaf)
        {
            var lines = leaf.Lines;
            if (lines.Lines is null || lines.Count == 0) return "";
            var sb = new StringBuilder();
            for (var i = 0; i < lines.Count; i++)
            {
                if (i > 0) sb.Append('\n');
                var slice = lines.Lines[i].Slice;
                if (slice.Text is not null && slice.Length > 0) sb.Append(slice.Text, slice.Start, slice.Length);
            }
            return sb.ToString();
        }

        private MdList List(ListBlock l, int depth)
        {
            var items = new List<MdListItem>(l.Count);
            foreach (var ob in l)
            {
                Tick();
                if (ob is not ListItemBlock item) continue;
                MdTaskState task = MdTaskState.None;
                // A list item counts as a task only if its first block is a paragraph whose first
                // inline is a TaskList marker. Append uses the same rule when it hides that
                // marker.
                if (item.Count > 0 && item[0] is ParagraphBlock { Inline: { } inline } && inline.FirstChild is TaskList tl) task = tl.Checked ? MdTaskState.Checked : MdTaskState.Unchecked;
                items.Add(new MdListItem(task, Blocks(item, depth + 1)));
            }
            var start = 1;
            // The ordered start accepts only plain digits. A failed parse leaves start at 0, so it
            // is reset to 1.
            if (l.IsOrdered && !int.TryParse(l.OrderedStart, NumberStyles.None, CultureInfo.InvariantCulture, out start)) start = 1;
            // The model's tight flag is the inverse of Markdig's IsLoose.
            return new MdList(l.IsOrdered, start, !l.IsLoose, items);
        }

        private MdTable TableOf(Table t, int depth)
        {
            MdTableRow header = null;
            var rows = new List<MdTableRow>();
            foreach (var ob in t)
            {
                Tick();
                if (ob is not TableRow row) continue;
                var cells = new List<MdTableCell>(row.Count);
                foreach (var ocell in row)
                {
                    if (ocell is not TableCell cell) continue;
                    var inl = new List<MdInline>();
                    foreach (var b in cell)
                        if (b is LeafBlock { Inline: { } ci })
                            inl.AddRange(Inlines(ci, depth + 1));
                    cells.Add(new MdTableCell(inl));
                }
                var mr = new MdTableRow(cells);
                // Only a header row that comes before any body row becomes the header. Any later
                // header row is kept as a body row.
                if (row.IsHeader && header is null && rows.Count == 0) header = mr;
                else rows.Add(mr);
            }

            // The column count comes from the header's cells, or from the widest body row when
            // there is no header, or is 0 for a table with no rows.
            var columns = header?.Cells.Count ?? rows.Select(r => r.Cells.Count).DefaultIfEmpty(0).Max();
            var align = new MdAlign[columns];
            // Alignments are copied only for columns that have a matching column definition. The
            // rest stay at the default enum value.
            for (var i = 0; i < columns && i < t.ColumnDefinitions.Count; i++)
            {
                align[i] = t.ColumnDefinitions[i].Alignment switch
                {
                    TableColumnAlign.Left => MdAlign.Left,
                    TableColumnAlign.Center => MdAlign.Centre,
                    TableColumnAlign.Right => MdAlign.Right,
                    _ => MdAlign.None
                };
            }
            // Only body rows are fitted; the header already defines the width.
            for (var i = 0; i < rows.Count; i++) rows[i] = Fit(rows[i], columns);
            return new MdTable(align, header, rows);
        }

        /// <summary>
        /// Truncates or pads a row to the column count. With three columns, a five-cell row loses
        /// its last two cells and a one-cell row gains two empty ones.
        /// </summary>
        private static MdTableRow Fit(MdTableRow row, int columns)
        {
            if (row.Cells.Count == columns) return row;
            var cells = row.Cells.Take(columns).ToList();
            while (cells.Count < columns) cells.Add(new MdTableCell(Array.Empty<MdInline>()));
            return new MdTableRow(cells);
        }

        private List<MdInline> Inlines(ContainerInline container, int depth)
        {
            var list = new List<MdInline>();
            if (container is null) return list;
            // Adjacent text from literals, entities and nested containers builds up here and
            // becomes a single MdText. Flush is called before every other inline so that order is
            // kept.
            var text = new StringBuilder();
            // Passed by reference through every nested Append, so a request to drop a space can
            // reach the first literal even inside a nested container.
            var trimSpace = false;
            Append(container, list, text, depth, ref trimSpace);
            Flush(list, text);
            return list;
        }

        private static void Flush(List<MdInline> list, StringBuilder text)
        {
            if (text.Length == 0) return;
            list.Add(new MdText(text.ToString()));
            text.Clear();
        }

        private void Append(ContainerInline container, List<MdInline> list, StringBuilder text, int depth, ref bool trimSpace)
        {
            if (depth > 256) throw TooDeep();
            for (var child = container.FirstChild; child is not null; child = child.NextSibling)
            {
                Tick();
                // The flag covers only the child right after the task marker and is cleared before
                // any other child is handled.
                var skip = trimSpace;
                trimSpace = false;
                switch (child)
                {
                    case LiteralInline lit:
                        {
                            var s = lit.Content;
                            if (s.Text is null || s.Length <= 0) break;
                            var start = s.Start;
                            var len = s.Length;
                            // Drops exactly one leading space, the one after the task marker.
                            if (skip && s.Text[start] == ' ') { start++; len--; }
                            text.Append(s.Text, start, len);
                            break;
                        }
                    case HtmlEntityInline ent:
                        {
                            var s = ent.Transcoded;
                            if (s.Text is null || s.Length <= 0) break;
                            text.Append(s.Text, s.Start, s.Length);
                            break;
                        }
                    case LineBreakInline br:
                        Flush(list, text);
                        list.Add(new MdLineBreak(br.IsHard));
                        break;
                    case CodeInline code:
                        Flush(list, text);
                        list.Add(new MdCode(code.Content ?? ""));
                        break;
                    case AutolinkInline auto:
                        {
                            Flush(list, text);
                            var url = auto.Url ?? "";
                            // Email autolinks are classified with mailto: added, while the shown
                            // text stays the bare address.
                            var target = auto.IsEmail ? "mailto:" + url : url;
                            list.Add(new MdLink(Markdown.ClassifyTarget(target), "", new MdInline[] { new MdText(url) }, true));
                            break;
                        }
                    case LinkInline link:
                        {
                            Flush(list, text);
                            // Prefers the dynamic URL, as BlankUnsafeTargets does.
                            var raw = link.GetDynamicUrl?.Invoke();
                            if (raw is null) raw = link.Url ?? "";
                            var inner = Inlines(link, depth + 1);
                            var t = Markdown.ClassifyTarget(raw);
                            // The image's alt text is the plain text of its inner inlines, and
                            // those inlines are kept as well.
                            if (link.IsImage) list.Add(new MdImage(t, link.Title ?? "", PlainText(inner), inner));
                            else list.Add(new MdLink(t, link.Title ?? "", inner, link.IsAutoLink));
                            break;
                        }
                    case EmphasisInline em:
                        {
                            Flush(list, text);
                            var children = Inlines(em, depth + 1);
                            // ~ always means strikethrough. Otherwise a doubled delimiter means
                            // strong and a single one means emphasis.
                            if (em.DelimiterChar == '~') list.Add(new MdStrikethrough(children));
                            else if (em.DelimiterCount >= 2) list.Add(new MdStrong(children));
                            else list.Add(new MdEmphasis(children));
                            break;
                        }
                    case HtmlInline html:
                        Flush(list, text);
                        list.Add(new MdHtmlInline(html.Tag ?? ""));
                        break;
                    case TaskList tl:
                        // A marker at the start of a paragraph directly inside a list item is
                        // shown through the item's task state, so here it is hidden. Anywhere else
                        // it is written back as text.
                        if (child == container.FirstChild && container.ParentBlock?.Parent is ListItemBlock) trimSpace = true;
                        else text.Append(tl.Checked ? "[x]" : "[ ]");
                        break;
                    case DelimiterInline d:
                        // Writes the run's own text and then its children, as FlattenDelimiters
                        // does.
                        text.Append(d.ToLiteral());
                        Append(d, list, text, depth + 1, ref trimSpace);
                        break;
                    case ContainerInline other:
                        Append(other, list, text, depth + 1, ref trimSpace);
                        break;
                    default:
                        // Unknown inlines fall back to their source text, but only when the span
                        // lies wholly within the source.
                        if (child.Span.Start >= 0 && child.Span.End < _source.Length && child.Span.End >= child.Span.Start)
                            text.Append(_source, child.Span.Start, child.Span.Length);
                        break;
                }
            }
        }

        /// <summary>
        /// Builds flat text for alt attributes. Line breaks become spaces, inline HTML is dropped,
        /// nested images contribute their alt, and unlisted kinds add nothing.
        /// </summary>
        private static string PlainText(IReadOnlyList<MdInline> inlines)
        {
            var sb = new StringBuilder();
            void Walk(IReadOnlyList<MdInline> items)
            {
                foreach (var i in items)
                    switch (i)
                    {
                        case MdText t: sb.Append(t.Text); break;
                        case MdCode c: sb.Append(c.Text); break;
                        case MdLineBreak: sb.Append(' '); break;
                        case MdHtmlInline: break;
                        case MdImage im: sb.Append(im.Alt); break;
                        case MdEmphasis { Inlines: var em }: Walk(em); break;
                        case MdStrong { Inlines: var st }: Walk(st); break;
                        case MdStrikethrough { Inlines: var s }: Walk(s); break;
                        case MdLink { Inlines: var k }: Walk(k); break;
                    }
            }
            Walk(inlines);
            return sb.ToString();
        }
    }

    // --------------------------------------------------------------------------------------- a tree's links

    private sealed class Collector
    {
        /// <summary>
        /// Visits only headings, paragraphs, quotes, list items and table cells. Code and HTML
        /// blocks are never searched for targets.
        /// </summary>
        public void Blocks(IReadOnlyList<MdBlock> blocks)
        {
            foreach (var b in blocks)
                switch (b)
                {
                    case MdHeading h: Inlines(h.Inlines); break;
                    case MdParagraph p: Inlines(p.Inlines); break;
                    case MdQuote q: Blocks(q.Blocks); break;
                    case MdList l:
                        foreach (var item in l.Items) Blocks(item.Blocks);
                        break;
                    case MdTable t:
                        if (t.Header is not null) Row(t.Header);
                        foreach (var r in t.Rows) Row(r);
                        break;
                }
        }

        private void Row(MdTableRow row)
        {
            foreach (var c in row.Cells) Inlines(c.Inlines);
        }

        private void Inlines(IReadOnlyList<MdInline> inlines)
        {
            foreach (var i in inlines)
                switch (i)
                {
                    case MdEmphasis { Inlines: var e }: Inlines(e); break;
                    case MdStrong { Inlines: var s }: Inlines(s); break;
                    case MdStrikethrough { Inlines: var x }: Inlines(x); break;
                    case MdLink l:
                        Note(l.Target, Links, _links);
                        // Recursing into the children means an image inside a link is recorded
                        // along with the link.
                        Inlines(l.Inlines);
                        break;
                    case MdImage im:
                        Note(im.Target, Images, _images);
                        Inlines(im.Inlines);
                        break;
                }
        }

        // A script target is neither remote nor safe, so it is tracked on its own.
        private void Note(MdTarget t, List<string> list, HashSet<string> seen)
        {
            // Remote targets are kept in order of first appearance, once each. Fragments, local
            // paths, data targets and empty targets are not recorded.
            if (t.IsRemote) { if (seen.Add(t.Url)) list.Add(t.Url); }
            else if (t.IsUnsafe && _unsafe.Add(t.Url)) Unsafe.Add(t.Url);
        }

        /// <summary>
        /// The public result lists, in order of first appearance.
        /// </summary>
        public readonly List<string> Images = new(), Links = new(), Unsafe = new();
        /// <summary>
        /// Ordinal sets that track what each list already holds. Unsafe targets from links and
        /// images share one set.
        /// </summary>
        private readonly HashSet<string> _images = new(StringComparer.Ordinal), _links = new(StringComparer.Ordinal), _unsafe = new(StringComparer.Ordinal);
    }
}
