namespace Anvil.Core.Text;

/// <summary>
/// Search options. <paramref name="TimeoutMilliseconds"/> is the regex timeout.
/// </summary>
public sealed record FindOptions(
    bool UseRegex    = false,
    bool MatchCase   = true,
    bool WholeWord   = false,
    int TimeoutMilliseconds = 2000);

/// <summary>One match: a character index range plus its line and column.</summary>
public sealed record MatchSpan(int Index, int Length, int Line, int Column);

/// <summary>
/// A find pass. <paramref name="Truncated"/> is true when the search stopped before
/// collecting every match.
/// </summary>
public sealed record FindResult(int Count, IReadOnlyList<MatchSpan> Matches, bool Truncated);

/// <summary>
/// The outcome of a replace pass: the resulting text, the number of replacements and the
/// matches that were replaced.
/// </summary>
public sealed record ReplaceResult(
    string Text,
    int Count,
    IReadOnlyList<MatchSpan> Matches,
    bool Truncated);
