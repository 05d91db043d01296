/*
 * Converts between XML text and DataNode trees in both directions, and records in a Notes object
 * each kind of information the conversion could not keep. Read walks an XmlReader with a recursive
 * local function that turns each element into null, a string or an object, and gathers repeated
 * child names into lists. Read and Write both set flags during the walk and turn them into notes
 * only after the walk succeeds. Write recurses over a DataNode into a StringBuilder, with a stack
 * of the namespace prefixes declared by open elements so names are checked against their
 * ancestors. Both call work.Check once every 1024 nodes and turn stack exhaustion into an
 * InputException.
 */
using System.Text;
using System.Xml;

namespace Anvil.Core.Data;

/// <summary>
/// Reads and writes the XML data format. An element becomes an object. An attribute becomes a
/// member whose name carries "@" in front. Mixed content goes in a "#text" member. Text and
/// attribute values all read back as text, because the format does not say otherwise.
/// </summary>
internal static class XmlData
{
    public static DataNode Read(string text, Notes notes, Work work)
    {
        // These counters and flags are captured by the local Element function and the top-level
        // loop alike, so nested calls all add to the same totals.
        int comments = 0, instructions = 0;
        long nodes = 0;
        bool mixed = false, regrouped = false, cdata = false;

        // Called with the reader on a start tag; returns once that element's end tag has been
        // read. <a/> gives null, <a>hi</a> gives "hi", and anything with attributes or children
        // gives an object.
        DataNode Element(XmlReader r)
        {
            // Throws InsufficientExecutionStackException before deep recursion can overflow the
            // real stack; the catch below turns it into an InputException.
            System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
            // The mask is zero when the count is a multiple of 1024 (1024, 2048, ...), so
            // cancellation or limits are checked without paying for it on every node.
            if ((++nodes & 1023) == 0) work.Check();
            // Depth is 0 at the root element, so an element at depth 1000, the 1001st level, is
            // refused.
            if (r.Depth >= 1000)
                throw new InputException(
                    $"The data is nested more than {1000:N0} levels deep, which is more than this tool can handle.",
                    ((IXmlLineInfo)r).LineNumber, ((IXmlLineInfo)r).LinePosition);

            // Captured while the reader is still on the element, before moving through its
            // attributes.
            bool empty = r.IsEmptyElement;
            DataNode? attributes = null;
            if (r.HasAttributes)
            {
                attributes = DataNode.Obj();
                while (r.MoveToNextAttribute())
                    attributes.Add("@" + r.Name, DataNode.Str(r.Value));
                // Returns the reader to the element so the next Read moves into its content rather
                // than continuing from an attribute.
                r.MoveToElement();
            }
            // Only a self-closing tag ends here: <a/> gives null and <a x="1"/> gives {"@x":"1"},
            // while <a></a> goes through the loop and gives "".
            if (empty) return attributes ?? new DataNode { Kind = DataKind.Null };

            StringBuilder? text = null;
            // Whitespace is buffered but does not set hadText, so indentation between child
            // elements is not counted as mixed content.
            bool hadText = false, hadChild = false;
            Dictionary<string, int>? seen = null;
            string? previous = null;

            while (r.Read())
            {
                switch (r.NodeType)
                {
                    case XmlNodeType.EndElement:
                        // With no child, all buffered text including whitespace is kept untrimmed:
                        // <a>  </a> gives "  ".
                        if (!hadChild)
                        {
                            string t = (text?.ToString()) ?? "";
                            // With attributes, an empty text is left out instead of being stored
                            // as an empty "#text".
                            if (attributes == null) return DataNode.Str(t);
                            if (t.Length > 0) attributes.Add("#text", DataNode.Str(t));
                            return attributes;
                        }
                        if (hadText)
                        {
                            mixed = true;
                            // attributes is non-null here because the first child element created
                            // it. The text joins every piece from between the children, so it is
                            // trimmed to drop the indentation around them.
                            attributes!.Add("#text", DataNode.Str(text!.ToString().Trim()));
                        }
                        // Only whitespace was seen between the children, so it is dropped.
                        return attributes!;

                    case XmlNodeType.Element:
                        hadChild = true;
                        attributes ??= DataNode.Obj();
                        // Maps each child name to its member's index, so a later element with the
                        // same name can find that member. Ordinal comparison makes the names
                        // case-sensitive.
                        seen ??= new Dictionary<string, int>(StringComparer.Ordinal);
                        // Read before recursing, because the recursive call moves the reader past
                        // this element.
                        string name = r.Name;
                        DataNode child = Element(r);
                        if (seen.TryGetValue(name, out int i))
                        {
                            // A group of elements with the same name becomes one member holding a list.
                            DataNode existing = attributes.Members[i].Value;
                            // Element never returns a list, so a non-list value here means this is
                            // the name's second occurrence and the single value becomes the first
                            // item.
                            if (existing.Kind != DataKind.Array)
                            {
                                DataNode list = DataNode.Arr();
                                list.Items.Add(existing);
                                attributes.Members[i] = new DataMember(name, list);
                                existing = list;
                            }
                            existing.Items.Add(child);
                            // For <r><a/><b/><a/></r>, previous is "b" when the second a arrives,
                            // so a becomes [null, null] ahead of b and the order change is
                            // flagged; <a/><a/> next to each other is not.
                            if (previous != name) regrouped = true;
                        }
                        else
                        {
                            seen[name] = attributes.Members.Count;
                            attributes.Add(name, child);
                        }
                        previous = name;
                        break;

                    case XmlNodeType.Text:
                        hadText = true;
                        (text ??= new StringBuilder()).Append(r.Value);
                        break;

                    case XmlNodeType.CDATA:
                        // CDATA content is appended just like text, so its boundaries are lost.
                        cdata = true;
                        hadText = true;
                        (text ??= new StringBuilder()).Append(r.Value);
                        break;

                    case XmlNodeType.Whitespace or XmlNodeType.SignificantWhitespace:
                        (text ??= new StringBuilder()).Append(r.Value);
                        break;

                    case XmlNodeType.Comment:
                        comments++;
                        break;

                    case XmlNodeType.ProcessingInstruction:
                        instructions++;
                        break;
                }
            }
            return attributes ?? DataNode.Str("");
        }

        bool doctype = false;
        DataNode? root = null;
        try
        {
            using XmlReader r = Xml.Open(text, ignoreWhitespace: false);
            while (r.Read())
                switch (r.NodeType)
                {
                    // The result always has one member named after the root element: <r>x</r>
                    // gives {"r":"x"}.
                    case XmlNodeType.Element:
                        string name = r.Name;
                        root = DataNode.Obj();
                        root.Add(name, Element(r));
                        break;

                    case XmlNodeType.Comment:
                        comments++;
                        break;

                    case XmlNodeType.ProcessingInstruction:
                        instructions++;
                        break;

                    case XmlNodeType.DocumentType:
                        doctype = true;
                        break;
                }
        }
        catch (XmlException e)
        {
            // Turns the parser's error into the exception the caller receives.
            throw Xml.Friendly(e);
        }
        catch (InsufficientExecutionStackException)
        {
            // No position is given because the stack ran out inside recursion.
            throw new InputException("The XML is nested too deeply to be converted.", 0, 0);
        }

        // Notes are added only after a successful parse, and each kind of loss at most once,
        // however often it occurred.
        if (comments > 0)
            notes.Add(comments == 1 ? "1 comment in the XML was lost." : $"{comments:N0} comments in the XML were lost.");
        if (instructions > 0)
            notes.Add("Processing instructions (<?...?>) in the XML were lost.");
        if (doctype)
            notes.Add("The DOCTYPE was not processed and was lost.");
        if (cdata)
            notes.Add("CDATA sections were read as ordinary text.");
        if (mixed)
            notes.Add("An element mixes text with child elements. Its pieces of text were joined under \"#text\", so their places between the child elements are lost.");
        if (regrouped)
            notes.Add("Elements with the same name that were not next to each other were gathered into one list, so their order among the other elements changed.");

        // An input with no element leaves root null.
        return root ?? throw new InputException("There is no XML here: the input is empty or has no element.", 1, 1);
    }

