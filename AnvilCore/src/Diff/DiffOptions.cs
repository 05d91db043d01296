/*
 * Immutable switches for a text diff: which whitespace, case and line-ending differences to
 * ignore, and at what granularity.
 */
using Anvil.Core;

namespace Anvil.Core.Diff;

public sealed record DiffOptions
{
    public bool IgnoreLeadingTrailingWhitespace { get; init; }

    public bool IgnoreAllWhitespace { get; init; }

    public bool IgnoreCase { get; init; }

    public bool IgnoreLineEndings { get; init; }

    public DiffGranularity Granularity { get; init; }
}
