/*
 * Immutable records describe a parsed Markdown tree: block nodes hold child blocks, inline nodes
 * hold child inlines or raw text, and table cells hold inlines. Record equality compares list
 * members by reference, so two nodes whose lists are separate objects with the same contents are
 * unequal.
 */
namespace Anvil.Core.View;

// ---------- Block ----------

public sealed record MdBlockQuote(IReadOnlyList<MdBlock> Blocks) : MdBlock;
public sealed record MdThematicBreak : MdBlock;
public sealed record MdHtmlBlock(string Text) : MdBlock;

/// <summary>
/// Checked defaults to null for an item with no task state; the init-only position fields can only
/// be set in an object initializer or a with-expression.
/// </summary>
public sealed record MdItem(IReadOnlyList<MdBlock> Blocks, TaskState? Checked = null)
{
    public bool IsFirst { get; init; }
    public bool IsLast { get; init; }
    public int GlobalIndex { get; init; }
}
public enum ListStyle { Bulleted, Numbered, Lettered, Lettered2, Roman, Roman2 }
public enum TaskState { Complete, Incomplete }

// ---------- Inline ----------

public abstract record MdInline;
public sealed record MdText(string Text) : MdInline;
public sealed record MdEmphasis(IReadOnlyList<MdInline> Inlines) : MdInline;
public sealed record MdStrong(IReadOnlyList<MdInline> Inlines) : MdInline;
public sealed record MdStrikethrough(IReadOnlyList<MdInline> Inlines) : MdInline;
public sealed record MdCode(string Text) : MdInline;
public sealed record MdLink(MdTarget Target, string? Title, IReadOnlyList<MdInline> Inlines, bool Autolink) : MdInline;
public sealed record MdImage(MdTarget Target, string? Title, string Alt, IReadOnlyList<MdInline> Inlines) : MdInline;
public sealed record MdLineBreak(bool Hard) : MdInline;

// ---------- Table ----------

public sealed record MdTableCell(IReadOnlyList<MdInline> Inlines);
/// <summary>
/// None is the zero value, so an alignment that is never assigned reads as None.
/// </summary>
public enum MdTableAlign { None, Left, Center, Right }
