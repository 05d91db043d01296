using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Xsl;

namespace Anvil.Core.Data;

/// <summary>
/// XML formatting, minifying, validating and XPath queries.
///
/// Everything here runs through XmlReader, which is pull based: one node at a
/// time, nothing built. That buys two properties:
///
/// - Safety. DtdProcessing.Ignore means neither the internal subset nor an
///   external DTD is ever read, so no external entity is resolved and nothing
///   reaches the network, the filesystem or the environment.
///   MaxCharactersFromEntities bounds what entities may expand to.
///
/// - Memory. The stream overloads hold one node at a time, so a large document
///   formats in bounded memory.
///
/// CheckCharacters rejects what XML 1.0 forbids, and errors keep the line and
/// column the reader reports.
/// </summary>
public static class Xml
{
    /// <summary>
    /// Reader settings that keep this code simple. Defaults must be fail safe.
    /// </summary>
    public static XmlReaderSettings SafeSettings(bool ignoreWhitespace) => new()
    {
        DtdProcessing = DtdProcessing.Ignore,
        XmlResolver = null,
        MaxCharactersFromEntities = 1024,
        IgnoreWhitespace = ignoreWhitespace,
        CheckCharacters = true,
        ConformanceLevel = ConformanceLevel.Document,
        CloseInput = false,
    };

    /// <summary>
    /// Opens a reader over the text.
    /// </summary>
    /// <remarks>
    /// A leading U+FEFF is skipped by hand: the reader would otherwise stop on
    /// it before the document was read at all. Every other check stays on.
    /// </remarks>
    internal static XmlReader Open(string xml, bool ignoreWhitespace)
    {
        ArgumentNullException.ThrowIfNull(xml);
        // Only one leading U+FEFF is dropped. The reader is created over the rest of the text with
        // every other check still on.
        int skip = xml.Length > 0 && xml[0] == '\uFEFF' ? 1 : 0;
        var input = new StringReader(xml);
        if (skip == 1)
            input.Read();
        return XmlReader.Create(input, SafeSettings(ignoreWhitespace));
    }

    /// <summary>Takes XML and writes it the clean way.</summary>
    public static XmlOutput Format(string xml, JsonIndent indent = JsonIndent.Two, Work? work = null)
    {
        var sink = new StringWriter(System.Globalization.CultureInfo.InvariantCulture);
        using var reader = Open(xml, ignoreWhitespace: true);
        var report = Copy(
            reader,
            target: sink,
            indent: JsonText.IndentText(indent),
            removeComments: false,
            keepDeclaredEncoding: true,
            work: work ?? Work.None,
            source: null,
            totalLines: CountLines(xml),
            doctypeSeen: HasDoctype(xml));
        return new XmlOutput(sink.ToString(), report);
    }

    /// <summary>Writes the XML on one line without whitespace between tags.</summary>
    public static XmlOutput Minify(string xml, bool removeComments = false, Work? work = null)
    {
        var sink = new StringWriter(System.Globalization.CultureInfo.InvariantCulture);
        using var reader = Open(xml, ignoreWhitespace: true);
        var report = Copy(
            reader,
            target: sink,
            indent: null,
            removeComments: removeComments,
            keepDeclaredEncoding: true,
            work: work ?? Work.None,
            source: null,
            totalLines: CountLines(xml),
            doctypeSeen: HasDoctype(xml));
        return new XmlOutput(sink.ToString(), report);
    }

    /// <summary>Throws nothing when the document is well formed; the error explains itself otherwise.</summary>
    public static XmlReport Validate(string xml, Work? work = null)
    {
        using var reader = Open(xml, ignoreWhitespace: false);
        return Copy(
            reader,
            target: null,
            indent: null,
            removeComments: false,
            keepDeclaredEncoding: true,
            work: work ?? Work.None,
            source: null,
            totalLines: CountLines(xml),
            doctypeSeen: HasDoctype(xml));
    }

    /// <summary>Reads the input once and writes each node. The whole document is never built.</summary>
    public static XmlReport Format(Stream input, Stream output, JsonIndent indent = JsonIndent.Two, Work? work = null)
        => Streamed(input, output, JsonText.IndentText(indent), false, work);

