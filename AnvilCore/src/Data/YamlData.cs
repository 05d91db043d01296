/*
 * Converts YAML text into a DataNode tree and a DataNode tree back into YAML text, and records on
 * a Notes object the changes each conversion makes. Read walks YamlDotNet's parser events once. It
 * keeps a stack of Frames for the open maps and lists and a table of anchors, and hands each
 * finished value to its parent through Deliver; a map's merge keys and duplicate names are settled
 * only when the map ends. Scalars get their kind from Resolve and Core, and parser exceptions
 * become InputExceptions with a line, a column and advice. Write walks the tree recursively into a
 * YamlDotNet Emitter, where MustQuote picks the texts that need double quotes so that Core and
 * YAML 1.1 readers still read them as text.
 */
using System.CodeDom.Compiler;
using System.Globalization;
using System.IO;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using YamlDotNet.Core;
using YamlDotNet.Core.Events;

namespace Anvil.Core.Data;

/// <summary>
/// YAML, read with the YAML 1.2 core schema and written so that YAML 1.1 and 1.2 readers both
/// read text back as text: y, n, yes, on and off are words, and 010 is ten, not eight.
/// </summary>
internal static partial class YamlData
{
    // Bounds one document: a handful of shared sub-objects can expand without limit, so a file
    // like that is refused rather than left to exhaust memory.
    const long MaxExpandedNodes = 5_000_000;
    /// <summary>
    /// Short turns this prefix into !!, and Push compares map and seq tags against it.
    /// </summary>
    const string TagPrefix = "tag:yaml.org,2002:";
    /// <summary>
    /// Push refuses a new map or list when this many are already open.
    /// </summary>
    const int MaxDepth = 1000;

    /// <summary>
    /// Core tries the core forms in this order: decimal integer, 0o octal, 0x hex, decimal or
    /// exponent number, infinity, NaN. Only the listed case spellings of inf and nan match.
    /// </summary>
    [GeneratedRegex(@"^[-+]?[0-9]+$")] private static partial Regex IntRegex();
    [GeneratedRegex(@"^0o[0-7]+$")] private static partial Regex OctRegex();
    [GeneratedRegex(@"^0x[0-9a-fA-F]+$")] private static partial Regex HexRegex();
    /// <summary>
    /// Matches .5, 5. and 5e3 as well as 5.0. IntRegex runs first, so 12 stays an integer.
    /// </summary>
    [GeneratedRegex(@"^[-+]?(\.[0-9]+|[0-9]+(\.[0-9]*)?)([eE][-+]?[0-9]+)?$")] private static partial Regex FloatRegex();
    [GeneratedRegex(@"^[-+]?\.(inf|Inf|INF)$")] private static partial Regex InfRegex();
    [GeneratedRegex(@"^\.(nan|NaN|NAN)$")] private static partial Regex NanRegex();
    // The words YAML 1.1 reads as booleans and null; the writer quotes them so that other
    // YAML 1.1 readers read them as text too.
    [GeneratedRegex(@"^(y|n|yes|no|on|off|true|false|null|~|<<|=)$", RegexOptions.IgnoreCase)]
    private static partial Regex OldWordRegex();
    // The number forms YAML 1.1 adds to its own: underscores inside a number, including
    // sexagesimal numbers such as 1_230:15, which YAML 1.2 reads as text.
    [GeneratedRegex(@"^[-+]?(0b[01_]+|0x[0-9a-fA-F_]+|0o?[0-7_]+|[0-9][0-9_,]*(\.[0-9_]*)?([eE][-+]?[0-9]+)?|\.[0-9_]+([eE][-+]?[0-9]+)?|[0-9][0-9_]*(:[0-5]?[0-9])+(\.[0-9_]*)?)$")]
    private static partial Regex OldNumberRegex();
    // A text that looks like a full date or date-and-time: YAML 1.1 readers take such a plain
    // scalar as a timestamp.
    [GeneratedRegex(@"^[0-9]{4}-[0-9]{1,2}-[0-9]{1,2}([Tt \t].*)?$")]
    private static partial Regex DateRegex();

