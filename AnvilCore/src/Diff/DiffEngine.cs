/*
 * Immutable records for diff output: spans mark character ranges within a line, rows pair left and
 * right text with numbers and endings, and results tally counts.
 */
using System.Collections.Generic;

namespace Anvil.Core.Diff;

public readonly record struct DiffSpan(
    int Start,
    int Length);

public sealed record DiffRow(
    DiffKind Kind,
    int LeftNumber,
    int RightNumber,
    string Left,
    string Right,
    IReadOnlyList<DiffSpan> LeftSpans,
    IReadOnlyList<DiffSpan> RightSpans,
    DiffLineEnding LeftEnding,
    DiffLineEnding RightEnding);

public sealed record DiffResult(
    IReadOnlyList<DiffRow> Rows,
    int Same,
    int Added,
    int Removed,
    int Changed,
    bool Exact)
{
    /// <summary>
    /// Only the Added, Removed and Changed counts matter here, so Exact does not affect this value.
    /// </summary>
    public bool Identical => Added == 0 && Removed == 0 && Changed == 0;
}