    /// <summary>Reads the input once and writes each node. The whole document is never built.</summary>
    public static XmlReport Minify(Stream input, Stream output, bool removeComments = false, Work? work = null)
        => Streamed(input, output, null, removeComments, work);

    /// <summary>Walks the whole input without writing it.</summary>
    public static XmlReport Validate(Stream input, Work? work = null)
    {
        ArgumentNullException.ThrowIfNull(input);
        try
        {
            using var reader = XmlReader.Create(input, SafeSettings(ignoreWhitespace: false));
            return Copy(
                reader,
                target: null,
                indent: null,
                removeComments: false,
                keepDeclaredEncoding: false,
                work: work ?? Work.None,
                source: input,
                totalLines: 0);
        }
        catch (XmlException e)
        {
            // The reader's constructor can already throw, for example on a bad encoding. The catch
            // therefore wraps the creation as well, not only the walk.
            throw Friendly(e);
        }
    }

    private static XmlReport Streamed(Stream input, Stream output, string? indent, bool removeComments, Work? work)
    {
        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(output);
        // leaveOpen: the host owns the stream.
        var sink = new StreamWriter(output, new UTF8Encoding(false), 1 << 16, leaveOpen: true);
        try
        {
            using var reader = XmlReader.Create(input, SafeSettings(ignoreWhitespace: true));
            var report = Copy(
                reader,
                target: sink,
                indent: indent,
                removeComments: removeComments,
                keepDeclaredEncoding: false,
                work: work ?? Work.None,
                source: input,
                totalLines: 0);
            sink.Flush();
            return report;
        }
        catch (XmlException e)
        {
            throw Friendly(e);
        }
    }

    private static int CountLines(string s)
    {
        // Counts start at 1, so text without a newline is one line. The count is only the
        // denominator for progress by line.
        int n = 1;
        foreach (char character in s)
            if (character == '\n')
                n++;
        return n;
    }