    /// <summary>
    /// One open map or list in Read. It holds the node being filled, the anchor to register once
    /// the collection ends, and, for a map, the key that is waiting for its value.
    /// </summary>
    private sealed class Frame
    {
        public DataNode Node = null!;
        public string Anchor = "";
        /// <summary>
        /// HaveKey is true between a map key and its value, which makes Deliver alternate key and
        /// value. KeyIsMerge marks the waiting key as a plain, untagged &lt;&lt;.
        /// </summary>
        public bool HaveKey, KeyIsMerge;
        public string Key = "";
        public List<DataNode>? Merges; // merge keys merge where the map ends: an inline key wins
    }

    /// <summary>
    /// Builds the tree from parser events in one pass. It returns a null node for an empty stream,
    /// the document itself when there is one, or a list of all documents.
    /// </summary>
    public static DataNode Read(string text, Notes notes, Work work)
    {
        var docs = new List<DataNode>();
        var stack = new Stack<Frame>();
        var anchors = new Dictionary<string, DataNode>(StringComparer.Ordinal);
        // These counters and flags only feed the notes added after parsing.
        int comments = 0, aliases = 0, duplicates = 0;
        long parsed = 0;
        bool oddKeys = false, complexKeys = false, merged = false;
        var ignoredTags = new List<string>();
        // End of the last event read. It gives the location when YamlDotNet throws something other
        // than a YamlException.
        Mark at = default;
        try
        {
            // skipComments: false makes the parser return Comment events, so the lost comments can
            // be counted.
            var parser = new Parser(new Scanner(new StringReader(text), skipComments: false));
            while (parser.MoveNext())
            {
                // Calls work.Check once per 1024 events rather than on every event.
                if (++parsed % 1024 == 0) work.Check();
                var current = parser.Current!;
                at = current.End;
                switch (current)
                {
                    case Comment:
                        comments++;
                        break;

                    case Scalar s:
                    {
                        var v = Resolve(s, ignoredTags);
                        // A later anchor with the same name replaces the earlier one, so an alias
                        // takes the most recent definition before it.
                        if (!s.Anchor.IsEmpty) anchors[s.Anchor.Value] = v;
                        // oddKey flags plain keys that Core reads as something other than text,
                        // such as 10, true or null. mergeKey is set only for a plain, untagged <<,
                        // so a quoted "<<" stays an ordinary name.
                        Deliver(v, s.Value, oddKey: s.Style == ScalarStyle.Plain && v.Kind != DataKind.String,
                            mergeKey: s.Style == ScalarStyle.Plain && s.Value == "<<" && s.Tag.IsEmpty, current);
                        break;
                    }

                    case AnchorAlias a:
                        // The alias's target node itself is delivered. An alias of a scalar also
                        // supplies that scalar's source text in case it stands as a key.
                        if (!anchors.TryGetValue(a.Value.Value, out var target))
                            throw new InputException($"The alias *{a.Value.Value} points at an anchor (&{a.Value.Value}) that is not defined before it, or at the value it is inside.", (int)current.Start.Line, (int)current.Start.Column);
                        aliases++;
                        Deliver(target, target.IsScalar ? target.ScalarText : null,
                            oddKey: false, mergeKey: false, current);
                        break;

                    case MappingStart m:
                        Push(DataNode.Obj(), m.Anchor, m.Tag, expected: "map", current);
                        break;

                    case SequenceStart q:
                        Push(DataNode.Arr(), q.Anchor, q.Tag, expected: "seq", current);
                        break;

                    case MappingEnd or SequenceEnd:
                        // Collection anchors are registered only here, after the collection is
                        // complete. An alias inside the collection it names therefore finds no
                        // anchor and is refused.
                        var done = stack.Pop();
                        // Merges and duplicates are settled before the map reaches its parent, so
                        // an alias to it sees the final members.
                        if (done.Node.Kind == DataKind.Object) DedupeOrMerge(done);
                        if (done.Anchor.Length > 0) anchors[done.Anchor] = done.Node;
                        Deliver(done.Node, null, false, false, current);
                        break;
                }
            }
        }
        catch (YamlException e)
        {
            throw Friendly(e);
        }
        catch (Exception e) when (e is InvalidOperationException or ArgumentException
            or IndexOutOfRangeException or FormatException)
        {
            // YamlDotNet's own parser can stop several entries from the end on some bad inputs.
            throw new InputException("The YAML is not valid near here. A list or mapping in brackets is probably not closed, or the indentation is wrong.",
                (int)System.Math.Max(1, at.Line), (int)System.Math.Max(1, at.Column), e);
        }

        if (comments > 0) notes.Add(comments == 1 ? "1 comment in the YAML was lost." : $"{comments:N0} comments in the YAML were lost.");
        if (aliases > 0) notes.Add(aliases == 1
            ? "1 YAML alias (*name) was replaced by a copy of the value it points at."
            : $"{aliases:N0} YAML aliases (*name) were replaced by copies of the values they point at.");
        if (merged) notes.Add("YAML merge keys (<<) were applied: the merged names were copied in.");
        if (oddKeys) notes.Add("YAML names that are numbers, true, false or null were turned into text names.");
        if (complexKeys) notes.Add("A YAML name that is itself a list or a mapping was written as JSON text.");
        if (duplicates > 0) notes.Add(Converter.DuplicateNote(duplicates));
        // Tags are listed in their short !! form, each once, at most five, with ", ..." when there
        // are more.
        if (ignoredTags.Count > 0)
            notes.Add("YAML tags are not acted on and were ignored: " +
                string.Join(", ", ignoredTags.Distinct().Take(5)) + (ignoredTags.Distinct().Count() > 5 ? ", ..." : "") + ".");

        // A stream with no documents, such as empty text or only comments, reads as null.
        if (docs.Count == 0) return new DataNode { Kind = DataKind.Null };
        if (docs.Count == 1) return docs[0];
        // A stream of several documents becomes one document: XML, JSON, TOML and ASN.1 each
        // have only one root, so the commonest reading of several documents is a list of them.
        notes.Add($"The YAML holds {docs.Count} documents (separated by ---). They were put into one list.");
        var collection = DataNode.Arr();
        collection.Items.AddRange(docs);
        return collection;

        void Push(DataNode node, AnchorName anchor, TagName tag, string expected, ParsingEvent ev)
        {
            if (stack.Count >= MaxDepth)
                throw new InputException($"The data is nested more than {MaxDepth:N0} levels deep, which is more than this tool can handle.",
                    (int)ev.Start.Line, (int)ev.Start.Column);
            // A !!map on a map or !!seq on a list is expected and passes silently. Something like
            // !!set or a local !thing is recorded as ignored.
            if (!tag.IsEmpty && !tag.IsNonSpecific && tag.Value != TagPrefix + expected) ignoredTags.Add(Short(tag.Value));
            stack.Push(new Frame { Node = node, Anchor = anchor.IsEmpty ? "" : anchor.Value });
        }

        // A finished value, or the name of the next value in the map the current collection is.
        void Deliver(DataNode v, string? keyText, bool oddKey, bool mergeKey, ParsingEvent ev)
        {
            // With no collection open, the value is the root of a document.
            if (stack.Count == 0) { docs.Add(v); return; }
            var top = stack.Peek();
            if (top.Node.Kind == DataKind.Array)
            {
                top.Node.Items.Add(v);
            }
            else
            {
                // No key is waiting, so this value is the key of the next member.
                if (!top.HaveKey)
                {
                    top.HaveKey = true;
                    top.KeyIsMerge = mergeKey;
                    // A scalar key keeps its source text, so a key written 010 or 0x1F stays
                    // exactly that rather than becoming 10 or 31.
                    if (keyText != null)
                    {
                        top.Key = keyText;
                        if (oddKey) { oddKeys = true; return; }
                    }
                    else
                    {
                        // A map or list used as a key, written directly or through an alias,
                        // becomes its JSON text.
                        top.Key = DataNodeJson.Write(v, null);
                        complexKeys = true;
                    }
                    return;
                }
                // This is the value for the waiting key. The key is consumed here, so the next
                // delivery is a key again.
                top.HaveKey = false;
                // <<: *base and <<: [*a, *b] are merged. An empty list also passes All and adds
                // nothing. A << with a scalar or a mixed list stays an ordinary member named <<.
                if (top.KeyIsMerge && (v.Kind == DataKind.Object ||
                    (v.Kind == DataKind.Array && v.Items.All(i => i.Kind == DataKind.Object))))
                {
                    merged = true;
                    (top.Merges ??= new List<DataNode>()).AddRange(v.Kind == DataKind.Object ? [v] : v.Items);
                }
                else top.Node.Add(top.Key, v);
            }
            // Keys return above and add no Size. Each alias adds its target's whole Size again, so
            // ten aliases of a list of Size 1,000 add 10,000. The limit therefore stops expansion
            // while it happens.
            top.Node.Size += v.Size;
            if (top.Node.Size > MaxExpandedNodes)
                throw new InputException($"The aliases in this YAML expand to more than {MaxExpandedNodes:N0} values. It was refused, because files built like this are used to exhaust memory.",
                    (int)ev.Start.Line, (int)ev.Start.Column);
        }

        // A map has ended. Its merge keys (in the order written) come first, then its own keys:
        // a key written in the map keeps its place and wins, a key that comes only from a mapping
        // merged in is appended.
        void DedupeOrMerge(Frame f)
        {
            // Merged names come first, then the map's own names. For example, <<: {a: 1, b: 2}
            // with b: 3 and c: 4 gives a: 1, b: 3, c: 4, with b overwritten in place. A name
            // written twice in the map itself ends with its later value.
            if (f.Merges != null)
            {
                var members = new List<DataMember>();
                var index = new Dictionary<string, int>(StringComparer.Ordinal);
                // Among the merged sources, the first that has a name keeps it, so with <<: [*a,
                // *b] a wins over b.
                foreach (var source in f.Merges)
                    foreach (var m in source.Members)
                        if (index.TryAdd(m.Name, members.Count)) members.Add(new DataMember(m.Name, m.Value));
                foreach (var m in f.Node.Members)
                {
                    if (index.TryGetValue(m.Name, out var place)) members[place] = m;
                    else { index[m.Name] = members.Count; members.Add(m); }
                }
                f.Node.Members = members;
                return;
            }
            // A map without merge keys has its duplicate names removed by Converter.Dedupe, and
            // the count it returns goes into the note.
            duplicates += Converter.Dedupe(f.Node);
        }
    }

