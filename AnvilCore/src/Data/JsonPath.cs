using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Anvil.Core.Data;

/// <summary>What a JSONPath query found: the matched values as one JSON array, and each match with its path.</summary>
/// <param name="Text">The matched values as a JSON array, in the order they were found.</param>
/// <param name="Count">How many matches were kept.</param>
/// <param name="Truncated">True when there were more matches than the limit allowed.</param>
/// <param name="Matches">Each kept match with its normalized path, such as $['store']['book'][0].</param>
public sealed record JsonPathResult(string Text, int Count, bool Truncated, IReadOnlyList<JsonPathMatch> Matches);

/// <summary>JSONPath queries (RFC 9535) over a JSON document: PathParser reads the path, this evaluates it.</summary>
public static class JsonPath
{
    /// <summary>The values the path reaches in the document, at most max of them.</summary>
    public static JsonPathResult Query(string json, string path, JsonIndent indent = JsonIndent.Two, bool lenient = false, int max = 10000, Work? work = null)
    {
        var query = new PathParser(path).ParseWhole();
        work ??= Work.None;
        using var doc = JsonDoc.Load(json, lenient, work, out _);
        var root = new PathNode { El = doc.RootElement };
        var indentText = JsonText.IndentText(indent);
        var matches = new List<JsonPathMatch>();
        using var all = new MemoryStream();
        all.WriteByte((byte)'[');
        var truncated = false;
        foreach (var node in Nodes(query, root, root.El, work))
        {
            // The limit is tested only when one more match is found, so Truncated means a further
            // match really exists.
            if (matches.Count >= max)
            {
                truncated = true;
                break;
            }

            if (matches.Count > 0)
            {
                all.WriteByte((byte)',');
            }

            var raw = JsonMarshal.GetRawUtf8Value(node.El);
            all.Write(raw);
            matches.Add(new JsonPathMatch(node.Path(), Write(raw, indentText, lenient, work)));
        }

        all.WriteByte((byte)']');
        return new JsonPathResult(Write(all.GetBuffer().AsSpan(0, (int)all.Length), indentText, lenient, work), matches.Count, truncated, matches);
    }

    /// <summary>Reads the path alone; a path that cannot be read gives PathParser's InputException, with its column.</summary>
    public static void Check(string path) => new PathParser(path).ParseWhole();

    /// <summary>Appends ['name'] as a normalized path writes it (RFC 9535 2.7), so any name reads back as the same one member.</summary>
    internal static void AppendName(StringBuilder sb, string name)
    {
        sb.Append("['");
        foreach (var c in name)
        {
            switch (c)
            {
                case '\b': sb.Append("\\b"); break;
                case '\f': sb.Append("\\f"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                case '\'': sb.Append("\\'"); break;
                case '\\': sb.Append("\\\\"); break;
                case < ' ': sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture)); break;
                default: sb.Append(c); break;
            }
        }

