using System.Globalization;
using System.Text;
using System.Text.Json;

namespace Anvil.Core.Data;

/// <summary>
/// A JSON document held as a navigable tree: the document is parsed once and nodes are materialised only as they are opened.
/// The elements borrow bytes from the underlying document, so the tree must stay alive while they are read.
/// Paths are written with the rules in JsonPath, so a path found by search names the same element later.
/// </summary>
public sealed class JsonTree : IDisposable
{
    private readonly JsonDocument _doc;

    public JsonTreeNode Root { get; }

    public JsonReport Report { get; }

    private JsonTree(JsonDocument doc, JsonReport report)
    {
        _doc = doc;
        Report = report;
        Root = new JsonTreeNode(null, null, -1, doc.RootElement);
    }

    /// <summary>Parses a small document held as text.</summary>
    public static JsonTree Parse(string text, bool lenient = false, Work? work = null)
        => new JsonTree(JsonDoc.Load(text, lenient, work, out JsonReport report), report);

    /// <summary>Reads a document from a stream. The stream is read in full before it is parsed.</summary>
    public static JsonTree Parse(Stream utf8, bool lenient = false, Work? work = null)
    {
        ArgumentNullException.ThrowIfNull(utf8);
        work ??= Work.None;
        using MemoryStream buf = new();
        // A 128 KiB chunk keeps each read small enough that a cancel between reads is noticed
        // soon, while the whole document still ends up in one buffer for the parser.
        byte[] chunk = new byte[128 * 1024];
        int n;
        while ((n = utf8.Read(chunk, 0, chunk.Length)) > 0)
        {
            work.Check();
            buf.Write(chunk, 0, n);
        }
        // ToArray copies the buffer, so the parsed document owns its bytes once the MemoryStream
        // is disposed at the end of this method.
        return new JsonTree(JsonDoc.Load(buf.ToArray(), lenient, work, out JsonReport report), report);
    }

    /// <summary>Resolves a route of child indexes from the root to the element it identifies.
    /// A route from an earlier tree over the same text resolves to the same element again.</summary>
    public JsonTreeNode NodeAt(IReadOnlyList<int> route)
    {
        ArgumentNullException.ThrowIfNull(route);
        JsonTreeNode node = Root;
        // Each step materialises the full Children list of that level, so a route into a wide
        // array builds every sibling along the way; an index out of range throws.
        for (int i = 0; i < route.Count; i++) node = node.Children[route[i]];
        return node;
    }

    /// <summary>Finds the elements whose key or value contains the text.
    /// Search returns where each match is; the matches are opened one at a time through NodeAt.
    /// At most maxHits matches are returned, and Truncated says whether there were more.</summary>
    public JsonTreeSearch Search(string text, bool matchCase = false, int maxHits = 1000, Work? work = null)
    {
        ArgumentNullException.ThrowIfNull(text);
        work ??= Work.None;
        List<JsonTreeHit> hits = [];
        // An empty search text would match every element, and a cap of zero or less allows
        // nothing, so both return no hits and are not marked truncated.
        if (text.Length == 0 || maxHits <= 0) return new JsonTreeSearch(hits, false);

        StringComparison comparison = matchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        JsonElement root = _doc.RootElement;
        List<Frame> stack = [];
        bool truncated = false;
        long visited = 0;
        if (IsContainer(root)) stack.Add(new Frame(root));
        else if (ScalarText(root).Contains(text, comparison)) hits.Add(new JsonTreeHit("$", [], false, true));
        while (stack.Count > 0)
        {
            Frame top = stack[^1];
            if (!top.Next()) { stack.RemoveAt(stack.Count - 1); continue; }
            // The cancel check runs once every 4096 elements (mask 0xFFF), which keeps the check
            // off the hot path of a large document.
            if (((++visited) & 0xFFF) == 0) work.Check();
            JsonElement child = top.Current;
            bool container = IsContainer(child);
            bool matchKey = top.Name != null && top.Name.Contains(text, comparison);
            bool matchValue = !container && ScalarText(child).Contains(text, comparison);
            if (matchKey || matchValue)
            {
                // The cap is tested only when another match is found, so Truncated means a further
                // match really exists, not just that the limit was reached.
                if (hits.Count >= maxHits) { truncated = true; break; }
                // The route has one index per open frame, so it always has the same depth as the
                // chain of containers above the match; NodeAt walks it back the same way.
                int[] route = new int[stack.Count];
                StringBuilder path = new StringBuilder("$");
                for (int i = 0; i < stack.Count; i++)
                {
                    route[i] = stack[i].Index;
                    if (stack[i].Name != null) JsonPath.AppendName(path, stack[i].Name!);
                    else path.Append('[').Append(stack[i].Index.ToString(CultureInfo.InvariantCulture)).Append(']');
                }
                hits.Add(new JsonTreeHit(path.ToString(), route, matchKey, matchValue));
            }
            // A container's own key is matched before it is pushed, so a matching object or array
            // is reported once for its name and then searched inside.
            if (container) stack.Add(new Frame(child));
        }
        return new JsonTreeSearch(hits, truncated);
    }