    /// <summary>
    /// The single walk. Everything an operation needs comes from this one
    /// place, so format, minify and validate cannot disagree about where a
    /// node begins or what an error means.
    ///
    /// XML indents by content, not by depth: mixed content and inline text move
    /// wholesale. An element's layout is decided from what it contains as that
    /// is written (text and CDATA count, comments do not).
    /// </summary>
    private static XmlReport Copy(XmlReader reader, TextWriter? target, string? indent, bool removeComments, bool keepDeclaredEncoding, Work work, Stream? source, int totalLines, bool doctypeSeen = false)
    {
        var diagnostics = new List<string>();
        if (doctypeSeen)
        {
            diagnostics.Add("The DOCTYPE was not processed"
                + (target != null ? " and was left out of the output" : "")
                + ". This tool never reads DTDs, so nothing a DOCTYPE refers to is loaded.");
        }
        long elements = 0, reads = 0;
        // Progress by position needs a seekable stream; otherwise it goes by line.
        long total = source is { CanSeek: true } ? source.Length : 0;
        int depth = 0, deepest = 0;
        string root = "";
        // Whether text or CDATA was written directly inside the element at each depth.
        // Children of such an element are not placed on lines of their own.
        bool wroteTop = false;
        var mixed = new List<bool> { false };
        // Whether this element's close tag needs a line and indentation of its
        // own. Decided when the first child of a blocks element is written.
        var blocks = new List<bool> { false };

        // Called before each element, comment or processing instruction is written. It starts a
        // new indented line unless the parent holds text. It also marks the parent as needing its
        // close tag on a line of its own.
        void Block()
        {
            if (indent is not null)
            {
                if (depth == 0)
                {
                    // At the top level, nodes after the first each start on a new line, and the
                    // first node gets no leading newline.
                    if (wroteTop) target!.Write('\n');
                }
                else if (!mixed[depth])
                {
                    // Children of a mixed element stay packed: one space there would
                    // become visible.
                    target!.Write('\n');
                    for (int i = 0; i < depth; i++) target.Write(indent);
                    blocks[depth] = true;
                }
            }
            wroteTop = true;
        }

        IXmlLineInfo? position = reader as IXmlLineInfo;
        try
        {
            while (reader.Read())
            {
                // Progress and cancellation are checked once every 1024 nodes, when the low ten
                // bits of the count are all zero, so the check costs little on large documents.
                if ((++reads & 1023) == 0)
                {
                    work.Check();
                    if (total > 0) work.Report(source!.Position, total);
                    else if (totalLines > 1 && position is { })
                    {
                        work.Report(position.LineNumber, totalLines);
                    }
                }
                switch (reader.NodeType)
                {
                    case XmlNodeType.XmlDeclaration:
                        // Where the output encoding may differ from the input's, the
                        // declaration is rewritten to name UTF-8.
                        if (target is not null)
                        {
                            // The string overloads keep the declared encoding because the text is
                            // returned as a string. The stream overloads always write UTF-8, so
                            // their declaration is rebuilt to say so.
                            target.Write("<?xml " + (keepDeclaredEncoding ? reader.Value : Declaration(reader)) + "?>");
                            wroteTop = true;
                        }
                        break;

                    case XmlNodeType.Element:
                        elements++;
                        if (root.Length == 0) root = reader.Name;
                        // IsEmptyElement has to be read before the attribute loop moves the reader
                        // onto the attributes. Self-closed elements never change depth, because no
                        // EndElement follows them.
                        bool empty = reader.IsEmptyElement;
                        if (depth + 1 > deepest) deepest = depth + 1;
                        if (target is not null)
                        {
                            Block();
                            target.Write('<');
                            target.Write(reader.Name);
                            while (reader.MoveToNextAttribute())
                            {
                                target.Write(' ');
                                target.Write(reader.Name);
                                target.Write("=\"");
                                target.Write(EscapeAttribute(reader.Value));
                                target.Write('"');
                            }
                            target.Write(empty ? "/>" : ">");
                        }
                        if (!empty)
                        {
                            // The per-depth lists grow only when a deeper level is first reached,
                            // and entries are reused after that. Each entry is reset on entry so a
                            // sibling never inherits the previous element's state.
                            if (++depth == mixed.Count) { mixed.Add(false); blocks.Add(false); }
                            mixed[depth] = false;
                            blocks[depth] = false;
                        }
                        break;

                    case XmlNodeType.EndElement:
                        if (target is not null)
                        {
                            // The close tag goes on its own line and back to its own
                            // indentation, one per level.
                            if (indent is not null && blocks[depth] && !mixed[depth])
                            {
                                target.Write('\n');
                                for (int i = 0; i < depth - 1; i++) target.Write(indent);
                            }
                            target.Write("</");
                            target.Write(reader.Name);
                            target.Write('>');
                        }
                        // Depth drops after the close tag is written, so the indentation above
                        // uses the element's own depth less one.
                        depth--;
                        break;

                    case XmlNodeType.Text:
                    case XmlNodeType.SignificantWhitespace:
                        // Text makes the current element mixed from here on. A later sibling
                        // element is then written inline, so no whitespace is added that would
                        // change the content.
                        mixed[depth] = true;
                        // A CR is escaped so a later parse does not turn it into a LF.
                        target?.Write(EscapeText(reader.Value).Replace("\r", "&#13;"));
                        break;

                    case XmlNodeType.CDATA:
                        mixed[depth] = true;
                        if (target is not null)
                        {
                            // CDATA is kept as a section, not turned into escaped text.
                            target.Write("<![CDATA[");
                            target.Write(reader.Value);
                            target.Write("]]>");
                        }
                        break;

                    case XmlNodeType.Comment:
                        if (target is not null && !removeComments)
                        {
                            Block();
                            target.Write("<!--");
                            target.Write(reader.Value);
                            target.Write("-->");
                        }
                        break;

                    case XmlNodeType.ProcessingInstruction:
                        if (target is not null)
                        {
                            Block();
                            target.Write("<?");
                            target.Write(reader.Name);
                            if (reader.Value.Length > 0) { target.Write(' '); target.Write(reader.Value); }
                            target.Write("?>");
                        }
                        break;
                }
            }
        }
        catch (XmlException e)
        {
            throw Friendly(e);
        }
        work.Check();
        // The final report is sent even for small inputs that never reached a 1024-node
        // checkpoint.
        work.Report(1.0);
        return new XmlReport(root, elements, deepest, diagnostics);
    }