    /// <summary>
    /// For example, tag:yaml.org,2002:set becomes !!set. Local and other tags are returned
    /// unchanged.
    /// </summary>
    private static string Short(string tag) => tag.StartsWith(TagPrefix, StringComparison.Ordinal) ? "!!" + tag[TagPrefix.Length..] : tag;

    /// <summary>
    /// A core tag that fits its text, such as !!int 12, gives the typed value. One that does not,
    /// such as !!int abc, gives text and lists the tag. Core decides the kind, not the tag. Every
    /// other explicit tag gives text.
    /// </summary>
    private static DataNode Resolve(Scalar s, List<string> ignoredTags)
    {
        var v = s.Value;
        if (!s.Tag.IsEmpty && !s.Tag.IsNonSpecific)
        {
            switch (s.Tag.Value)
            {
                case "tag:yaml.org,2002:str":
                    return DataNode.Str(v);
                case "tag:yaml.org,2002:int" or "tag:yaml.org,2002:float" or "tag:yaml.org,2002:bool" or "tag:yaml.org,2002:null":
                    var typed = Core(v);
                    if (typed.Kind != DataKind.String) return typed;
                    ignoredTags.Add(Short(s.Tag.Value));
                    return DataNode.Str(v);
                default:
                    ignoredTags.Add(Short(s.Tag.Value));
                    return DataNode.Str(v);
            }
        }
        // An explicitly quoted scalar that carries no tag is always text.
        return s.Style == ScalarStyle.Plain && s.Tag.IsEmpty ? Core(v) : DataNode.Str(v);
    }