    private static bool IsContainer(JsonElement el) => el.ValueKind is JsonValueKind.Object or JsonValueKind.Array;

    private static string ScalarText(JsonElement el)
        => el.ValueKind == JsonValueKind.String ? JsonDoc.Text(el) : el.GetRawText();

    // One open container during the search; only the opened chain is alive at once.
    private sealed class Frame
    {
        private readonly bool _isObject;
        private JsonElement.ArrayEnumerator _items;
        private JsonElement.ObjectEnumerator _members;
        public string? Name;
        public JsonElement Current;
        /// <summary>
        /// Index starts at -1 so the first Next makes it 0, the same position NodeAt and Children
        /// use for the first child.
        /// </summary>
        public int Index = -1;

        public Frame(JsonElement el)
        {
            _isObject = el.ValueKind == JsonValueKind.Object;
            if (_isObject) _members = el.EnumerateObject();
            else _items = el.EnumerateArray();
        }

        public bool Next()
        {
            if (_isObject)
            {
                if (!_members.MoveNext()) return false;
                // Name is only set for objects; an array frame keeps it null, which tells the path
                // builder to write [index] instead of a name.
                Name = JsonDoc.Name(_members.Current);
                Current = _members.Current.Value;
            }
            else
            {
                if (!_items.MoveNext()) return false;
                Current = _items.Current;
            }
            Index++;
            return true;
        }
    }

    public void Dispose() => _doc.Dispose();
}

/// <summary>One element of a JsonTree. The root has no key and an index of -1.
/// A child's text is the document's own text of that element: no second model of numbers or strings is kept.</summary>
public sealed class JsonTreeNode
{
    private const int PreviewLength = 100;

    private readonly JsonElement _el;
    private IReadOnlyList<JsonTreeNode>? _children;
    private int _childCount = -1;

    internal JsonTreeNode(JsonTreeNode? parent, string? key, int index, JsonElement el)
    {
        Parent = parent;
        Key = key;
        Index = index;
        _el = el;
        Kind = JsonDoc.Kind(el);
    }

    /// <summary>The element this one sits in, or null at the root.</summary>
    public JsonTreeNode? Parent { get; }

    /// <summary>The member name, or null when the parent is an array or this is the root.</summary>
    public string? Key { get; }

    /// <summary>The position in the parent array, or -1 when the parent is an object or this is the root.</summary>
    public int Index { get; }

    public JsonKind Kind { get; }

    public bool IsContainer => Kind is JsonKind.Object or JsonKind.Array;

    /// <summary>How many places Children has, without materialising it.</summary>
    public int ChildCount
    {
        get
        {
            if (_childCount >= 0) return _childCount;
            // The count is cached after the first read; an object has no stored length, so its
            // members are counted once by enumeration.
            if (Kind == JsonKind.Array) _childCount = _el.GetArrayLength();
            else if (Kind == JsonKind.Object)
            {
                int n = 0;
                foreach (JsonProperty _ in _el.EnumerateObject()) n++;
                _childCount = n;
            }
            else _childCount = 0;
            return _childCount;
        }
    }

    /// <summary>The element as one line of text for a tree column: keys and counts for a container, the value for a scalar.</summary>
    public string Preview
    {
        get
        {
            if (Kind == JsonKind.Object) return ChildCount == 1 ? "1 key" : ChildCount.ToString("N0", CultureInfo.InvariantCulture) + " keys";
            if (Kind == JsonKind.Array) return ChildCount == 1 ? "1 item" : ChildCount.ToString("N0", CultureInfo.InvariantCulture) + " items";
            string raw = _el.GetRawText();
            if (raw.Length <= PreviewLength) return raw;
            int cut = PreviewLength;
            // Cutting at 100 chars could split a surrogate pair; backing off one char keeps the
            // preview from ending in half a character.
            if (char.IsHighSurrogate(raw[cut - 1])) cut--;
            return raw.Substring(0, cut) + "...";
        }
    }