    // True when a DOCTYPE appears before the first element start tag.
    internal static bool HasDoctype(string xml)
    {
        // This is a plain text search, so "<!DOCTYPE" inside a comment before the root also counts
        // as a DOCTYPE.
        int doctypePosition = xml.IndexOf("<!DOCTYPE", StringComparison.Ordinal);
        if (doctypePosition < 0) return false;
        for (int i = 0; i < doctypePosition; i++)
        {
            if (xml[i] != '<') continue;
            // A '<' followed by a letter, '_' or ':' begins an element. A DOCTYPE found after that
            // point is ignored, and "<!" or "<?" before it does not count.
            if (i + 1 < xml.Length && (char.IsLetter(xml[i + 1]) || xml[i + 1] == '_' || xml[i + 1] == ':')) return false;
        }
        return true;
    }

    private static string Declaration(XmlReader reader)
    {
        string version = reader.GetAttribute("version") ?? "1.0";
        string? standalone = reader.GetAttribute("standalone");
        return $"version=\"{version}\" encoding=\"utf-8\"" + (standalone is null ? "" : $" standalone=\"{standalone}\"");
    }

    /// <summary>
    /// Evaluate an XPath 1.0 expression against the document.
    ///
    /// Namespaces: prefixes already declared in the document keep those names;
    /// where a prefix is declared more than once, the first declaration wins.
    /// Default namespaces become d, d2 and so on.
    ///
    /// Errors in the expression carry line and column 0.
    /// </summary>
    public static XPathResult XPath(string xml, string expression, int maxItems = 10_000, Work? work = null)
    {
        ArgumentNullException.ThrowIfNull(expression);
        work ??= Work.None;

        XPathNavigator navigator;
        try
        {
            using var reader = Open(xml, ignoreWhitespace: false);
            // Preserve keeps whitespace-only text, so results show text as written.
            navigator = new XPathDocument(reader, XmlSpace.Preserve).CreateNavigator();
        }
        catch (XmlException e)
        {
            throw Friendly(e);
        }
        work.Check();

        var manager = new XmlNamespaceManager(navigator.NameTable);
        var collected = new Dictionary<string, string>(StringComparer.Ordinal);
        var defaults = new List<string>();
        // Descendants, not a node-set walk: attributes and namespace nodes are
        // not elements, so the walk inspects every element exactly once.
        long seen = 0;
        // matchSelf includes the navigator's own node. Local scope yields only the declarations
        // made on each element, so each one is seen where it is written.
        var walk = navigator.SelectDescendants(XPathNodeType.Element, matchSelf: true);
        while (walk.MoveNext())
        {
            if ((++seen & 1023) == 0) work.Check();
            var scope = walk.Current!;
            foreach (var pair in scope.GetNamespacesInScope(XmlNamespaceScope.Local))
            {
                if (pair.Key.Length == 0)
                {
                    if (pair.Value.Length > 0 && !defaults.Contains(pair.Value)) defaults.Add(pair.Value);
                }
                else collected.TryAdd(pair.Key, pair.Value);
            }
        }
        for (int i = 0; i < defaults.Count; i++)
        {
            string p = i == 0 ? "d" : "d" + (i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
            while (collected.ContainsKey(p)) p += "_";
            collected[p] = defaults[i];
        }
        foreach (var pair in collected) manager.AddNamespace(pair.Key, pair.Value);

        if (expression.Trim().Length == 0)
            throw new InputException("The XPath expression is empty. Try //name or /root/child.", 1, 1);

        // The .NET parser's wording for an unbalanced [ or ( points a reader at
        // the wrong place. Balance is checked here so correct expressions
        // never notice.
        CheckBalance(expression);

        var items = new List<XPathItem>();
        int matched = 0;
        try
        {
            var compiled = XPathExpression.Compile(expression, manager);
            object evaluated = navigator.Evaluate(compiled);
            if (evaluated is XPathNodeIterator set)
            {
                while (set.MoveNext())
                {
                    if ((++matched & 255) == 0) work.Check();
                    // Matching continues after maxItems, so matched counts every node while items
                    // stops at the limit. The third value passed to XPathResult is true exactly
                    // when items were dropped.
                    if (items.Count < maxItems) items.Add(Item(set.Current!));
                }
            }
            else if (evaluated is double d) { matched = 1; items.Add(new XPathItem("number", "", XPathNumber(d), "", 0, 0)); }
            else if (evaluated is bool b) { matched = 1; items.Add(new XPathItem("true/false", "", b ? "true" : "false", "", 0, 0)); }
            else
            {
                // String, or anything converted to one with the invariant culture.
                matched = 1;
                items.Add(new XPathItem("text", "", Convert.ToString(evaluated, System.Globalization.CultureInfo.InvariantCulture) ?? "", "", 0, 0));
            }
        }
        catch (XPathException e)
        {
            throw FriendlyXPath(e, expression);
        }
        catch (XsltException e)
        {
            throw FriendlyXPath(e, expression);
        }

        string? hint = null;
        // A hint is offered only when nothing matched, the document has a default namespace, and
        // the expression uses no prefix. The ':' test also skips expressions with "::" axes.
        if (matched == 0 && defaults.Count > 0 && !expression.Contains(':'))
        {
            hint = $"This document uses a default namespace ({defaults[0]}). In XPath a plain name only matches elements without a namespace, so write the prefix d in front of each name, for example //d:{LastName(expression)}.";
        }

        return new XPathResult(items, matched, matched > items.Count, collected, hint);
    }

    // Scans the expression outside quoted strings, checking that every ] and )
    // closes a matching [ or (. The first one left open is reported.
    private static void CheckBalance(string x)
    {
        var open = new Stack<int>();
        for (int i = 0; i < x.Length; i++)
        {
            char c = x[i];
            if (c is '\'' or '"')
            {
                // XPath 1.0 strings have no escape, so the next identical quote always ends the
                // literal. Brackets inside quotes are skipped.
                int end = x.IndexOf(c, i + 1);
                if (end < 0) throw new InputException("A quoted text in the XPath expression is never closed.", 1, i + 1);
                i = end;
            }
            else if (c is '[' or '(')
            {
                open.Push(i);
            }
            else if (c is ']' or ')')
            {
                char expected = c == ']' ? '[' : '(';
                if (open.Count == 0) throw new InputException($"This {c} has no matching {expected} before it.", 1, i + 1);
                int at = open.Pop();
                // A mismatched pair is reported at the closing character. The 1-based column comes
                // from i + 1.
                if (x[at] != expected) throw new InputException($"This {c} closes a {x[at]} that was opened with the other kind of bracket.", 1, i + 1);
            }
        }
        if (open.Count > 0)
        {
            int at = open.Peek();
            throw new InputException($"This {x[at]} is never closed.", 1, at + 1);
        }
    }

    private static string LastName(string expression)
    {
        // The last name in the expression is taken, ignoring one trailing predicate. For example,
        // "//book/title[1]" gives "title".
        var match = Regex.Match(expression, @"([\p{L}_][\p{L}\p{Nd}_.-]*)\s*(\[.*\])?\s*$");
        return match.Success ? match.Groups[1].Value : "name";
    }

    // Whole numbers below 1e15 are written without a fraction; anything else
    // uses the round-trip format.
    private static string XPathNumber(double d)
    {
        if (double.IsNaN(d)) return "NaN";
        if (double.IsInfinity(d)) return d > 0 ? "Infinity" : "-Infinity";
        // The 1e15 bound keeps the long cast exact and away from overflow. For example, 3.0
        // becomes "3", while 2.5 and 1e20 use "R".
        if (d == Math.Floor(d) && Math.Abs(d) < 1e15) return ((long)d).ToString(System.Globalization.CultureInfo.InvariantCulture);
        return d.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
    }

    private static XPathItem Item(XPathNavigator n)
    {
        var info = n as IXmlLineInfo;
        int line = info != null && info.HasLineInfo() ? info.LineNumber : 0;
        // The column is read only when a line was found. Both are 0 for navigators without line
        // information.
        int column = line > 0 ? info!.LinePosition : 0;

        string value = n.Value;
        switch (n.NodeType)
        {
            case XPathNodeType.Element:
                return new XPathItem("element", n.Name, value, Outer(n), line, column);
            case XPathNodeType.Attribute:
                return new XPathItem("attribute", n.Name, value, $"{n.Name}=\"{EscapeAttribute(value)}\"", line, column);
            case XPathNodeType.Namespace:
                // An unnamed namespace node is the default namespace.
                return new XPathItem("namespace", n.Name, value, (n.Name.Length == 0 ? "xmlns" : $"xmlns:{n.Name}") + $"=\"{EscapeAttribute(value)}\"", line, column);
            case XPathNodeType.Comment:
                return new XPathItem("comment", "", value, $"<!--{value}-->", line, column);
            case XPathNodeType.ProcessingInstruction:
                return new XPathItem("processing-instruction", n.Name, value, $"<?{n.Name}" + (value.Length > 0 ? $" {value}" : "") + "?>", line, column);
            case XPathNodeType.Root:
                return new XPathItem("document", "", value, Outer(n), line, column);
            default:
                // Text and whitespace nodes.
                return new XPathItem("text", "", value, EscapeText(value), line, column);
        }
    }

    // The node's XML as the navigator writes it, with LF line endings.
    private static string Outer(XPathNavigator n)
        => n.OuterXml.Replace("\r\n", "\n");

    internal static string EscapeText(string s)
        => s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");

    internal static string EscapeAttribute(string s) =>
        s.Replace("&", "&amp;").Replace("<", "&lt;").Replace("\"", "&quot;")
         .Replace("\t", "&#9;").Replace("\n", "&#10;").Replace("\r", "&#13;");

    // Turns the .NET XPath exception into wording for someone who is not a
    // programmer.
    private static InputException FriendlyXPath(Exception e, string expression)
    {
        string message = e.Message.Trim();
        string friendly;

        var prefix = Regex.Match(message, @"prefix '([^']*)' is not defined",
                                 RegexOptions.IgnoreCase);
        if (prefix.Success)
        {
            friendly = $"The prefix \"{prefix.Groups[1].Value}\" is not declared in this document, so {prefix.Groups[1].Value}:name cannot be used.";
        }
        else if (message.Contains("has an invalid token", StringComparison.OrdinalIgnoreCase))
        {
            friendly = "The XPath expression has a character or word where it does not belong.";
        }
        else if (message.Contains("invalid qualified name", StringComparison.OrdinalIgnoreCase))
        {
            friendly = "The XPath expression has a name that is not written correctly.";
        }
        else if (message.Contains("unclosed string", StringComparison.OrdinalIgnoreCase))
        {
            friendly = "A quoted text in the XPath expression is never closed.";
        }
        else if (message.Contains("Expression must evaluate to a node-set", StringComparison.OrdinalIgnoreCase))
        {
            friendly = "The XPath expression is incomplete, or has a part in the wrong place: a step that should select nodes gives a plain value.";
        }
        else if (message.Contains("function", StringComparison.OrdinalIgnoreCase)
                 && (message.Contains("unknown", StringComparison.OrdinalIgnoreCase) || message.Contains("XsltContext", StringComparison.OrdinalIgnoreCase)))
        {
            friendly = "The XPath expression uses a function that XPath 1.0 does not have, or a variable. Only the standard XPath 1.0 functions are available.";
        }
        else if (message.Contains("cannot be converted to a node-set", StringComparison.OrdinalIgnoreCase))
        {
            friendly = "A function in the XPath expression needs nodes (a path), but was given a plain value.";
        }
        else if (message.Contains("invalid number of arguments", StringComparison.OrdinalIgnoreCase))
        {
            friendly = "A function in the XPath expression is given the wrong number of values.";
        }
        else
        {
            // Other messages quote the expression back; it is replaced by a
            // plain reference.
            message = message.Replace("'" + expression + "'", "The expression");
            friendly = "The XPath expression is not valid. " + (message.EndsWith('.') ? message : message + ".");
        }

        // Line and column 0: the error refers to the expression, not the document.
        return new InputException(friendly, 0, 0, e);
    }

    /// <summary>
    /// Turns the reader's .NET exception into wording for someone who is not a
    /// programmer. The position comes from the exception it is attached to,
    /// never from pattern-matching in the wording.
    /// </summary>
    internal static InputException Friendly(XmlException e)
    {
        // The position is reported separately.
        string message = Regex.Replace(e.Message, @"\s*Line \d+, position \d+\.\s*$", "").Trim();

        bool Has(string part) =>
            message.Contains(part, StringComparison.OrdinalIgnoreCase);

        if (Has("Root element is missing"))
            return new InputException("There is no XML here: the input is empty or has no element.", 1, 1, e);

        Match m;
        string friendly;

        // Group 4 is the end tag name that was found. Groups 1 and 2 give the open tag and its
        // line.
        if ((m = Regex.Match(message, @"The '([^']+)' start tag on line (\d+) position (\d+) does not match the end tag of '([^']+)'")).Success)
        {
            friendly = $"The closing tag </{m.Groups[4].Value}> does not match the tag <{m.Groups[1].Value}> opened on line {m.Groups[2].Value}. A tag is not closed, or tags overlap.";
        }
        else if (Has("Unexpected end of file") || Has("Unexpected end of file has occurred"))
        {
            var unclosed = Regex.Match(message, @"The following elements are not closed: ([^.]+)\.");
            friendly = unclosed.Success
                ? "The XML stops too soon. These tags are never closed: " + unclosed.Groups[1].Value.Trim().TrimEnd(',') + "."
                : "The XML stops too soon: a tag, a comment or a quoted value is never closed.";
        }
        else if (Has("multiple root elements"))
        {
            friendly = "There is more than one top element. XML must have exactly one element that contains all the others.";
        }
        else if (Has("Data at the root level is invalid"))
        {
            friendly = "There is text outside the top element. XML must start with a tag such as <root>.";
        }
        else if ((m = Regex.Match(message, @"Reference to undeclared entity '([^']+)'")).Success)
        {
            friendly = $"The entity &{m.Groups[1].Value}; is not known. Only &lt; &gt; &amp; &quot; &apos; and numbered ones such as &#160; can be used here: this tool never reads DTDs, so entities declared in a DOCTYPE are not expanded and nothing they point at is loaded.";
        }
        else if ((m = Regex.Match(message, @"'([^']*)' is an undeclared prefix")).Success)
        {
            friendly = $"The prefix \"{m.Groups[1].Value}\" is used but never declared with xmlns:{m.Groups[1].Value}=\"...\".";
        }
        else if ((m = Regex.Match(message, @"'([^']+)' is a duplicate attribute name")).Success)
        {
            friendly = $"The attribute \"{m.Groups[1].Value}\" appears twice in the same tag.";
        }
        else if (Has("is an unexpected token. The expected token is '=' ") || Has("expected token is '='"))
        {
            friendly = "An attribute is missing its = and value. Write name=\"value\".";
        }
        else if (Has("expected token is '\"' or '''"))
        {
            friendly = "An attribute value must be in quotes. Write name=\"value\".";
        }
        else if (Has("'<', hexadecimal value 0x3C, is an invalid attribute character"))
        {
            friendly = "A < is not allowed inside an attribute value (write &lt;), or the closing quote of the value is missing.";
        }
        else if (Has("unclosed literal string"))
        {
            friendly = "An attribute value is missing its closing quote.";
        }
        else if (Has("An error occurred while parsing EntityName"))
        {
            friendly = "A & must be written as &amp; unless it starts an entity such as &lt;.";
        }
        else if (Has("Name cannot begin with"))
        {
            friendly = "A tag or attribute name starts with a character that is not allowed here. A < in text must be written as &lt;.";
        }
        else if (Has("is an invalid character") || Has("invalid character"))
        {
            friendly = "There is a character here that XML does not allow (often a control character).";
        }
        else if (Has("XML declaration must be the first node") || Has("Unexpected XML declaration"))
        {
            friendly = "The <?xml ...?> line must be the very first thing in the document, with nothing before it.";
        }
        else if (Has("Unexpected end tag"))
        {
            friendly = "There is a closing tag here without a matching opening tag.";
        }
        else if (Has("DTD is prohibited") || Has("DTD"))
        {
            friendly = "This document has a DOCTYPE that this tool does not process.";
        }
        else if (Has("The input document has exceeded a limit set by MaxCharactersFromEntities"))
        {
            friendly = "This document expands entities into far more text than it contains. It was refused.";
        }
        else if (Has("no Unicode byte order mark") || Has("encoding"))
        {
            friendly = "The encoding named in the <?xml ...?> line does not match how the file is actually saved, or is not supported.";
        }
        else
        {
            friendly = message.Length > 0 ? message : "The XML is not well formed.";
        }

        // Negative positions are clamped to 0, the same value used for errors that have no place
        // in the document.
        return new InputException(friendly, Math.Max(0, e.LineNumber), Math.Max(0, e.LinePosition), e);
    }
}
