/*
 * Tools that encode, decode and inspect text and bytes: a shared byte helper plus the Base64, URL,
 * HTML entity, hex and Unicode escape tools. Each tool names itself through its overrides, and its
 * Build returns a Spec of modes whose Run turns the Args into a Result. Modes that decode to bytes
 * pass them through Bytes.Show and also set Result.Binary, so binary output is shown as a hex dump
 * while Save still gets every byte. Encoders that accept files read their input through Bytes.Of,
 * which refuses inputs over the in-memory limit. The URL parse mode hands the parsed parts to
 * UrlEditor, which rebuilds the address after every edit.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Unicode;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Anvil.Core;
using Anvil.Core.Encode;
using Anvil.Ui;

namespace Anvil.Tools;

/// <summary>
/// What an encode or encrypt tool does with bytes it cannot show as text: say what they are, and offer to save them.
/// </summary>
internal static class Bytes
{
    /// <summary>Larger than this, the tools say so rather than build a second copy of it in memory.</summary>
    public const long MaxInMemory = 256 << 20;

    /// <summary>The input as bytes, refusing, in an import's words, an input too large to handle in memory.</summary>
    public static byte[] Of(Args a)
    {
        // The limit is 256 << 20, which is 268,435,456 bytes. The length is tested before a.Bytes
        // is read, so an oversized input is refused with an InputException instead of being
        // returned.
        if (a.Length > MaxInMemory)
            throw new InputException($"This is {IoPane.Size(a.Length)}. This tool works on up to {IoPane.Size(MaxInMemory)} at a time.");

        return a.Bytes;
    }

    /// <summary>The bytes as text if they are text; otherwise an opening of them, and a note to that effect.</summary>
    public static (string Text, bool IsText) Show(byte[] data)
    {
        // Empty input counts as text, so callers show an empty output and add no "not text" note.
        if (data.Length == 0) return ("", true);

        // Utf8.IsValid checks the whole array. Anything that is not well-formed UTF-8 goes
        // straight to the hex dump.
        if (Utf8.IsValid(data))
        {
            string s = System.Text.Encoding.UTF8.GetString(data);
            // Even valid UTF-8 is treated as binary if U+0000 through U+0008 turns up in the first
            // 4000 characters. For example, a buffer that starts with two zero bytes is valid
            // UTF-8 but is dumped as hex. Tab (9) and newline (10) fall outside that range, so
            // ordinary text with tabs stays text.
            if (!s.AsSpan(0, Math.Min(s.Length, 4000)).ContainsAnyInRange('\0', '\b')) return (s, true);
        }

        // The first of it, as hex and as the characters those bytes happen to be.
        const int show = 4096;
        // The dump covers at most 4096 bytes, which is 256 rows of 16.
        int n = Math.Min(data.Length, show);
        var b = new StringBuilder();

        for (int at = 0; at < n; at += 16)
        {
            // The last row can be short. With 20 bytes, the rows start at 0 (16 bytes) and at 16
            // (4 bytes).
            Span<byte> row = data.AsSpan(at, Math.Min(16, n - at));
            // Each row is the offset as eight hex digits, two spaces, then each byte as two
            // upper-case hex digits and a space. That column is padded to 48 characters (16 × 3)
            // so the character column lines up even on a short last row. For example, the bytes 48
            // 65 give "48 65 " followed by 42 spaces.
            b.Append(at.ToString("X8")).Append("  ")
             .Append(Convert.ToHexString(row).Chunk(2).Aggregate(new StringBuilder(), (b, c) => b.Append(c).Append(' ')).ToString().PadRight(48))
             .Append(' ');
            // Only printable ASCII (32 to 126) is shown as itself. Every other byte becomes a dot,
            // so control bytes cannot disturb the layout.
            foreach (byte x in row) b.Append(x is >= 32 and < 127 ? (char)x : '.');
            b.Append('\n');
        }
        // With 10,000 bytes, this line reads "… 5,904 more bytes", counting what the 4096-byte
        // dump left out.
        if (n < data.Length) b.Append($"… {data.Length - n:N0} more bytes. Save writes all of them.");

        // TrimEnd drops the newline after the last row. The false tells callers the result is a
        // dump, not the data itself.
        return (b.ToString().TrimEnd(), false);
    }

    /// <summary>The bytes as an image with its size written underneath, or nothing if WPF will not open it.</summary>
    public static FrameworkElement Picture(byte[] data, string caption)
    {
        try
        {
            var bi = new BitmapImage();
            bi.BeginInit();
            // OnLoad makes EndInit decode the whole stream at once. Decoding errors therefore
            // surface inside this try, and the finished bitmap no longer reads from the
            // MemoryStream.
            bi.CacheOption = BitmapCacheOption.OnLoad;
            bi.StreamSource = new MemoryStream(data);
            bi.EndInit();
            // Freezing makes the bitmap immutable, so it can be used from threads other than the
            // one that created it.
            bi.Freeze();

            // DownOnly with MaxHeight 220 lets tall images shrink to 220 pixels high but never
            // enlarges small ones.
            var img  = new Image { Source = bi, MaxHeight = 220, Stretch = Stretch.Uniform, StretchDirection = StretchDirection.DownOnly, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
            // Images under 64 pixels wide use nearest-neighbour scaling so any scaling keeps hard
            // pixel edges; wider ones use the smoother Fant filter.
            RenderOptions.SetBitmapScalingMode(img, bi.PixelWidth < 64 ? BitmapScalingMode.NearestNeighbor : BitmapScalingMode.Fant);

            // With a 640 by 480 image, the caption line reads "<caption>, 640 x 480 pixels".
            var size = Kit.T($"{caption}, {bi.PixelWidth} x {bi.PixelHeight} pixels", 12, Kit.Faint);
            size.Margin = new Thickness(0, 4, 0, 0);

            return new Border { Background = Kit.Panel2, CornerRadius = new CornerRadius(6), Padding = new Thickness(10), Child = Kit.Stack(0, img, size) };
        }
        catch (Exception ex) when (ex is NotSupportedException or IOException or ArgumentException or COMException or InvalidOperationException or FormatException)
        {
            return null;     // WPF reads only some formats, and lazily at that; fall back to showing them as bytes.
        }
    }
}

/// <summary>Base64, in both alphabets, to a file as well as back.</summary>
public sealed class Base64Tool : TextTool
{
    public override string Id       => "base64";
    public override string Name     => "Base64";
    public override string Category => "Encode and decode";
    public override string Glyph    => "\uE8D3";      // Segoe MDL2 Assets.
    public override string Summary  => "Encode and decode text, files and images; standard and URL-safe";
    public override string[] Keywords => ["b64", "base 64", "decode", "encode", "data uri", "image", "url-safe", "base64url"];

    /// <summary>
    /// Each Mode's Reverse holds the Id of the opposite mode, so decode and encode name each other.
    /// </summary>
    protected override Spec Build() => new()
    {
        Modes =
        [
            new Mode
            {
                Id = "decode", Label = "Decode", Reverse = "encode",
                Sample      = "SGVsbG8sIEFudmlsISDwn5So",
                InputTitle  = "Base64",
                OutputTitle = "Decoded",
                Run = a =>
                {
                    // The Base64 text is decoded first; everything below works on the resulting
                    // bytes.
                    byte[] data = Base64Codec.Decode(a.Text);
                    var (text, isText) = Bytes.Show(data);
                    // The detected kind supplies the Save name's extension and the name used in
                    // Info, the note and the preview caption.
                    var kind = Base64Codec.Detect(data);

                    var result = new Result
                    {
                        Text       = text,
                        Binary     = data,
                        BinaryName = "decoded." + kind.Extension,
                        Info       = $"{data.Length:N0} bytes: {kind.Name}",
                    };
                    // The note appears only when Bytes.Show fell back to a hex dump.
                    if (!isText)
                        result.Note($"This is not text ({kind.Name}). The first bytes are shown; Save writes the file.");
                    // The preview is a closure over data, so Picture decodes the image only when
                    // the preview is asked for. It is offered only for image kinds that were
                    // actually recognised.
                    if (kind.IsImage && kind.Kind != ContentKind.Unknown)
                        result.Preview = () => Bytes.Picture(data, kind.Name);

                    return result;
                },
            },
            new Mode
            {
                Id = "encode", Label = "Encode", Reverse = "decode",
                Input       = InputKind.TextOrFile,
                Sample      = "Hello, Anvil! 🔨",
                InputTitle  = "Text, or open any file",
                OutputTitle = "Base64",
                Options =
                [
                    new Flag("url",     "URL-safe alphabet (- and _)", false),
                    new Flag("nopad",   "Leave off the = padding", false),
                    new Flag("wrap",    "Wrap at 76 characters", false),
                    new Flag("datauri", "As a data: address", false),
                ],
                Run = a =>
                {
                    // Bytes.Of applies the size limit, so an oversized file ends the run with its
                    // InputException.
                    byte[] data = Bytes.Of(a);
                    // The data-URI form takes precedence, so the url, nopad and wrap flags have no
                    // effect while datauri is set. Padding is written unless nopad is ticked.
                    string text = a.Flag("datauri")
                        ? Base64Codec.ToDataUri(data)
                        : Base64Codec.Encode(data, new Base64Options(a.Flag("url"), !a.Flag("nopad"), a.Flag("wrap")));

                    // The info counts input bytes, not output characters.
                    return Result.Of(text, $"{data.Length:N0} bytes in");
                },
            },
        ],
    };
}

/// <summary>A web address taken apart, its query string editable as its own rows.</summary>
public sealed class UrlTool : TextTool
{
    /// <summary>
    /// This sample exercises user info, a port, a percent-encoded path, a repeated key, a key
    /// without a value and a fragment.
    /// </summary>
    private const string Example = "https://user@example.invalid:8443/search/caf%C3%A9?q=offline+tools&lang=en&lang=fr&debug#results";

    public override string Id       => "url";
    public override string Name     => "URL";
    public override string Category => "Encode and decode";
    public override string Glyph    => "\uE71B";      // The link.
    public override string Summary  => "Percent-encode and decode; break an address into parts and edit its query";
    public override string[] Keywords => ["percent", "urlencode", "urldecode", "query string", "uri", "parse", "encodeURIComponent", "querystring", "parameters"];

    protected override Spec Build() => new()
    {
        Modes =
        [
            new Mode
            {
                Id = "parse", Label = "Parse and edit",
                Sample      = Example,
                InputTitle  = "An address",
                OutputTitle = "Its parts (edit them and the address is rebuilt)",
                Run = a =>
                {
                    // The output text is rebuilt from the parsed parts rather than echoed, and the
                    // editor view starts from those same parts.
                    var parts = UrlCodec.Parse(a.Text.Trim());
                    return new Result
                    {
                        Text = UrlCodec.Build(parts),
                        View = () => new UrlEditor(parts),
                    };
                },
            },
            new Mode
            {
                Id = "decode", Label = "Decode", Reverse = "encode",
                Sample = "caf%C3%A9%20%26%20cr%C3%A8me+br%C3%BBl%C3%A9e",
                InputTitle = "Encoded", OutputTitle = "Decoded",
                Options =
                [
                    new Choice("form", "Treat as",
                        [("component", "One value"), ("whole", "A whole address")]),
                    new Flag("plus", "+ means a space (form data)", false),
                ],
                Run = a => Result.Of(UrlCodec.Decode(a.Text, a.Choice("form") == "whole" ? UrlForm.WholeUrl : UrlForm.Component, a.Flag("plus"))),
            },
            new Mode
            {
                Id = "encode", Label = "Encode", Reverse = "decode",
                Sample = "café & crème brûlée",
                InputTitle = "Text", OutputTitle = "Encoded",
                Options =
                [
                    new Choice("form", "Treat as",
                        [("component", "One value"), ("whole", "A whole address")]),
                    new Flag("plus", "Write spaces as + (form data)", false),
                ],
                Run = a => Result.Of(UrlCodec.Encode(a.Text, a.Choice("form") == "whole" ? UrlForm.WholeUrl : UrlForm.Component, a.Flag("plus"))),
            },
        ],
    };
}

/// <summary>A URL in its parts, with the query string a list of rows that can be added to and removed.</summary>
public sealed class UrlEditor : ScrollViewer
{
    private readonly TextBox _scheme, _user, _host, _port, _path, _fragment;
    private readonly TextBox _built;
    private readonly StackPanel _rows;
    private readonly CheckBox _plus;
    private readonly TextBlock _error;

    public UrlEditor(UrlParts parts)
    {
        _scheme   = Kit.Input(width: 0);
        _user     = Kit.Input(width: 0);
        _host     = Kit.Input(width: 0);
        _port     = Kit.Input(width: 0);
        _path     = Kit.Input(width: 0);
        _fragment = Kit.Input(width: 0);
        _built    = new TextBox { IsReadOnly = true, TextWrapping = TextWrapping.Wrap, FontFamily = CodeBox.Mono };
        _rows     = new StackPanel();
        _plus     = Kit.Check("Write spaces as +");
        _error    = Kit.T("", 12.5, Kit.Bad, false, true);

        VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        // With horizontal scrolling disabled, the content is held to the viewer's width, so the
        // rebuilt address wraps instead of widening the pane.
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;

        // Missing parts show as empty boxes. NullIfEmpty turns empty boxes back into null when the
        // address is rebuilt.
        _scheme.Text   = parts.Scheme ?? "";
        _user.Text     = parts.UserInfo ?? "";
        _host.Text     = parts.Host ?? "";
        _port.Text     = parts.Port?.ToString() ?? "";
        _path.Text     = parts.Path;
        _fragment.Text = parts.Fragment ?? "";

        // The handlers are attached only after the boxes are filled, so loading the parts fires no
        // Rebuild; the single call at the end of the constructor does that.
        foreach (var box in (TextBox[])[_scheme, _user, _host, _port, _path, _fragment])
        {
            box.FontFamily = CodeBox.Mono;
            box.TextChanged += (_, _) => Rebuild();
        }
        // Both events are needed because ticking and unticking each change how spaces are written.
        _plus.Checked += (_, _) => Rebuild();
        _plus.Unchecked += (_, _) => Rebuild();

        // AddRow does not rebuild, so loading many query pairs costs no repeated rebuilds.
        foreach (var q in parts.Query) AddRow(q.Key, q.Value);

        // A new empty row is skipped by Rebuild, so the address does not change until something is
        // typed into it.
        var add  = Kit.Btn("Add a parameter", () => { AddRow("", ""); Rebuild(); });
        var copy = Kit.Btn("Copy the address", () => Board.Set(_built.Text), primary: false);

        // These column weights match AddRow's, so the headings sit over the name and value boxes.
        // The empty Border fills the column above the remove buttons.
        var head = Kit.Row(8, [1, 1.4, 0.2],
            Kit.T("Name", 11.5, Kit.Dim, bold: true), Kit.T("Value", 11.5, Kit.Dim, bold: true), new Border());
        head.Margin = new Thickness(0, 0, 0, 4);

        Content = new Border
        {
            Padding = new Thickness(12, 8, 12, 12),
            Child = Kit.Stack(12,
                Kit.Row(10, [0.6, 1, 1.6, 0.5],
                    Kit.Field("Scheme", _scheme), Kit.Field("User", _user), Kit.Field("Host", _host), Kit.Field("Port", _port)),
                Kit.Row(10, [2, 1],
                    Kit.Field("Path (kept percent-encoded)", _path), Kit.Field("Fragment", _fragment)),
                Kit.Stack(0,
                    Kit.Caption("Query string"), head, _rows, Kit.Line2(add, _plus)),
                Kit.Stack(6,
                    Kit.Caption("Rebuilt address"), _built, _error, copy)),
        };
        // This one rebuild fills the rebuilt-address box from the loaded parts.
        Rebuild();
    }

    /// <summary>
    /// A null value means the pair arrived with no = sign at all, which is different from an empty
    /// value.
    /// </summary>
    private void AddRow(string key, string value)
    {
        var name  = Kit.Input(width: 0, text: key);
        var val   = Kit.Input(width: 0, text: value ?? "");
        name.FontFamily = val.FontFamily = CodeBox.Mono;

        var remove = new Bits.IconButton("\uE711", "Remove this parameter", 26, 9);
        var row = Kit.Row(8, [1, 1.4, 0.2], name, val, remove);
        row.Margin = new Thickness(0, 0, 0, 5);
        row.Tag = value is null;     // So a pair without an = sign stays one.

        name.TextChanged += (_, _) => Rebuild();
        // Any edit to the value clears the flag. If the value is typed and then deleted, the pair
        // is written with an empty value, not as a bare name.
        val.TextChanged  += (_, _) => { row.Tag = false; Rebuild(); };
        // Removing a row rebuilds at once, so the address never includes a row that has gone.
        remove.Click     += () => { _rows.Children.Remove(row); Rebuild(); };

        _rows.Children.Add(row);
    }

    /// <summary>
    /// Rows are read in display order. Children 0 and 1 are the name and value boxes, in the order
    /// AddRow passed them to Kit.Row.
    /// </summary>
    private void Rebuild()
    {
        try
        {
            var query = new System.Collections.Generic.List<QueryPair>();
            foreach (Grid row in _rows.Children)
            {
                string name = ((TextBox)row.Children[0]).Text;
                string val  = ((TextBox)row.Children[1]).Text;
                if (name.Length == 0 && val.Length == 0) continue;          // An empty row is none at all.
                // A flagged row whose value box is still empty yields a null value. For example,
                // "debug" from the sample becomes QueryPair("debug", null), while the same row
                // after its value is edited yields QueryPair("debug", "").
                query.Add(new QueryPair(name, row.Tag is true && val.Length == 0 ? null : val));
            }

            int? port = null;
            // A blank port means none. "8443" becomes 8443, while "70000" or "abc" raises the
            // error below.
            if (_port.Text.Trim() is { Length: > 0 } p)
            {
                // The InputException is caught at the end of this method. The message is shown,
                // and the rebuilt-address box keeps its last good address.
                if (!int.TryParse(p, out int n) || n is < 0 or > 65535) throw new InputException("The port must be a number from 0 to 65535.");
                port = n;
            }

            // Empty boxes become null so absent parts are left out. The path is passed as typed,
            // even when it is empty.
            var parts = new UrlParts(
                NullIfEmpty(_scheme), NullIfEmpty(_user), NullIfEmpty(_host), port,
                _path.Text, query, NullIfEmpty(_fragment));

            _built.Text = UrlCodec.Build(parts, _plus.IsChecked == true);
            // A successful rebuild hides any error left over from an earlier edit.
            _error.Visibility = Visibility.Collapsed;
        }
        catch (InputException ex)
        {
            _error.Text = ex.Message;
            _error.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Built is the address as last rebuilt successfully, not whatever is in the boxes at the
    /// moment.
    /// </summary>
    public string Built => _built.Text;

    /// <summary>
    /// Only a truly empty box counts as empty. A box holding a single space is passed on as " ".
    /// </summary>
    internal static string NullIfEmpty(TextBox b) => b.Text.Length == 0 ? null : b.Text;
}

/// <summary>HTML entities, the direction guessed from whether the input already holds references.</summary>
public sealed class HtmlEntitiesTool : TextTool
{
    public override string Id       => "html-entities";
    public override string Name     => "HTML entities";
    public override string Category => "Encode and decode";
    public override string Glyph    => "\uE774";
    public override string Summary  => "Escape text for HTML and decode &amp;-style references";
    public override string[] Keywords => ["html escape", "html encode", "amp", "nbsp", "entity", "unescape", "htmlspecialchars"];

    protected override Spec Build() => new()
    {
        ModeFor = text => System.Text.RegularExpressions.Regex.IsMatch(text, @"&(#\d+|#x[0-9a-fA-F]+|[A-Za-z][A-Za-z0-9]+);") ? "decode" : "encode",
        Modes =
        [
            new Mode
            {
                // Any choice other than named, dec or hex, including "min", escapes only the five
                // core characters.
                Id = "encode", Label = "Encode", Reverse = "decode",
                Sample = "<a href=\"x?a=1&b=2\">Café © 2026</a>",
                Options =
                [
                    new Choice("mode", "Beyond & < > \" '",
                        [("min", "Leave everything else"), ("named", "Non-ASCII as names (&eacute;)"), ("dec", "Non-ASCII as numbers (&#233;)"), ("hex", "Non-ASCII as hex (&#xE9;)")]),
                ],
                Run = a => Result.Of(HtmlEntities.Encode(a.Text, a.Choice("mode") switch
                {
                    "named" => HtmlEncodeMode.Named,
                    "dec"   => HtmlEncodeMode.Decimal,
                    "hex"   => HtmlEncodeMode.Hex,
                    _       => HtmlEncodeMode.CoreOnly,
                })),
            },
            new Mode
            {
                Id = "decode", Label = "Decode", Reverse = "encode",
                Sample = "&lt;p&gt;Caf&eacute; &amp; cr&egrave;me &#8212; &#x1F528; &copy; 2026&lt;/p&gt;",
                Run = a => Result.Of(HtmlEntities.Decode(a.Text)),
            },
        ],
    };
}

/// <summary>Hex, where the file is the input as often as the text.</summary>
public sealed class HexTool : TextTool
{
    public override string Id       => "hex";
    public override string Name     => "Hexadecimal";
    public override string Category => "Encode and decode";
    public override string Glyph    => "\uE9F5";
    public override string Summary  => "Text or a file to hex, and hex back to text";
    public override string[] Keywords => ["hex", "hex string", "bytes", "0x", "hex decode", "hex encode", "unhex"];

    protected override Spec Build() => new()
    {
        Modes =
        [
            new Mode
            {
                Id = "decode", Label = "Hex to text", Reverse = "encode",
                Sample      = "48 65 6c 6c 6f 2c 20 41 6e 76 69 6c",
                InputTitle  = "Hex",
                OutputTitle = "Decoded",
                Run = a =>
                {
                    // Unlike the Base64 decoder, nothing here guesses what the bytes are. The Save
                    // name is always decoded.bin, and no image preview is offered.
                    byte[] data = HexCodec.Decode(a.Text);
                    var (text, isText) = Bytes.Show(data);
                    var result = new Result { Text = text, Binary = data, BinaryName = "decoded.bin", Info = $"{data.Length:N0} bytes" };
                    // As with Base64, the note appears only when Bytes.Show fell back to a hex
                    // dump.
                    if (!isText) result.Note("These bytes are not text. The first of them are shown; Save writes them all.");
                    return result;
                },
            },
            new Mode
            {
                Id = "encode", Label = "Text to hex", Reverse = "decode",
                Input       = InputKind.TextOrFile,
                Sample      = "Hello, Anvil",
                InputTitle  = "Text, or open any file",
                OutputTitle = "Hex",
                Options =
                [
                    new Choice("sep", "Between bytes", [("space", "A space"), ("none", "Nothing"), ("colon", "A colon")]),
                    new Flag("upper",  "Upper case", false),
                    new Flag("prefix", "0x in front", false),
                ],
                Run = a =>
                {
                    // File input goes through the same size limit as the Base64 encoder.
                    byte[] data = Bytes.Of(a);
                    // Any separator choice other than none or colon falls back to a space.
                    var sep = a.Choice("sep") switch { "none" => HexSeparator.None, "colon" => HexSeparator.Colon, _ => HexSeparator.Space };
                    return Result.Of(HexCodec.Encode(data, new HexOptions(a.Flag("upper"), sep, a.Flag("prefix"))), $"{data.Length:N0} bytes");
                },
            },
        ],
    };
}

/// <summary>Unicode escapes: five ways of writing a character as text.</summary>
public sealed class UnicodeTool : TextTool
{
    public override string Id       => "unicode";
    public override string Name     => "Unicode escapes";
    public override string Category => "Encode and decode";
    public override string Glyph    => "\uE8C1";
    public override string Summary  => "To and from \\uXXXX, \\u{...}, U+XXXX and &#x...;";
    public override string[] Keywords => ["\\u", "escape", "unescape", "code point", "utf-16", "emoji", "native2ascii"];

    protected override Spec Build() => new()
    {
        Modes =
        [
            new Mode
            {
                Id = "escape", Label = "Escape", Reverse = "unescape",
                Sample = "Naïve café 日本 🔨",
                Options =
                [
                    new Choice("style", "Write as",
                        [
                            ("u4",     @"\uXXXX (pairs for emoji)"),
                            ("braces", @"\u{XXXXX}"),
                            ("u8",     @"\UXXXXXXXX"),
                            ("uplus",  "U+XXXX"),
                            ("html",   "&#xXXXX;"),
                        ]),
                    new Flag("all",   "Every character, not only non-ASCII", false),
                    new Flag("lower", "Lower-case hex", false),
                ],
                Run = a => Result.Of(UnicodeEscapes.Escape(a.Text, a.Choice("style") switch
                {
                    "braces" => UnicodeEscapeStyle.BackslashUBraces,
                    "u8"     => UnicodeEscapeStyle.BackslashU8,
                    "uplus"  => UnicodeEscapeStyle.UPlus,
                    "html"   => UnicodeEscapeStyle.HtmlHex,
                    _        => UnicodeEscapeStyle.BackslashU4,
                }, a.Flag("all"), upperCase: !a.Flag("lower"))),
            },
            new Mode
            {
                Id = "unescape", Label = "Unescape", Reverse = "escape",
                Sample = @"Na\u00EFve caf\u00E9 \u{65E5}\u{672C} \uD83D\uDD28 U+1F528",
                Run = a => Result.Of(UnicodeEscapes.Unescape(a.Text)),
            },
        ],
    };
}