    /// <summary>
    /// YAML 1.2 core schema: what a plain scalar carries.
    /// </summary>
    internal static DataNode Core(string v)
    {
        switch (v)
        {
            // The empty string is null here, which also keeps v[0] below from running on empty
            // text.
            case "~" or "null" or "Null" or "NULL" or "":
                return new DataNode { Kind = DataKind.Null };
            case "true" or "True" or "TRUE":
                return DataNode.Bool(true);
            case "false" or "False" or "FALSE":
                return DataNode.Bool(false);
        }
        // Every number form starts with a digit, sign or dot, so any other text is returned as
        // text without trying the patterns.
        char c = v[0];
        if (!char.IsAsciiDigit(c) && c is not ('-' or '+' or '.')) return DataNode.Str(v);

        // For example, +007 becomes 7.
        if (IntRegex().IsMatch(v)) return DataNode.Num(TidyInt(v));
        if (OctRegex().IsMatch(v))
        {
            // Reads the digits after 0o into a BigInteger, so 0o17 gives 15 and long values cannot
            // overflow.
            var n = BigInteger.Zero;
            ReadOnlySpan<char> sp = v.AsSpan(2);
            for (int i = 0; i < sp.Length; i++) n = n * 8 + (sp[i] - '0');
            return DataNode.Num(n.ToString(CultureInfo.InvariantCulture));
        }
        // The leading 0 keeps BigInteger.Parse with AllowHexSpecifier from reading a top digit of
        // 8 or more as a sign. For example, 0xFF becomes 0FF, which is 255, not -1.
        if (HexRegex().IsMatch(v)) return DataNode.Num(BigInteger.Parse("0" + v[2..], NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture));
        // Number text stays decimal as written, apart from the trimming TidyFloat does.
        if (FloatRegex().IsMatch(v)) return DataNode.Num(TidyFloat(v));
        // Infinities and NaN are stored as inf, -inf and nan, and Write maps them back to .inf,
        // -.inf and .nan.
        if (InfRegex().IsMatch(v)) return DataNode.Num(v[0] == '-' ? "-inf" : "inf");
        if (NanRegex().IsMatch(v)) return DataNode.Num("nan");
        return DataNode.Str(v);
    }

