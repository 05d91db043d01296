using System.Collections.Generic;
using Anvil.Core.View;

namespace Anvil.Core.View;

/// <summary>
///   A parsed markdown document — the renderer's input. Pure data: no UI
///   types, no parsing logic.
/// </summary>
public sealed record MdDocument(IReadOnlyList<MdBlock> Blocks);

/// <summary>A block-level node.</summary>
public abstract record MdBlock;

public sealed record MdHeading(int Level, IReadOnlyList<MdInline> Inlines) : MdBlock;

public sealed record MdParagraph(IReadOnlyList<MdInline> Inlines) : MdBlock;

/// <summary>
///   OrderedList / BulletList. <see cref="Tight"/> is the parser's verdict on
///   inter-item spacing.
/// </summary>
public sealed record MdList(bool Ordered, int Start, bool Tight,
                            IReadOnlyList<MdListItem> Items) : MdBlock;

/// <summary>One list item, with its task state and its blocks.</summary>
public sealed record MdListItem(MdTaskState Task, IReadOnlyList<MdBlock> Blocks);

/// <summary>
/// Quotes hold blocks rather than inlines, so they can nest lists, code and other quotes.
/// </summary>
public sealed record MdQuote(IReadOnlyList<MdBlock> Blocks) : MdBlock;

/// <summary>A fenced or indented code block, with its verbatim text.</summary>
public sealed record MdCodeBlock(string Text, string? Language, string? Info,
                                 bool Fenced) : MdBlock;

/// <summary>
/// Record equality compares these lists by reference, so two tables are equal only when they share
/// the same list instances. Separate lists with equal contents do not make them equal.
/// </summary>
public sealed record MdTable(IReadOnlyList<MdAlign> Alignments,
                             MdTableRow Header,
                             IReadOnlyList<MdTableRow> Rows) : MdBlock;

/// <summary>
/// Header and body rows share this type, so a header carries cells like any other row.
/// </summary>
public sealed record MdTableRow(IReadOnlyList<MdTableCell> Cells);
