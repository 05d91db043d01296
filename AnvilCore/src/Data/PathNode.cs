using System;
using System.Collections.Generic;
using System.Globalization;
using System.Numerics;
using System.Text;
using System.Text.Json;

namespace Anvil.Core.Data;

/// <summary>One matched node: its value in the tree, and the way it was reached.</summary>
/// <remarks>
/// A node keeps its parent rather than copying the whole path into every node, so a match on
/// a large document costs one small object, and the normalized path is only put together once
/// a caller asks where that match is.
/// </remarks>
internal sealed class PathNode
{
    public JsonElement El;

    /// <summary>Null only on the root, which is what Path() stops at.</summary>
    public PathNode? Parent;

    /// <summary>A member name, or null when the node is reached by its list position in Index.</summary>
    public string? Name;

    public int Index;

    /// <summary>The normalized path from the root.</summary>
    public string Path()
    {
        var chain = new Stack<PathNode>();
        // The root is never pushed, because the loop stops at the node with no parent. The stack
        // turns the leaf-to-root walk into root-to-leaf order.
        for (var n = this; n.Parent is not null; n = n.Parent)
        {
            chain.Push(n);
        }

        var sb = new StringBuilder("$");
        foreach (var n in chain)
        {
            if (n.Name is not null)
            {
                JsonPath.AppendName(sb, n.Name);
            }
            else
            {
                sb.Append('[').Append(n.Index.ToString(CultureInfo.InvariantCulture)).Append(']');
            }
        }

        return sb.ToString();
    }
}