    /// <summary>
    /// Drops a plus sign and leading zeros: +007 gives 7, 000 gives 0, and -0 stays -0.
    /// </summary>
    private static string TidyInt(string v)
    {
        bool neg = v[0] == '-';
        string d = v.TrimStart('+', '-').TrimStart('0');
        if (d.Length == 0) d = "0";
        return neg ? "-" + d : d;
    }

    /// <summary>
    /// Trims only leading zeros of the integer part and supplies a zero when it is missing. The
    /// fraction and exponent are kept as written: -007.50e+3 gives -7.50e+3, .5 gives 0.5, and 5.
    /// gives 5.
    /// </summary>
    private static string TidyFloat(string v)
    {
        bool neg = v[0] == '-';
        string body = v.TrimStart('+', '-'), exp = "";
        int e = body.IndexOfAny(['e', 'E']);
        string mant = e < 0 ? body : body[..e];
        if (e >= 0) exp = body[e..];
        int dot = mant.IndexOf('.');
        string ip = dot < 0 ? mant : mant[..dot];
        string fp = dot < 0 ? "" : mant[(dot + 1)..];
        ip = ip.TrimStart('0');
        if (ip.Length == 0) ip = "0";
        return (neg ? "-" : "") + ip + (fp.Length > 0 ? "." + fp : "") + exp;
    }

