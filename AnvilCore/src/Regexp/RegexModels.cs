/*
 * Immutable records hold the outcome of a regex match or replace run: a status, the matches or
 * replacements with their groups and captures, a flag for results not listed, the elapsed time and
 * a message.
 */
namespace Anvil.Core.Regexp;

public sealed record RegexMatchResult(
    RegexStatus Status,
    IReadOnlyList<RegexMatchInfo> Matches,
    bool MoreNotShown,
    IReadOnlyList<string> GroupNames,
    TimeSpan Elapsed,
    string Message);

public sealed record RegexMatchInfo(
    int Index,
    int Length,
    string Value,
    IReadOnlyList<RegexGroupInfo> Groups);

public sealed record RegexGroupInfo(
    int Number,
    string Name,
    bool Success,
    int Index,
    int Length,
    string Value,
    IReadOnlyList<RegexCaptureInfo> Captures);

public sealed record RegexReplaceResult(
    RegexStatus Status,
    string Text,
    IReadOnlyList<RegexReplacement> Replacements,
    int Count,
    bool MoreNotShown,
    TimeSpan Elapsed,
    string Message);

public sealed record RegexReplacement(int Index, int Length, string Value, string Replacement);