        sb.Append("']");
    }

    /// <summary>The document's own text of one value, or of the array of all matches, written with the indent.
    /// It is read as leniently as the document was, since comments and trailing commas inside a value are part of its text.</summary>
    private static string Write(ReadOnlySpan<byte> json, string? indent, bool lenient, Work work)
    {
        using var input = new MemoryStream(json.ToArray(), false);
        using var output = new MemoryStream();
        JsonEngine.Run(input, Json.NewWriter(output, indent), lenient, defaultMaxDepth: 10000, work);
        return Encoding.UTF8.GetString(output.GetBuffer(), 0, (int)output.Length);
    }

    // ---------------------------------------------------------------------
    // Evaluation, as RFC 9535 section 2 defines it. Node lists are produced lazily, so a query
    // stops reading the document once enough matches are found.
    // ---------------------------------------------------------------------

    private static IEnumerable<PathNode> Nodes(PathQuery query, PathNode start, JsonElement root, Work work)
    {
        IEnumerable<PathNode> nodes = [start];
        foreach (var seg in query.Segments)
        {
            nodes = seg.Descendant
                ? nodes.SelectMany(n => Descendants(n, work)).SelectMany(d => Select(seg, d, root, work))
                : nodes.SelectMany(n => Select(seg, n, root, work));
        }

        return nodes;
    }

    /// <summary>The node and all below it, each before its children, children in document order.</summary>
    private static IEnumerable<PathNode> Descendants(PathNode node, Work work)
    {
        // An explicit stack replaces recursion, so deep input cannot overflow the call stack.
        var stack = new Stack<PathNode>();
        stack.Push(node);
        while (stack.Count > 0)
        {
            work.Check();
            var n = stack.Pop();
            yield return n;
            var kids = Children(n).ToList();
            for (var k = kids.Count - 1; k >= 0; k--)
            {
                stack.Push(kids[k]);
            }
        }
    }

    /// <summary>Members of an object or items of an array, in document order; nothing for a scalar.</summary>
    private static IEnumerable<PathNode> Children(PathNode n)
    {
        if (n.El.ValueKind == JsonValueKind.Object)
        {
            foreach (var p in n.El.EnumerateObject())
            {
                yield return new PathNode { El = p.Value, Parent = n, Name = JsonDoc.Name(p) };
            }
        }
        else if (n.El.ValueKind == JsonValueKind.Array)
        {
            var i = 0;
            foreach (var item in n.El.EnumerateArray())
            {
                yield return new PathNode { El = item, Parent = n, Index = i++ };
            }
        }
    }

    /// <summary>A segment's selectors applied one after another to one node.</summary>
    private static IEnumerable<PathNode> Select(PathSegment seg, PathNode n, JsonElement root, Work work)
    {
        foreach (var selector in seg.Selectors)
        {
            switch (selector)
            {
                case NameSelector s:
                    foreach (var c in Children(n))
                    {
                        if (c.Name == s.Name)
                        {
                            yield return c;
                        }
                    }

                    break;
                case WildSelector:
                    foreach (var c in Children(n))
                    {
                        yield return c;
                    }

                    break;
                case IndexSelector s when n.El.ValueKind == JsonValueKind.Array:
                    var length = n.El.GetArrayLength();
                    var i = s.Index < 0 ? length + s.Index : s.Index;
                    if (i >= 0 && i < length)
                    {
                        yield return new PathNode { El = n.El[(int)i], Parent = n, Index = (int)i };
                    }

                    break;
                case SliceSelector s when n.El.ValueKind == JsonValueKind.Array:
                    var items = Children(n).ToList();
                    foreach (var k in Slice(s, items.Count))
                    {
                        yield return items[k];
                    }

                    break;
                case FilterSelector s:
                    foreach (var c in Children(n))
                    {
                        if (Test(s.Test, c, root, work))
                        {
                            yield return c;
                        }
                    }

                    break;
            }
        }
    }

    /// <summary>The positions a slice picks, in the order it picks them (RFC 9535 2.3.4.2.2).</summary>
    private static IEnumerable<int> Slice(SliceSelector s, int length)
    {
        var step = s.Step ?? 1;
        if (step == 0)
        {
            yield break;
        }

        long Bound(long? i, long missing) => i is null ? missing : i < 0 ? length + i.Value : i.Value;
        if (step > 0)
        {
            var lower = Math.Clamp(Bound(s.Start, 0), 0, length);
            var upper = Math.Clamp(Bound(s.End, length), 0, length);
            for (var i = lower; i < upper; i += step)
            {
                yield return (int)i;
            }
        }
        else
        {
            var upper = Math.Clamp(Bound(s.Start, length - 1), -1, length - 1);
            var lower = Math.Clamp(Bound(s.End, -length - 1), -1, length - 1);
            for (var i = upper; lower < i; i += step)
            {
                yield return (int)i;
            }
        }
    }

    /// <summary>Whether the item at passes a filter's test.</summary>
    private static bool Test(PathExpr e, PathNode at, JsonElement root, Work work) => e switch
    {
        BoolExpr { IsOr: true } b => b.Parts.Exists(p => Test(p, at, root, work)),
        BoolExpr b => b.Parts.TrueForAll(p => Test(p, at, root, work)),
        NotExpr x => !Test(x.Inner, at, root, work),
        GroupExpr g => Test(g.Inner, at, root, work),
        // A path on its own tests that it reaches something.
        QueryExpr q => Nodes(q.Query, Start(q.Query, at, root), root, work).Any(),
        FuncExpr f => Matches(f, at, root, work),
        CompareExpr c => Compare(c.Op, Value(c.Left, at, root, work), Value(c.Right, at, root, work)),
        _ => false,
    };

    private static PathNode Start(PathQuery q, PathNode at, JsonElement root) => q.Relative ? at : new PathNode { El = root };

    /// <summary>The value of a literal, a singular path or a function; null stands for Nothing, as when a path reaches no value.</summary>
    private static PathValue? Value(PathExpr e, PathNode at, JsonElement root, Work work)
    {
        switch (e)
        {
            case LitExpr l:
                return l.Value;
            case QueryExpr q:
                return One(Nodes(q.Query, Start(q.Query, at, root), root, work));
            case FuncExpr { Name: "count" } f when f.Args[0] is QueryExpr q:
                return Count(Nodes(q.Query, Start(q.Query, at, root), root, work).Count());
            case FuncExpr { Name: "value" } f when f.Args[0] is QueryExpr q:
                return One(Nodes(q.Query, Start(q.Query, at, root), root, work));
            case FuncExpr { Name: "length" } f:
                var v = Value(f.Args[0], at, root, work);
                return v?.Kind switch
                {
                    JsonValueKind.String => Count(v.Text!.EnumerateRunes().Count()),
                    JsonValueKind.Array => Count(v.El.GetArrayLength()),
                    JsonValueKind.Object => Count(v.El.EnumerateObject().Count()),
                    _ => null,
                };
            default:
                return null;
        }
    }

    private static PathValue Count(int n) => PathValue.Number(n.ToString(CultureInfo.InvariantCulture));

    /// <summary>The value of the only node, or Nothing when there are none or more than one.</summary>
    private static PathValue? One(IEnumerable<PathNode> nodes)
    {
        var two = nodes.Take(2).ToList();
        return two.Count == 1 ? PathValue.Of(two[0].El) : null;
    }

    /// <summary>match (the whole text) and search (a part of it) with an I-Regexp (RFC 9485); false when either side is not a text or the pattern is not valid.</summary>
    private static bool Matches(FuncExpr f, PathNode at, JsonElement root, Work work)
    {
        if (Value(f.Args[0], at, root, work) is not { Kind: JsonValueKind.String } text
            || Value(f.Args[1], at, root, work) is not { Kind: JsonValueKind.String } pattern)
        {
            return false;
        }

        // An I-Regexp's . is any one character but a line break, a surrogate pair included. The
        // rest of its syntax means the same in .NET. The dot is left alone inside [] and after \.
        var sb = new StringBuilder(f.Name == "match" ? @"\A(?:" : "");
        var inClass = false;
        for (var k = 0; k < pattern.Text!.Length; k++)
        {
            var c = pattern.Text[k];
            if (c == '\\' && k + 1 < pattern.Text.Length)
            {
                sb.Append(c).Append(pattern.Text[++k]);
                continue;
            }

            inClass = c == '[' || (inClass && c != ']');
            sb.Append(c == '.' && !inClass ? @"(?:[^\n\r\uD800-\uDFFF]|[\uD800-\uDBFF][\uDC00-\uDFFF])" : c.ToString());
        }

        sb.Append(f.Name == "match" ? @")\z" : "");
        try
        {
            // Without backtracking the time stays linear in the text, whatever the pattern.
            return Regex.IsMatch(text.Text!, sb.ToString(), RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    /// <summary>A comparison as RFC 9535 2.3.5.2.2 defines it: Nothing equals only Nothing, and only numbers with numbers and texts with texts have an order.</summary>
    private static bool Compare(string op, PathValue? a, PathValue? b) => op switch
    {
        "==" => Equal(a, b),
        "!=" => !Equal(a, b),
        "<" => Less(a, b),
        "<=" => Less(a, b) || Equal(a, b),
        ">" => Less(b, a),
        _ => Less(b, a) || Equal(a, b),
    };

    private static bool Equal(PathValue? a, PathValue? b)
    {
        if (a is null || b is null)
        {
            return a is null && b is null;
        }

        return a.Kind == b.Kind && a.Kind switch
        {
            JsonValueKind.Number => Number(a) == Number(b),
            JsonValueKind.String => a.Text == b.Text,
            JsonValueKind.Array or JsonValueKind.Object => JsonElement.DeepEquals(a.El, b.El),
            _ => true,
        };
    }

    private static bool Less(PathValue? a, PathValue? b)
    {
        if (a is null || b is null || a.Kind != b.Kind)
        {
            return false;
        }

        if (a.Kind == JsonValueKind.Number)
        {
            return Number(a) < Number(b);
        }

        if (a.Kind != JsonValueKind.String)
        {
            return false;
        }

        // Texts are ordered by their Unicode code points, which UTF-16 order gets wrong past
        // U+D7FF.
        var x = a.Text!.EnumerateRunes();
        var y = b.Text!.EnumerateRunes();
        while (true)
        {
            bool more = x.MoveNext(), moreY = y.MoveNext();
            if (!more || !moreY)
            {
                return moreY && !more;
            }

            if (x.Current != y.Current)
            {
                return x.Current.Value < y.Current.Value;
            }
        }
    }

    private static double Number(PathValue v) => double.Parse(v.Text!, NumberStyles.Float, CultureInfo.InvariantCulture);
}