    /// <summary>
    /// Turns a YamlDotNet message into advice by looking for known phrases, and keeps YamlDotNet's
    /// own position for the location.
    /// </summary>
    private static InputException Friendly(YamlException e)
    {
        string m = e.Message;
        bool Has(string part) => m.Contains(part, StringComparison.OrdinalIgnoreCase);
        // Strips the position prefix YamlDotNet puts before its message, since the location is
        // passed separately.
        var at = System.Text.RegularExpressions.Regex.Match(m, @"^\(Line: \d+, Col: \d+, Idx: \d+\) - \(Line: \d+, Col: \d+, Idx: \d+\): ");
        if (at.Success) m = m[at.Length..];
        // The first phrase that matches decides, so the general anchor-and-alias check only
        // applies when no earlier one fits. Unknown messages fall through to Clean.
        string advice =
            Has("mapping values are not allowed") || Has("found invalid mapping")
                ? "A colon followed by a space starts a new name here, where one is not allowed. If the colon is part of the text, put the text in quotes."
            : Has("cannot start any token") || Has("invalid tab")
                ? "This character cannot start a value. Tabs cannot be used to indent YAML, and text starting with @ or ` must be in quotes."
            : Has("did not find expected key")
                ? "The layout is wrong here: a \"name: value\" line was expected. Check the indentation of this line against the lines above."
            : Has("did not find expected ',' or ']'")
                ? "A list in square brackets is not closed, or a comma is missing in it."
            : Has("did not find expected ',' or '}'")
                ? "A mapping in curly brackets is not closed, or a comma is missing in it."
            : Has("unexpected end of stream") || Has("unexpected end of the stream")
                ? "The YAML stops too soon: a quoted text or a bracket is never closed."
            : Has("did not find expected '-' indicator")
                ? "The layout is wrong here: a list item starting with \"- \" was expected. Check the indentation."
            : Has("did not find expected <document start>")
                ? "There is extra text after the end of the YAML value. Check the indentation, or start a new document with ---."
            : Has("unknown escape character")
                ? "A backslash escape inside double quotes is not valid. Use single quotes for text with backslashes, or write \\\\."
            : Has("block mapping") && Has("simple key")
                ? "A name is not followed by a colon, or runs over more than one line."
            : Has("anchor") && Has("alias")
                ? "An anchor (&name) or alias (*name) is not written correctly: its name is missing or has characters that are not allowed."
            : Clean(m);
        // Line and column are raised to at least 1.
        return new InputException(advice, (int)System.Math.Max(1, e.Start.Line), (int)System.Math.Max(1, e.Start.Column), e);
    }

    /// <summary>
    /// Capitalises the first letter and ends the message with a full stop. Empty text gets a
    /// general message.
    /// </summary>
    private static string Clean(string m)
    {
        m = m.Trim();
        if (m.Length == 0) return "The YAML is not valid.";
        m = char.ToUpperInvariant(m[0]) + m[1..];
        return m.EndsWith('.') ? m : m + ".";
    }

    // ------------------------------------------------------------- writing

