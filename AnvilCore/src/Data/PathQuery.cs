using System.Text.Json;

namespace Anvil.Core.Data;

/// <summary>A path as PathParser reads it: $ or @, then its segments.</summary>
internal sealed class PathQuery
{
    /// <summary>True for a path inside a filter that starts at @, the item being tested; false for $.</summary>
    public bool Relative { get; set; }

    public List<PathSegment> Segments { get; } = [];

    /// <summary>True when the path reaches one value at most: names and positions only, no .., *, slices or filters.</summary>
    public bool Singular => Segments.TrueForAll(s => !s.Descendant && s.Selectors is [NameSelector or IndexSelector]);
}

/// <summary>One step of a path: .name, .*, [...] or the same after .., which applies it at every depth.</summary>
internal sealed class PathSegment
{
    public bool Descendant { get; set; }

    public List<PathSelector> Selectors { get; } = [];
}

/// <summary>One choice inside a segment.</summary>
internal abstract class PathSelector
{
}

internal sealed class NameSelector : PathSelector
{
    public string Name { get; set; } = "";
}

internal sealed class WildSelector : PathSelector
{
}

/// <summary>A position in a list; a negative one counts from the end.</summary>
internal sealed class IndexSelector : PathSelector
{
    public long Index { get; set; }
}

/// <summary>start:end:step, each part left null when it is not written.</summary>
internal sealed class SliceSelector : PathSelector
{
    public long? Start { get; set; }

    public long? End { get; set; }

    public long? Step { get; set; }
}

internal sealed class FilterSelector : PathSelector
{
    public PathExpr Test { get; set; } = null!;
}

/// <summary>The three kinds of result RFC 9535 gives an expression in a filter.</summary>
internal enum ExprType
{
    Value,
    Logical,
    Nodes,
}

/// <summary>A part of a filter, with the position in the path where it starts.</summary>
internal abstract class PathExpr
{
    public int Pos { get; set; }

    public virtual ExprType Type => ExprType.Logical;
}

/// <summary>A text, a number, true, false or null written in the filter.</summary>
internal sealed class LitExpr : PathExpr
{
    public PathValue Value { get; set; } = PathValue.Null;

    public override ExprType Type => ExprType.Value;
}

internal sealed class QueryExpr : PathExpr
{
    public PathQuery Query { get; set; } = null!;

    public override ExprType Type => ExprType.Nodes;
}

internal sealed class FuncExpr : PathExpr
{
    public string Name { get; set; } = "";

    public List<PathExpr> Args { get; } = [];

    /// <summary>match and search say yes or no; length, count and value give a value.</summary>
    public override ExprType Type => Name is "match" or "search" ? ExprType.Logical : ExprType.Value;
}

/// <summary>Parts joined by &amp;&amp;, or by || when IsOr is set.</summary>
internal sealed class BoolExpr : PathExpr
{
    public bool IsOr { get; set; }

    public List<PathExpr> Parts { get; } = [];
}

internal sealed class NotExpr : PathExpr
{
    public PathExpr Inner { get; set; } = null!;
}

/// <summary>A test in round brackets.</summary>
internal sealed class GroupExpr : PathExpr
{
    public PathExpr Inner { get; set; } = null!;
}

/// <summary>Left Op Right, where Op is ==, !=, &lt;, &lt;=, &gt; or &gt;=.</summary>
internal sealed class CompareExpr : PathExpr
{
    public string Op { get; set; } = "==";

    public PathExpr Left { get; set; } = null!;

    public PathExpr Right { get; set; } = null!;
}

/// <summary>A JSON value a filter compares: a literal of the path, or a value of the document.</summary>
internal sealed class PathValue
{
    public static readonly PathValue Null = new(JsonValueKind.Null, null, default);

    private PathValue(JsonValueKind kind, string? text, JsonElement el)
    {
        Kind = kind;
        Text = text;
        El = el;
    }

    public JsonValueKind Kind { get; }

    /// <summary>The text of a string, or a number as it is written; null for the other kinds.</summary>
    public string? Text { get; }

    /// <summary>The array or object itself; unset for the other kinds.</summary>
    public JsonElement El { get; }

    public static PathValue String(string s) => new(JsonValueKind.String, s, default);

    public static PathValue Number(string text) => new(JsonValueKind.Number, text, default);

    public static PathValue Bool(bool b) => new(b ? JsonValueKind.True : JsonValueKind.False, null, default);

    /// <summary>The value of an element of the document.</summary>
    public static PathValue Of(JsonElement el) => el.ValueKind switch
    {
        JsonValueKind.String => String(JsonDoc.Text(el)),
        JsonValueKind.Number => Number(el.GetRawText()),
        JsonValueKind.True or JsonValueKind.False => Bool(el.ValueKind == JsonValueKind.True),
        JsonValueKind.Null => Null,
        _ => new PathValue(el.ValueKind, null, el),
    };
}
