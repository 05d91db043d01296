using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Anvil.Core.View;
using Anvil.Ui;
using Section = System.Windows.Documents.Section;
using Table = System.Windows.Documents.Table;

namespace Anvil.Tools;

// Markdown preview. Anvil draws the formatting itself, with no browser.
//
// A Markdown document is not trusted content, so two things are deliberately not done for it:
//   - pictures on the internet are not fetched until the reader asks, and each one loaded
//     this way contacts the site it points at.
//   - script: links are shown as text and never run or followed.
public sealed class MarkdownTool : TextTool
{
    const string Example = """
        # Release notes

        A **bold** claim, some *emphasis*, ~~a mistake~~ and `inline code`.

        - [x] Write the notes
        - [ ] Ship it

        | Tool | Works offline |
        |---|:---:|
        | JSON | yes |
        | JWT | yes |

        ```json
        { "ready": true }
        ```

        > Nothing here is fetched from the internet.

        [A link](https://example.invalid/docs) is shown but never opened.

        """;

    public override string Id => "markdown";
    public override string Name => "Markdown preview";
    public override string Category => "Code";
    public override string Glyph => "\uE8A5";
    public override string Summary => "See Markdown as it will look, drawn by Anvil itself with no browser";
    public override string[] Keywords => new[] { "md", "readme", "preview", "render", "commonmark", "gfm", "html" };

    protected override Spec Build()
    {
        // Shared by every preview this tool builds, so pictures the reader let in once load
        // again by themselves the next time.
        var allowed = new HashSet<string>();
        return new()
        {
            Sample = Example,
            InputSyntax = "md",
            Modes =
            [
                new Mode
                {
                    Id = "preview", Label = "Preview", OutputTitle = "Preview",
                    Run = a =>
                    {
                        // The text is parsed once per run, and every view the factory makes reuses
                        // the same document.
                        var doc = Markdown.Parse(a.Text, a.Work);
                        // This tool is given only the text, not the file it came from, so there
                        // is no folder to find relative pictures in.
                        string? folder = null;
                        // Each call of View builds a new preview, but all of them share the same
                        // allowed set.
                        return new Result { Text = "", View = () => new MarkdownPreview(doc, folder, allowed) };
                    },
                },
                new Mode
                {
                    Id = "html", Label = "As HTML", OutputTitle = "HTML", OutputSyntax = "html", SaveExt = "html",
                    Options = [new Flag("raw", "Pass HTML in the source through unchanged", false)],
                    Run = a => Result.Of(Markdown.ToHtml(a.Text, new MarkdownHtmlOptions(AllowRawHtml: a.Flag("raw")), a.Work)),
                },
            ],
        };
    }
}

// The rendered Markdown. Built as a FlowDocument rather than laid out by hand: it already
// knows how to wrap and select text, and it needs no browser and no dependency.
public sealed partial class MarkdownPreview : DockPanel
{
    /// <summary>
    /// 20 * 1024 * 1024 = 20,971,520 bytes.
    /// </summary>
    const int MaxPictureBytes = 20 * 1024 * 1024;   // a slow or enormous picture must not tie up the window

    readonly string? _folder;
    readonly HashSet<string> _allowed;
    /// <summary>
    /// Each entry is a held-back picture: the Image that will receive it, the marker shown in its
    /// place, and the address to fetch.
    /// </summary>
    readonly List<(Image Target, Border Marker, string Source)> _blocked = [];
    readonly Border _banner = new() { Visibility = Visibility.Collapsed };

