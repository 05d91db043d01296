/*
 * Classifies the kinds of part a regular expression is broken into, and the option flags that can
 * apply to it.
 */
using System.Text.RegularExpressions;

namespace Anvil.Core.Regexp;

public enum RegexPartKind
{
    Literal, Escape, CharacterClass, Any, Anchor, Group, Lookaround, Alternation,
    Backreference, Comment, Options, Conditional, Problem, Repeat
}

/// <summary>
/// Each flag takes its own bit, so options combine with bitwise OR, and None is the empty set.
/// </summary>
[Flags]
public enum RegexFlags
{
    None = 0, IgnoreCase = 1 << 0, Multiline = 1 << 1, Singleline = 1 << 2,
    IgnorePatternWhitespace = 1 << 3, ExplicitCapture = 1 << 4, RightToLeft = 1 << 5,
    EcmaScript = 1 << 6, CultureInvariant = 1 << 7, NonBacktracking = 1 << 8
}