    public static string Write(DataNode root, string? indent, string rootName, bool declaration, Notes notes, Work work)
    {
        // Separates child element names from attribute keys and "#text"; used to decide whether a
        // single-member root already names its element.
        static bool IsElementName(string n) => n.Length > 0 && n[0] != '@' && n != "#text";

        var sb = new StringBuilder();
        // The newline after the declaration is written only when indenting, so compact output
        // stays on one line.
        if (declaration) sb.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?>").Append(indent != null ? "\n" : "");
        long count = 0;
        bool typed = false, emptyLists = false, oneItemLists = false, nestedLists = false,
             badNames = false, badChars = false, emptyObjects = false, oddAttributes = false;
        // The prefixes a name may use, by the elements that are open. A prefix is invalid once its
        // element has ended, so a name is checked against the elements that enclose it.
        var declared = new Stack<HashSet<string>>();

        // A null indent means compact output: no newlines at all.
        void Line(int depth)
        {
            if (indent == null) return;
            sb.Append('\n');
            for (int i = 0; i < depth; i++) sb.Append(indent);
        }

        string Clean(string s)
        {
            StringBuilder? b = null;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (char.IsHighSurrogate(c) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1]))
                {
                    b?.Append(c).Append(s[i + 1]);
                    i++;
                }
                else if (char.IsSurrogate(c) || !XmlConvert.IsXmlChar(c))
                {
                    (b ??= new StringBuilder(s, 0, i, s.Length)).Append('�');
                    badChars = true;
                }
                else b?.Append(c);
            }
            return b?.ToString() ?? s;
        }

        string Scalar(DataNode v)
        {
            // Any scalar that is not a string (number, true, false) sets typed, since it will read
            // back as text.
            if (v.Kind != DataKind.String) typed = true;
            return Clean(v.ScalarText);
        }

        string SafeName(string n)
        {
            if (IsValidName(n, declared)) return n;
            badNames = true;
            // EncodeLocalName writes disallowed characters as _xHHHH_, so "a b" becomes
            // "a_x0020_b". An empty name encodes to nothing, hence the "_" fallback.
            string encoded = XmlConvert.EncodeLocalName(n);
            return encoded.Length > 0 ? encoded : "_";
        }

        void Element(string rawName, DataNode v, int depth)
        {
            System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
            if ((++count & 1023) == 0) work.Check();
            // A list cannot be written as one element, so it becomes an object whose "item" member
            // is that list, giving one <item> per entry.
            if (v.Kind == DataKind.Array)
            {
                nestedLists = true;
                DataNode wrap = DataNode.Obj();
                wrap.Add("item", v);
                v = wrap;
            }

            // This element's own xmlns: declarations are pushed before its name is checked,
            // because an element may use a prefix it declares itself. Each return below pops them,
            // keeping the stack in step with the open elements.
            var here = new HashSet<string>(StringComparer.Ordinal);
            if (v.Kind == DataKind.Object)
                foreach (DataMember m in v.Members)
                    if (m.Name.StartsWith("@xmlns:", StringComparison.Ordinal) && m.Value.IsScalar)
                        here.Add(m.Name[7..]);
            declared.Push(here);

            string name = SafeName(rawName);
            sb.Append('<').Append(name);

            if (v.IsScalar)
            {
                if (v.Kind == DataKind.Null) sb.Append("/>");
                else sb.Append('>').Append(Xml.EscapeText(Scalar(v)).Replace("\r", "&#13;")).Append("</").Append(name).Append('>');
                declared.Pop();
                return;
            }

            DataNode? text = null;
            bool hasElements = false;
            foreach (DataMember m in v.Members)
            {
                // A bare "@" is not an attribute key; it goes through as an element name and is
                // encoded.
                bool attr = m.Name.Length > 1 && m.Name[0] == '@';
                if (attr && m.Value.IsScalar)
                {
                    string an = m.Name[1..];
                    // An attribute named "xmlns" or starting with "xmlns:" is a namespace
                    // declaration and needs no declared prefix. Any other attribute name is
                    // checked like an element name.
                    bool isDecl = an == "xmlns" || an.StartsWith("xmlns:", StringComparison.Ordinal);
                    // A well-formed namespace declaration is written as-is, skipping the prefix
                    // lookup that "xmlns" itself would fail.
                    sb.Append(' ').Append(isDecl && IsValidName(an, null) ? an : SafeName(an))
                      .Append("=\"").Append(Xml.EscapeAttribute(Scalar(m.Value))).Append('"');
                    continue;
                }
                if (attr) oddAttributes = true;
                // A "#text" member whose value is not a scalar is not text and is written as a
                // child element instead.
                if (m.Name == "#text" && m.Value.IsScalar) { text = m.Value; continue; }
                hasElements = true;
            }
            // An empty object ends up self-closing, the same output as null.
            if (v.Members.Count == 0) emptyObjects = true;

            if (text == null && !hasElements)
            {
                sb.Append("/>");
                declared.Pop();
                return;
            }

            sb.Append('>');
            // Text goes before every child element, which is where Read puts its joined "#text"
            // back.
            if (text != null) sb.Append(Xml.EscapeText(Scalar(text)).Replace("\r", "&#13;"));
            if (hasElements)
            {
                foreach (DataMember m in v.Members)
                {
                    bool attr = m.Name.Length > 1 && m.Name[0] == '@';
                    if (attr && m.Value.IsScalar) continue;
                    if (m.Name == "#text" && m.Value.IsScalar) continue;
                    // An "@" member that could not be an attribute is written as a child element
                    // under its name without the "@".
                    string child = attr ? m.Name[1..] : m.Name;
                    if (m.Value.Kind == DataKind.Array)
                    {
                        // An empty list writes no element at all, so its member disappears from
                        // the output.
                        if (m.Value.Items.Count == 0) emptyLists = true;
                        if (m.Value.Items.Count == 1) oneItemLists = true;
                        foreach (DataNode item in m.Value.Items)
                        {
                            Line(depth + 1);
                            Element(child, item, depth + 1);
                        }
                    }
                    else
                    {
                        Line(depth + 1);
                        Element(child, m.Value, depth + 1);
                    }
                }
                // The closing tag goes on its own line only when there were child elements.
                Line(depth);
            }
            sb.Append("</").Append(name).Append('>');
            declared.Pop();
        }

        string rootElementName;
        DataNode rootValue;
        // An object with one member that is an object or a scalar is a whole document already,
        // and wrapping it again would make every element one level deeper on every run.
        if (root.Kind == DataKind.Object && root.Members.Count == 1
            && root.Members[0].Value.Kind != DataKind.Array && IsElementName(root.Members[0].Name))
        {
            // For example, {"doc":{"a":1}} is written as <doc><a>1</a></doc> with no extra root.
            rootElementName = root.Members[0].Name;
            rootValue = root.Members[0].Value;
        }
        else
        {
            // Checked with no declarations, so any well-formed prefix is accepted for the root.
            if (!IsValidName(rootName, null)) throw new ArgumentException("The root element name is not a valid XML name.", nameof(rootName));
            rootElementName = rootName;
            rootValue = root;
            notes.Add("XML needs exactly one top element. The data was wrapped in <" + rootName + ">.");
            // A top-level list must keep its own element. Wrapping it as "item" would make it read
            // back as an object with one member, which is a change of value, not of format.
            if (root.Kind == DataKind.Array)
            {
                rootValue = DataNode.Obj();
                rootValue.Add("item", root);
            }
        }

        try { Element(rootElementName, rootValue, 0); }
        catch (InsufficientExecutionStackException) { throw new InputException("The data is nested too deeply to be written as XML.", 0, 0); }

        if (typed)
            notes.Add("XML has no types: numbers, true, false and null were written as text, so reading the XML back gives text.");
        if (emptyLists)
            notes.Add("An empty list has no XML form and was left out.");
        if (oneItemLists)
            notes.Add("A list with one item looks the same in XML as a single value, so reading the XML back will not give a list.");
        if (nestedLists)
            notes.Add("A list directly inside a list has no XML form. Its items were wrapped in <item> elements.");
        if (emptyObjects)
            notes.Add("An empty object looks the same in XML as null (an empty element).");
        if (badNames)
            notes.Add("Some names are not valid XML names (spaces, a leading digit, an undeclared prefix). The characters XML does not allow were encoded as _xHHHH_.");
        if (badChars)
            notes.Add("Some characters cannot appear in XML (control characters, broken surrogate pairs). They were replaced by �.");
        if (oddAttributes)
            notes.Add("A name starting with @ whose value is a list or an object cannot be an attribute. It was written as an element.");
        return sb.ToString();
    }

    // Whether a name is a valid XML name whose prefix, if it has one, is declared in an
    // enclosing element. With no declarations given, any well-formed prefix is accepted.
    private static bool IsValidName(string name, Stack<HashSet<string>>? declared)
    {
        // "p:x" splits into prefix "p" and local "x". In "a:b:c" the local part "b:c" holds a
        // colon, so the NCName check rejects it.
        if (name.Length == 0) return false;
        int colon = name.IndexOf(':');
        string? prefix = colon < 0 ? null : name[..colon];
        string local = colon < 0 ? name : name[(colon + 1)..];
        if (!IsNcName(local)) return false;
        if (colon < 0) return true;
        if (!IsNcName(prefix!)) return false;
        // The "xml" prefix is always bound by the namespaces rules and needs no declaration.
        if (declared == null || prefix == "xml") return true;
        // Only an element that is an ancestor has its namespace in scope where a descendant is
        // written. A sibling that declared the prefix before this element does not count.
        foreach (var level in declared)
            if (level.Contains(prefix)) return true;
        return false;
    }

    // An NCName is a name without a colon, which prefixes and attribute keys need to be.
    private static bool IsNcName(string s)
    {
        if (s.Length == 0) return false;
        // VerifyNCName reports failure by throwing, so the exception is the false answer.
        try { XmlConvert.VerifyNCName(s); return true; }
        catch (XmlException) { return false; }
    }
}

/// <summary>Notices about things a format could not keep.</summary>
internal sealed class Notes
{
    private readonly List<string> _list = new();
    /// <summary>
    /// Adding the same text again is ignored, so a note appears once, in the order it was first
    /// added.
    /// </summary>
    private readonly HashSet<string> _seen = new();
    public IReadOnlyList<string> List => _list;
    public void Add(string note) { if (_seen.Add(note)) _list.Add(note); }
}