    public MarkdownPreview(MdDocument doc, string? folder, HashSet<string> allowed)
    {
        _folder = folder;
        _allowed = allowed;

        var flow = new FlowDocument
        {
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = App.S.FontSize + 1,
            Foreground = Kit.Fg,
            Background = Brushes.Transparent,
            PagePadding = new Thickness(18, 10, 18, 18),
            TextAlignment = TextAlignment.Left,
        };
        // The banner below reads _blocked, so all blocks are built before it is checked.
        foreach (var block in doc.Blocks) flow.Blocks.Add(Block(block));

        // Whatever was decided about remote pictures, and anything else the document tried
        // to reach, is said here in plain words rather than silently ignored.
        var remote = Markdown.RemoteResources(doc);
        if (_blocked.Count > 0)
        {
            var label = Kit.T($"{_blocked.Count} {(_blocked.Count == 1 ? "picture is" : "pictures are")} "
                              + $"on the internet and {(_blocked.Count == 1 ? "has" : "have")} not been loaded. "
                              + "Loading contacts the sites they are on.", 12.5, Kit.Watch, wrap: true);
            var load = Kit.Btn("Load them for this document", () => _ = LoadRemote(), true);
            load.Margin = new Thickness(12, 0, 0, 0);
            var row = new DockPanel();
            DockPanel.SetDock(load, Dock.Right);
            row.Children.Add(load);
            row.Children.Add(label);
            _banner.Child = row;
            _banner.Background = Kit.Alpha(Kit.Watch, 26);
            _banner.CornerRadius = new CornerRadius(6);
            _banner.Padding = new Thickness(12, 7, 8, 7);
            _banner.Margin = new Thickness(10, 6, 10, 0);
            _banner.Visibility = Visibility.Visible;
        }
        // InsertBefore needs an existing block to go in front of, so an empty document first gets
        // an empty paragraph to hold that place.
        if (remote.Unsafe.Count > 0)
            flow.Blocks.InsertBefore(flow.Blocks.FirstBlock ?? AddEmpty(flow), new Paragraph(new Run(
                $"This document contains {remote.Unsafe.Count} script {(remote.Unsafe.Count == 1 ? "link" : "links")} (javascript: or similar). "
                + "Anvil shows them as text and never runs them.")) { Foreground = Kit.Watch, FontSize = 12.5 });

        // The banner is docked to the top and added before the viewer, so the viewer, as the last
        // child, fills the rest of the panel.
        DockPanel.SetDock(_banner, Dock.Top);
        Children.Add(_banner);
        Children.Add(new FlowDocumentScrollViewer { Document = flow, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                                                    IsToolBarVisible = false, Background = Brushes.Transparent });

        // Pictures the reader already let in for an earlier preview load again by themselves.
        if (_blocked.Count > 0 && _blocked.All(b => _allowed.Contains(b.Source))) _ = LoadRemote();
    }

    static Block AddEmpty(FlowDocument flow) { var p = new Paragraph(); flow.Blocks.Add(p); return p; }

    /// <summary>how many remote pictures were held back and not loaded.</summary>
    public int Blocked => _blocked.Count;

    /// <summary>Fetch the pictures that were held back and put them in, once the reader has allowed it.</summary>
    async Task LoadRemote()
    {
        // A response larger than MaxPictureBytes makes GetByteArrayAsync throw, and the catch
        // below leaves that picture as its marker. The client lives only for this one round of
        // loading.
        using var http = new HttpClient { MaxResponseContentBufferSize = MaxPictureBytes, Timeout = TimeSpan.FromSeconds(20) };
        foreach (var (image, marker, source) in _blocked)
        {
            // The source is remembered as allowed before the fetch, so even a picture that fails
            // to load is tried again by itself in the next preview.
            _allowed.Add(source);
            // This is the whole point of making the reader allow it first: each fetch is a
            // request to that site, rather than something the document asked for quietly.
            try
            {
                var bytes = await http.GetByteArrayAsync(source);
                image.Source = Decode(bytes);
                marker.Visibility = Visibility.Collapsed;
            }
            catch { /* still shown as the gap it was */ }
        }
        // The banner is hidden once every picture has been tried, including the ones that failed.
        _banner.Visibility = Visibility.Collapsed;
    }

    static BitmapSource Decode(byte[] bytes)
    {
        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad reads the whole stream during EndInit, so the MemoryStream is not needed
        // afterwards. Freeze then makes the bitmap read-only.
        image.CacheOption = BitmapCacheOption.OnLoad;   // take everything out of the stream once Decode returns
        image.StreamSource = new MemoryStream(bytes);
        image.EndInit();
        image.Freeze();
        return image;
    }