    /// <summary>The value's own text: the string itself, the number as written, true, false, or null,
    /// and an empty text for a container.</summary>
    public string Value
        => Kind switch
        {
            JsonKind.Object => "",
            JsonKind.Array => "",
            JsonKind.String => JsonDoc.Text(_el),
            _ => _el.GetRawText(),
        };

    /// <summary>The path to this element within the document, in the syntax JsonPath queries use,
    /// so a dotted name appears as ['key'] instead of being read as two levels.</summary>
    public string Path
    {
        get
        {
            Stack<JsonTreeNode> route = new();
            // The root has no parent and is never pushed, so the path of the root itself is just
            // "$".
            for (JsonTreeNode node = this; node.Parent != null; node = node.Parent) route.Push(node);
            StringBuilder result = new("$");
            foreach (JsonTreeNode step in route)
            {
                if (step.Key != null) JsonPath.AppendName(result, step.Key);
                else result.Append('[').Append(step.Index.ToString(CultureInfo.InvariantCulture)).Append(']');
            }
            return result.ToString();
        }
    }

    public IReadOnlyList<JsonTreeNode> Children => _children ??= Make(0, int.MaxValue);

    /// <summary>Children from start (in document order) up to count of them, so a tree in the UI
    /// can page through one expanded branch instead of materialising all of it.</summary>
    public IReadOnlyList<JsonTreeNode> GetChildren(int start, int count)
    {
        if (start < 0) throw new ArgumentOutOfRangeException(nameof(start));
        if (count < 0) throw new ArgumentOutOfRangeException(nameof(count));
        return Make(start, count);
    }

    private List<JsonTreeNode> Make(int start, int count)
    {
        List<JsonTreeNode> nodes = [];
        int index = 0;
        // The sum is taken as long so that start plus int.MaxValue, as Children passes, cannot
        // overflow into a negative stop.
        long stop = (long)start + count;
        if (Kind == JsonKind.Array)
        {
            foreach (JsonElement item in _el.EnumerateArray())
            {
                if (index >= stop) break;
                // Skipped children before start are still enumerated, so paging deep into a large
                // container costs time in proportion to start.
                if (index >= start) nodes.Add(new JsonTreeNode(this, null, index, item));
                index++;
            }
        }
        else if (Kind == JsonKind.Object)
        {
            foreach (JsonProperty prop in _el.EnumerateObject())
            {
                if (index >= stop) break;
                if (index >= start) nodes.Add(new JsonTreeNode(this, JsonDoc.Name(prop), -1, prop.Value));
                index++;
            }
        }
        return nodes;
    }

    /// <summary>This element alone as JSON text, formatted with the given indent.</summary>
    public string ToJson(JsonIndent indent = JsonIndent.Two) => JsonDoc.Format(_el, JsonText.IndentText(indent));
}

/// <summary>The occurrences a JsonTree search found, each a route the tree resolves back to its element.</summary>
public sealed class JsonTreeSearch
{
    /// <summary>The matches in document order (depth-first, in the order the file lists children).</summary>
    public IReadOnlyList<JsonTreeHit> Hits { get; }

    /// <summary>True when the document has more matches than were collected: the first Hits are not all of them,
    /// and the total cannot be known without reading the rest of a document this is built to stop short on.</summary>
    public bool Truncated { get; }

    public JsonTreeSearch(IReadOnlyList<JsonTreeHit> hits, bool truncated)
    {
        Hits = hits;
        Truncated = truncated;
    }
}

/// <summary>An occurrence: the path to it and the route of child indexes that reaches it from the root.
/// The route is what is kept with the occurrence and handed back to NodeAt for the occurrence to be opened.</summary>
public sealed class JsonTreeHit
{
    public string Path { get; }

    /// <summary>The child index at each step from the root down to the occurrence, empty for the root itself.</summary>
    public IReadOnlyList<int> Route { get; }

    /// <summary>True when the occurrence is in the member name.</summary>
    public bool MatchKey { get; }

    /// <summary>True when the occurrence is the value's own text, its string or its number and so on.</summary>
    public bool MatchValue { get; }

    public JsonTreeHit(string path, IReadOnlyList<int> route, bool matchKey, bool matchValue)
    {
        Path = path;
        Route = route;
        MatchKey = matchKey;
        MatchValue = matchValue;
    }
}