    public static string Write(DataNode root, Notes notes, Work work)
    {
        // A \n newline here and in the emitter settings gives the same output on any platform.
        var w = new StringWriter(CultureInfo.InvariantCulture) { NewLine = "\n" };
        var emitter = new Emitter(w, new EmitterSettings(2, int.MaxValue, false, 1024, false, true, "\n", false));
        long count = 0;
        // These flags only feed the notes added after the document is written.
        bool dates = false, bareExponent = false;
        try
        {
            emitter.Emit(new StreamStart());
            emitter.Emit(new DocumentStart(null, null, isImplicit: true));
            Emit(root);
            emitter.Emit(new DocumentEnd(true));
            emitter.Emit(new StreamEnd());
        }
        catch (YamlException e)
        {
            // Writing has no source position, so line and column are 0.
            throw new InputException("This data could not be written as YAML: " + Clean(e.Message), 0, 0, e);
        }
        catch (InsufficientExecutionStackException)
        {
            // EnsureSufficientExecutionStack in Emit throws this when the recursion gets too deep.
            throw new InputException("The data is nested too deeply to be written as YAML.", 0, 0);
        }
        if (dates) notes.Add("Dates and times were written as plain YAML values. Some YAML readers take them as dates, others as text.");
        if (bareExponent) notes.Add("A number written with an exponent but no decimal point (such as 1e3) was kept as it is. YAML 1.2 readers take it as a number; older YAML 1.1 readers take it as text.");

        // For example, "a: 1\n...\n" becomes "a: 1\n": removing four characters drops "...\n" and
        // keeps the newline before it.
        string yaml = w.ToString();
        // YamlDotNet closes the document with "...", which is not wanted when the document
        // stands on its own.
        if (yaml.EndsWith("\n...\n", StringComparison.Ordinal)) yaml = yaml[..^4];
        return yaml;

        // Recursive, one call per node. Map names go out through ScalarOut before each value.
        void Emit(DataNode n)
        {
            // Throws InsufficientExecutionStackException before the stack runs out, and Write
            // turns it into an InputException.
            RuntimeHelpers.EnsureSufficientExecutionStack();
            // Calls work.Check once per 1024 nodes written.
            if (++count % 1024 == 0) work.Check();
            switch (n.Kind)
            {
                case DataKind.Object:
                    // An empty map or list uses flow style, so it is written as {} or [], because
                    // block style has no form for an empty collection.
                    emitter.Emit(new MappingStart(AnchorName.Empty, TagName.Empty, true, n.Members.Count == 0 ? MappingStyle.Flow : MappingStyle.Block));
                    // Names go through ScalarOut without bare, so a name such as true, 10 or
                    // 2024-01-01 is quoted.
                    foreach (var m in n.Members) { ScalarOut(m.Name, false); Emit(m.Value); }
                    emitter.Emit(new MappingEnd());
                    break;
                case DataKind.Array:
                    emitter.Emit(new SequenceStart(AnchorName.Empty, TagName.Empty, true, n.Items.Count == 0 ? SequenceStyle.Flow : SequenceStyle.Block));
                    foreach (var i in n.Items) Emit(i);
                    emitter.Emit(new SequenceEnd());
                    break;
                case DataKind.String:
                    // Dates are written plain, so readers that know timestamps can take them as
                    // dates.
                    if (n.IsDate) dates = true;
                    ScalarOut(n.Text, n.IsDate);
                    break;
                case DataKind.Number:
                    // Flags a number like 1e3, with an exponent and no point, but not 1.5e3 or the
                    // special values.
                    if (!bareExponent && !n.IsSpecialNumber && !n.Text.Contains('.') && n.Text.AsSpan().IndexOfAny('e', 'E') >= 0) bareExponent = true;
                    string scalar = n.Text switch { "inf" => ".inf", "-inf" => "-.inf", "nan" => ".nan", _ => n.Text };
                    PlainOut(scalar);
                    break;
                case DataKind.Bool:
                    // Booleans and numbers are written plain so that they read back as their kind,
                    // not as text.
                    PlainOut(n.Text);
                    break;
                default:
                    // Any other kind is written as null.
                    PlainOut("null");
                    break;
            }
        }

        void PlainOut(string v) => emitter.Emit(new YamlDotNet.Core.Events.Scalar(AnchorName.Empty, TagName.Empty, v, ScalarStyle.Plain, isPlainImplicit: true, isQuotedImplicit: false));

        void ScalarOut(string v, bool bare)
        {
            // A bare scalar is always plain. Text that MustQuote rejects is double quoted, and
            // ScalarStyle.Any lets the emitter choose, usually plain.
            var style = bare ? ScalarStyle.Plain : MustQuote(v) ? ScalarStyle.DoubleQuoted : ScalarStyle.Any;
            emitter.Emit(new YamlDotNet.Core.Events.Scalar(AnchorName.Empty, TagName.Empty, v, style, isPlainImplicit: true, isQuotedImplicit: true));
        }
    }

    /// <summary>Whether the text has to be quoted, so that YAML 1.1 and 1.2 readers both read it as text.</summary>
    internal static bool MustQuote(string v)
    {
        // The empty string reads as null when plain, so it is quoted.
        if (v.Length == 0) return true;
        var resolved = Core(v);
        if (resolved.Kind != DataKind.String) return true;                               // true, null, 10, 0o10, .inf
        if (OldWordRegex().IsMatch(v) || OldNumberRegex().IsMatch(v) || DateRegex().IsMatch(v)) return true;  // y, on, 070_230, 2024-01-01
        // Plain style cannot hold leading or trailing spaces, so such text is quoted.
        if (v[0] == ' ' || v[^1] == ' ') return true;
        // Scan by code point: a lone surrogate can only come from text, and it cannot be written
        // out as anything but a quoted scalar anyway.
        for (int i = 0; i < v.Length; i++)
        {
            char c = v[i];
            // A valid surrogate pair, such as an emoji, is skipped as one code point and needs no
            // quotes.
            if (char.IsHighSurrogate(c) && i + 1 < v.Length && char.IsLowSurrogate(v[i + 1])) { i++; continue; }
            // Control characters, DEL, NEL, the Unicode line and paragraph separators, the byte
            // order mark and lone surrogates all force double quotes, where they can be written as
            // escapes.
            if (c < 0x20 || c == 0x7f || c == 0x85 || c == 0x2028 || c == 0x2029 || c == 0xfeff || char.IsSurrogate(c)) return true;
        }
        return false;
    }
}