    /// <summary>
    /// Returns null unless the URL starts with data:image/ and ";base64" comes right before the
    /// first comma. For "data:image/png;base64,AAAA" it decodes the "AAAA". Text that is not valid
    /// base64 makes Convert.FromBase64String throw FormatException.
    /// </summary>
    static byte[]? FromData(string url)
    {
        var comma = url.IndexOf(',');
        if (comma < 0 || !url.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase)
            || !url[..comma].EndsWith(";base64", StringComparison.OrdinalIgnoreCase)) return null;
        return Convert.FromBase64String(url[(comma + 1)..].Trim());
    }

    /// <summary>
    /// Returns a path only for an existing file on a lettered drive that is not a network drive,
    /// and null otherwise. A path with a leading backslash is taken as relative to the folder, so
    /// with folder "C:\docs" the URL "img/a.png" becomes "C:\docs\img\a.png".
    /// </summary>
    private string? LocalFile(string url)
    {
        var path = url.StartsWith("file:", StringComparison.OrdinalIgnoreCase)
            ? new Uri(url).LocalPath : Uri.UnescapeDataString(url).Replace('/', '\\');
        // A path that names another machine asks the network to find it. Refused.
        if (path.StartsWith(@"\\")) return null;
        if (!Path.IsPathRooted(path) || path.StartsWith('\\'))
        {
            // With no folder, relative paths cannot be resolved and are refused.
            if (_folder is null) return null;
            path = Path.GetFullPath(Path.Combine(_folder, path.TrimStart('\\')));
        }
        // This is checked again after combining, because only a result in the form "X:..." is
        // allowed past this point.
        if (path.StartsWith(@"\\") || path.Length < 3 || path[1] != ':') return null;

        // A drive that turns out to be on the network would also go out for the file.
        if (new DriveInfo(path[..2]).DriveType == DriveType.Network) return null;

        return File.Exists(path) ? path : null;
    }

    Block Block(MdBlock block)
    {
        switch (block)
        {
            case MdHeading h:
            {
                // Level 1 is 13 points above the base size, down to 1 point for levels 5 and 6.
                // Levels 1 and 2 also get a rule underneath.
                var p = new Paragraph { FontSize = App.S.FontSize + (h.Level switch { 1 => 13, 2 => 9, 3 => 6, 4 => 3, _ => 1 }),
                                        FontWeight = FontWeights.SemiBold,
                                        Margin = new Thickness(0, h.Level <= 2 ? 16 : 12, 0, 6) };
                Inlines(p.Inlines, h.Inlines);
                if (h.Level <= 2) { p.BorderBrush = Kit.Line; p.BorderThickness = new Thickness(0, 0, 0, 1); p.Padding = new Thickness(0, 0, 0, 4); }
                return p;
            }
            case MdParagraph para:
            {
                var p = new Paragraph { Margin = new Thickness(0, 0, 0, 10) };
                Inlines(p.Inlines, para.Inlines);
                return p;
            }
            case MdList l:
            {
                // If any item has a checkbox, the whole list drops its bullets or numbers and uses
                // the narrower padding.
                var taskList = l.Items.Any(i => i.Task != MdTaskState.None);
                // WPF rejects a StartIndex below 1, so a list starting at 0 or lower is numbered
                // from 1.
                var list = new List { MarkerStyle = taskList ? TextMarkerStyle.None : l.Ordered ? TextMarkerStyle.Decimal : TextMarkerStyle.Disc,
                                      StartIndex = Math.Max(1, l.Start), Margin = new Thickness(0, 0, 0, 10),
                                      Padding = new Thickness(taskList ? 4 : 26, 0, 0, 0) };
                foreach (var item in l.Items)
                {
                    var li = new ListItem();
                    foreach (var b in item.Blocks) li.Blocks.Add(Block(b));
                    // An empty item still gets a paragraph, so it keeps its height and a task box
                    // has somewhere to go.
                    if (li.Blocks.Count == 0) li.Blocks.Add(new Paragraph());

                    // Anvil draws the box for a task item itself, as a character.
                    if (item.Task != MdTaskState.None && li.Blocks.FirstBlock is Paragraph first)
                    {
                        var box = new Run(item.Task == MdTaskState.Checked ? "☑  " : "☐  ")
                            { Foreground = item.Task == MdTaskState.Checked ? Kit.Good : Kit.Dim };
                        // The box goes in front of the item's first inline, so it reads first on
                        // the line.
                        if (first.Inlines.FirstInline is { } at) first.Inlines.InsertBefore(at, box);
                        else first.Inlines.Add(box);
                    }
                    // Tight lists get 2 units between paragraphs and loose lists get 8.
                    foreach (var p in li.Blocks.OfType<Paragraph>())
                        p.Margin = new Thickness(0, 0, 0, l.Tight ? 2 : 8);
                    list.ListItems.Add(li);
                }
                return list;
            }
            case MdQuote q:
            {
                var section = new Section { BorderBrush = Kit.Line, BorderThickness = new Thickness(3, 0, 0, 0),
                                            Padding = new Thickness(12, 2, 0, 2), Margin = new Thickness(0, 0, 0, 10),
                                            Foreground = Kit.Dim };
                foreach (var b in q.Blocks) section.Blocks.Add(Block(b));
                return section;
            }
            case MdCodeBlock c:
                return new Paragraph(new Run(c.Text))
                {
                    FontFamily = CodeBox.Mono, FontSize = App.S.FontSize, Background = Kit.Panel2,
                    Padding = new Thickness(10, 8, 10, 8), Margin = new Thickness(0, 0, 0, 10),
                };
            case MdTable t:
            {
                // The table draws only its top and left edges and each cell draws its right and
                // bottom ones. Together they make a single-line grid with no doubled borders.
                var table = new Table { CellSpacing = 0, BorderBrush = Kit.Line, BorderThickness = new Thickness(1, 1, 0, 0),
                                        Margin = new Thickness(0, 0, 0, 10) };
                // There is one column per alignment entry. Row indexes t.Alignments by cell
                // position, so a row must not have more cells than there are alignments.
                foreach (var _ in t.Alignments) table.Columns.Add(new TableColumn());

                var group = new TableRowGroup();
                if (t.Header is { } header) Row(header, head: true);
                foreach (var row in t.Rows) Row(row, head: false);
                table.RowGroups.Add(group);
                return table;

                void Row(MdTableRow row, bool head)
                {
                    var r = new TableRow();
                    for (var i = 0; i < row.Cells.Count; i++)
                    {
                        var p = new Paragraph { Margin = new Thickness(0) };
                        p.FontWeight = head ? FontWeights.SemiBold : FontWeights.Normal;
                        p.TextAlignment = t.Alignments[i] switch { MdAlign.Centre => TextAlignment.Center,
                                                                   MdAlign.Right => TextAlignment.Right, _ => TextAlignment.Left };
                        Inlines(p.Inlines, row.Cells[i].Inlines);
                        r.Cells.Add(new TableCell(p)
                        {
                            BorderBrush = Kit.Line, BorderThickness = new Thickness(0, 0, 1, 1),
                            Padding = new Thickness(8, 4, 8, 4), Background = head ? Kit.Panel2 : null,
                        });
                    }
                    group.Rows.Add(r);
                }
            }
            case MdThematicBreak:
                return new Paragraph
                {
                    BorderBrush = Kit.Line, BorderThickness = new Thickness(0, 0, 0, 1),
                    Margin = new Thickness(0, 6, 0, 14), FontSize = 1,
                };
            // Raw HTML is shown dimmed in the code font, the same as HTML inside a line.
            case MdHtmlBlock html:
                // shown as its characters, never run
                return new Paragraph(new Run(html.Text))
                {
                    FontFamily = CodeBox.Mono, FontSize = App.S.FontSize, Foreground = Kit.Faint,
                    Margin = new Thickness(0, 0, 0, 10),
                };
            default:
                // Block kinds not handled here render as an empty paragraph rather than failing.
                return new Paragraph();
        }
    }

    private void Inlines(InlineCollection into, IReadOnlyList<MdInline> inlines)
    {
        foreach (var inline in inlines) into.Add(Inline(inline));
    }

    Inline Inline(MdInline inline)
    {
        switch (inline)
        {
            case MdText t:
                return new Run(t.Text);
            case MdEmphasis e:
            {
                var italic = new Italic();
                Inlines(italic.Inlines, e.Inlines);
                return italic;
            }
            case MdStrong s:
            {
                var bold = new Bold();
                Inlines(bold.Inlines, s.Inlines);
                return bold;
            }
            case MdStrikethrough st:
            {
                var sp = new Span { TextDecorations = TextDecorations.Strikethrough };
                Inlines(sp.Inlines, st.Inlines);
                return sp;
            }
            case MdCode c:
                return new Run(c.Text) { FontFamily = CodeBox.Mono, Background = Kit.Panel2 };
            case MdLineBreak b:
                // A soft line break joins the lines with a space. Only a hard break starts a new
                // line.
                if (!b.Hard) return new Run(" ");
                return new LineBreak();
            case MdHtmlInline h:
                return new Run(h.Text) { FontFamily = CodeBox.Mono, Foreground = Kit.Faint };
            case MdLink l:
            {
                // This is a plain Span, not a Hyperlink, so clicking does nothing. The address is
                // shown only in the tooltip, and script links are coloured as a warning.
                var span = new Span { Foreground = l.Target.IsUnsafe ? Kit.Watch : Kit.Accent,
                                      TextDecorations = TextDecorations.Underline,
                                      ToolTip = (l.Target.IsUnsafe ? "A script link, never run: " : "Not opened by Anvil: ") + l.Target.Url };
                Inlines(span.Inlines, l.Inlines);
                return span;
            }
            case MdImage i:
                return new InlineUIContainer(Picture(i)) { BaselineAlignment = BaselineAlignment.Bottom };
            default:
                // Inline kinds not handled here render as nothing.
                return new Run("");
        }
    }

    /// <summary>The box that holds a picture's place while it isn't shown.</summary>
    internal static Border Marker(string text) => new()
    {
        Background = Kit.Panel2, BorderBrush = Kit.Line, BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(5), Padding = new Thickness(9, 5, 9, 5),
        Child = Kit.T(text, 12, Kit.Dim),
    };
}
