/*
 * Compile checks the flags and the pattern, turns the flags into RegexOptions and builds a Regex
 * whose timeout bounds each match attempt; every problem with the pattern or flags comes back as
 * an InputException. Match and Replace both compile first and then walk the matches with
 * NextMatch. Between matches they check Work and compare a stopwatch against the same time limit,
 * so one limit caps both a single slow attempt and a long run of fast ones. Either timeout returns
 * a TimedOut result holding what was found so far, rather than throwing. Match builds a record for
 * each match through ToInfo, while Replace gathers every expanded template first and then splices
 * them into the text in position order.
 */
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;

namespace Anvil.Core.Regexp;

// Testing a .NET regular expression.
//
// Match runs the pattern over the text, collecting every match up to a limit, with
// its groups. Replace rewrites the text with a template, which is .NET's syntax:
// $1 or ${name} for a group, $& for the whole match, $` and $' for what is before
// and after, $$ for a literal dollar. It also shows each replacement, which is the
// useful part when a template does something unexpected.
//
// All of it is capped. The time limit is the only real defence against catastrophic
// backtracking, and both methods check Work between matches, because a huge
// replacement is cheap to test and slow to run.
//
// The engine supports the right-to-left option, which .NET exposes as RegexOptions
// directly. Group information is read back without re-running the match.
public static class RegexTool
{
    /// <summary>
    /// Match stops collecting matches at this count, while Replace still applies every match and
    /// only lists this many.
    /// </summary>
    public const int DefaultMaxMatches = 1000;

    /// <summary>
    /// Used when the engine throws RegexMatchTimeoutException, meaning a single match attempt went
    /// over the regex's own timeout.
    /// </summary>
    private const string TimeoutMessage =
        "The pattern took too long on this text and was stopped. Patterns with a repeat inside a repeat, "
        + "such as (a+)+, can need an enormous number of steps. Simplify the pattern or try the NonBacktracking engine.";

    /// <summary>
    /// Used when no single attempt timed out but the stopwatch over the whole loop passed the
    /// limit.
    /// </summary>
    private const string ManyMatchesMessage =
        "The run was stopped because it went over its time limit. The pattern itself is not the problem: "
        + "the text is large and has a great many matches. Allow more time and run it again.";

    /// <summary>
    /// Each caller applies this value twice: as the engine's per-attempt timeout and as the budget
    /// for the whole loop.
    /// </summary>
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(2);

    /// <summary>
    /// A bad timeout is the caller's error and throws ArgumentOutOfRangeException, while pattern
    /// and flag problems are user input and become InputException, with line and column 0 when
    /// there is no position to report.
    /// </summary>
    public static Regex Compile(string pattern, RegexFlags flags, TimeSpan timeout)
    {
        ArgumentNullException.ThrowIfNull(pattern);
        // This rejects zero and negative limits, and anything above int.MaxValue - 1 milliseconds,
        // which is the largest the Regex constructor accepts. The infinite timeout of -1 ms is
        // refused by this check as well.
        if (timeout <= TimeSpan.Zero || timeout.TotalMilliseconds > int.MaxValue - 1)
        {
            throw new ArgumentOutOfRangeException(nameof(timeout), "The time limit must be more than zero.");
        }
        // The mask clears the three flags .NET allows with ECMAScript, so anything left is another
        // flag: EcmaScript with Singleline leaves Singleline set and is refused.
        if (flags.HasFlag(RegexFlags.EcmaScript)
            && (flags & ~(RegexFlags.EcmaScript | RegexFlags.IgnoreCase | RegexFlags.Multiline)) != 0)
        {
            throw new InputException(
                "The ECMAScript flag can only be combined with Ignore case and Multiline.", 0, 0);
        }
        // .NET does not allow NonBacktracking with RightToLeft, and checking here gives a specific
        // message instead of the generic ArgumentException handler below.
        if (flags.HasFlag(RegexFlags.NonBacktracking) && flags.HasFlag(RegexFlags.RightToLeft))
        {
            throw new InputException(
                "The NonBacktracking engine cannot search right to left. Turn one of the two off.", 0, 0);
        }
        // Patterns nested deeper than RegexExplainer.MaxNesting are refused before the engine
        // parses them.
        if (RegexExplainer.NestsTooDeeply(pattern, flags))
        {
            throw new InputException(
                $"The pattern has brackets nested more than {RegexExplainer.MaxNesting} deep, which is more than Anvil will run.",
                0, 0);
        }
        // The catch order matters because RegexParseException derives from ArgumentException. If
        // the generic ArgumentException handler came first, parse errors would lose their position
        // and their specific message.
        try
        {
            return new Regex(pattern, ToOptions(flags), timeout);
        }
        catch (RegexParseException ex)
        {
            // The parser's Offset is stepped back one character and clamped at zero, so an offset
            // of 0 stays at index 0, and Locate turns that index into a line and column in the
            // pattern.
            var (line, column) = InputException.Locate(pattern, Math.Max(0, ex.Offset - 1));
            throw new InputException(Describe(ex), line, column, ex);
        }
        catch (NotSupportedException ex)
        {
            // NonBacktracking does not implement lookaround, backreferences,
            // balancing groups or atomic groups. .NET signals that as a separate
            // exception type, not as a parse error.
            throw new InputException(
                "The NonBacktracking engine cannot run this pattern. It does not support lookahead, lookbehind, "
                + "backreferences, atomic groups, conditionals or balancing groups, and very large patterns are "
                + "refused. Turn NonBacktracking off to use it.",
                0, 0, ex);
        }
        catch (ArgumentException ex)
        {
            // Reached for a flag combination the engine refuses.
            throw new InputException("This combination of flags is not allowed by the engine.", 0, 0, ex);
        }
        catch (Exception ex) when (ex is IndexOutOfRangeException or InvalidOperationException or OverflowException or FormatException)
        {
            // The parser is hand-written and, on some input, fails with a plain .NET
            // exception rather than a RegexParseException. A pattern is user input, so
            // none of them is a program error.
            throw new InputException(
                "The pattern is not valid. It looks unfinished: check for a [ or ( that is never closed.",
                0, 0, ex);
        }
    }

    /// <summary>
    /// Each flag maps to exactly one option, with no checks for conflicting flags, so callers who
    /// skip Compile get no validation.
    /// </summary>
    public static RegexOptions ToOptions(RegexFlags flags)
    {
        var options = RegexOptions.None;
        if (flags.HasFlag(RegexFlags.IgnoreCase)) options |= RegexOptions.IgnoreCase;
        if (flags.HasFlag(RegexFlags.Multiline)) options |= RegexOptions.Multiline;
        if (flags.HasFlag(RegexFlags.Singleline)) options |= RegexOptions.Singleline;
        if (flags.HasFlag(RegexFlags.IgnorePatternWhitespace)) options |= RegexOptions.IgnorePatternWhitespace;
        if (flags.HasFlag(RegexFlags.ExplicitCapture)) options |= RegexOptions.ExplicitCapture;
        if (flags.HasFlag(RegexFlags.RightToLeft)) options |= RegexOptions.RightToLeft;
        if (flags.HasFlag(RegexFlags.EcmaScript)) options |= RegexOptions.ECMAScript;
        if (flags.HasFlag(RegexFlags.CultureInvariant)) options |= RegexOptions.CultureInvariant;
        if (flags.HasFlag(RegexFlags.NonBacktracking)) options |= RegexOptions.NonBacktracking;
        return options;
    }

    /// <summary>
    /// Compile errors propagate as InputException, while timeouts are returned as a TimedOut result
    /// carrying the matches found before the stop.
    /// </summary>
    public static RegexMatchResult Match(
        string pattern, RegexFlags flags, string text,
        TimeSpan? timeout = null, int maxMatches = DefaultMaxMatches, Work? work = null)
    {
        ArgumentNullException.ThrowIfNull(text);
        if (maxMatches < 1) throw new ArgumentOutOfRangeException(nameof(maxMatches));
        work ??= Work.None;

        var time = timeout ?? DefaultTimeout;
        var regex = Compile(pattern, flags, time);
        // Names are read from the compiled regex rather than from a match, so they are available
        // even when nothing matches.
        var names = GroupNames(regex);

        var matches = new List<RegexMatchInfo>();
        var clock = Stopwatch.StartNew();
        var more = false;

        try
        {
            // Work is checked before the first search as well as after each match.
            work.Check();
            for (var match = regex.Match(text); match.Success; match = match.NextMatch())
            {
                // The loop looks one match past the cap to learn whether more exist. With
                // maxMatches 2 and three matches, two are kept and the third sets more; with
                // exactly two matches the loop ends and more stays false.
                if (matches.Count == maxMatches)
                {
                    more = true;
                    break;
                }
                matches.Add(ToInfo(regex, match));
                work.Check();
                // A right-to-left search moves from the end of the text, so progress is the
                // distance already covered from the end. For a 100-character text and a match at
                // index 70, that is 30.
                work.Report(regex.RightToLeft ? text.Length - match.Index : match.Index + match.Length, text.Length);
                // The engine timeout only bounds each attempt, so many fast matches are caught
                // here. The result reports no more matches even though others may remain
                // unscanned.
                if (clock.Elapsed > time)
                {
                    return new RegexMatchResult(RegexStatus.TimedOut, matches, false, names, clock.Elapsed, ManyMatchesMessage);
                }
            }
        }
        catch (RegexMatchTimeoutException)
        {
            return new RegexMatchResult(RegexStatus.TimedOut, matches, false, names, clock.Elapsed, TimeoutMessage);
        }
        // Full progress is reported only on a finished run, never on a timeout.
        work.Report(1.0);
        return new RegexMatchResult(RegexStatus.Completed, matches, more, names, clock.Elapsed, "");
    }

    /// <summary>
    /// Every match is replaced in the output. maxShown limits only the listed replacements, and the
    /// total count plus a flag report how many were left out.
    /// </summary>
    public static RegexReplaceResult Replace(
        string pattern, RegexFlags flags, string text, string replacement,
        TimeSpan? timeout = null, int maxShown = DefaultMaxMatches, Work? work = null)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(replacement);
        if (maxShown < 1) throw new ArgumentOutOfRangeException(nameof(maxShown));
        work ??= Work.None;

        var time = timeout ?? DefaultTimeout;
        var regex = Compile(pattern, flags, time);

        var shown = new List<RegexReplacement>();
        // This list holds each match's start, length and the template expanded by Match.Result for
        // that match, which resolves $1, ${name}, $& and the rest.
        var all = new List<(int Start, int Length, string Value)>();
        var clock = Stopwatch.StartNew();

        // On a timeout the original text is returned unchanged, with the replacements found so far
        // listed in position order. It reverses all in place, which is only acceptable because the
        // method returns straight after.
        RegexReplaceResult TimedOut(string message)
        {
            if (regex.RightToLeft)
            {
                all.Reverse();
            }
            foreach (var (start, length, value) in all)
            {
                if (shown.Count < maxShown)
                {
                    shown.Add(new RegexReplacement(start, length, text.Substring(start, length), value));
                }
            }
            return new RegexReplaceResult(
                RegexStatus.TimedOut, text, shown, all.Count, all.Count > shown.Count, clock.Elapsed, message);
        }

        try
        {
            work.Check();
            for (var match = regex.Match(text); match.Success; match = match.NextMatch())
            {
                // A right-to-left regex yields matches in reverse order, so they are reversed at the end.
                all.Add((match.Index, match.Length, match.Result(replacement)));
                work.Check();
                // This is the same whole-run budget that Match uses, checked after each match.
                if (clock.Elapsed > time) return TimedOut(ManyMatchesMessage);
            }
        }
        catch (RegexMatchTimeoutException)
        {
            return TimedOut(TimeoutMessage);
        }
        // The splice loop below needs ascending, non-overlapping positions. If right-to-left
        // matches stayed in descending order, start - copied would go negative and Append would
        // throw.
        if (regex.RightToLeft)
        {
            all.Reverse();
        }

        // The extra 16 is only a first capacity guess, since the builder grows as needed.
        var output = new StringBuilder(text.Length + 16);
        var copied = 0;
        foreach (var (start, length, value) in all)
        {
            // This step copies the gap since the last match, then the replacement. For "a1b2" with
            // pattern \d and template "#", it appends "a#" and sets copied to 2, then "b#" and
            // sets copied to 4, and the tail adds nothing, giving "a#b#".
            output.Append(text, copied, start - copied).Append(value);
            copied = start + length;
            if (shown.Count < maxShown)
            {
                shown.Add(new RegexReplacement(start, length, text.Substring(start, length), value));
            }
        }
        // The tail copies whatever follows the last match, or the whole text when there were no
        // matches.
        output.Append(text, copied, text.Length - copied);

        work.Report(1.0);
        return new RegexReplaceResult(
            RegexStatus.Completed, output.ToString(), shown, all.Count, all.Count > shown.Count, clock.Elapsed, "");
    }

    /// <summary>
    /// Group 0, the whole match, is skipped. Numbers come in .NET order, with unnamed groups first,
    /// and an unnamed group's name is its number as a string.
    /// </summary>
    private static List<string> GroupNames(Regex regex)
    {
        var names = new List<string>();
        foreach (var number in regex.GetGroupNumbers())
        {
            if (number != 0)
            {
                names.Add(regex.GroupNameFromNumber(number));
            }
        }
        return names;
    }

    /// <summary>
    /// A group that did not take part gets index 0, length 0 and an empty value, so Success is the
    /// only way to tell it apart from an empty group at the start. Index and Value come from the
    /// group's last capture, and Captures lists every repetition, so (a)+ over "aaa" yields three
    /// captures.
    /// </summary>
    private static RegexMatchInfo ToInfo(Regex regex, Match m)
    {
        var groups = new List<RegexGroupInfo>();
        foreach (var number in regex.GetGroupNumbers())
        {
            if (number == 0) continue;
            var group = m.Groups[number];
            var captures = new List<RegexCaptureInfo>(group.Captures.Count);
            foreach (Capture c in group.Captures)
            {
                captures.Add(new RegexCaptureInfo(c.Index, c.Length, c.Value));
            }
            groups.Add(new RegexGroupInfo(
                number, regex.GroupNameFromNumber(number),
                group.Success, group.Success ? group.Index : 0, group.Success ? group.Length : 0,
                group.Success ? group.Value : "", captures));
        }
        return new RegexMatchInfo(m.Index, m.Length, m.Value, groups);
    }

    /// <summary>
    /// Parse error codes without an entry here fall back to a general message.
    /// </summary>
    private static string Describe(RegexParseException ex) => ex.Error switch
    {
        RegexParseError.AlternationHasTooManyConditions =>
            "A conditional (?(...)yes|no) has more than two branches. It can have a 'yes' part and one 'no' part.",
        RegexParseError.AlternationHasMalformedCondition => "The condition in (?(...) is not complete.",
        RegexParseError.InvalidUnicodePropertyEscape =>
            "\\p or \\P must be followed by a name in braces, such as \\p{L}.",
        RegexParseError.MalformedUnicodePropertyEscape =>
            "The \\p{...} name is not complete. Write it like \\p{L} or \\p{IsGreek}.",
        RegexParseError.UnrecognizedEscape => "There is a backslash followed by a character that has no meaning after a backslash.",
        RegexParseError.UnrecognizedControlCharacter => "\\c must be followed by a letter, as in \\cM.",
        RegexParseError.MissingControlCharacter => "\\c at the end of the pattern needs a letter after it, as in \\cM.",
        RegexParseError.InsufficientOrInvalidHexDigits =>
            "A \\x or \\u escape does not have enough hexadecimal digits. \\x needs 2 and \\u needs 4.",
        RegexParseError.QuantifierOrCaptureGroupOutOfRange =>
            "A number in a repeat count or a group number is too large.",
        RegexParseError.UndefinedNamedReference => "The pattern refers to a named group that does not exist.",
        RegexParseError.UndefinedNumberedReference => "The pattern refers to a group number that does not exist.",
        RegexParseError.MalformedNamedReference => "A reference to a named group is not complete. Write it like \\k<name>.",
        RegexParseError.UnescapedEndingBackslash => "The pattern ends with a single backslash. Write \\\\ to match a backslash, or remove it.",
        RegexParseError.UnterminatedComment => "A comment that starts with (?# is never closed with ).",
        RegexParseError.InvalidGroupingConstruct =>
            "A group starts with (? but what follows is not a kind of group the engine knows.",
        RegexParseError.AlternationHasNamedCapture =>
            "The condition of a conditional (?(...) cannot be a named group definition.",
        RegexParseError.AlternationHasComment => "The condition of a conditional (?(...) cannot be a comment.",
        RegexParseError.AlternationHasMalformedReference => "The group reference in the condition (?(...) is not complete.",
        RegexParseError.AlternationHasUndefinedReference => "The condition (?(...) refers to a group that does not exist.",
        RegexParseError.CaptureGroupNameInvalid => "A group name is not valid. Names use letters, digits and underscores.",
        RegexParseError.CaptureGroupOfZero => "A group cannot be numbered 0. Group 0 is always the whole match.",
        RegexParseError.UnterminatedBracket => "A character class that starts with [ is never closed with ].",
        RegexParseError.ExclusionGroupNotLast =>
            "A subtraction such as -[aeiou] must be the last thing inside a character class.",
        RegexParseError.ReversedCharacterRange => "A range inside [ ] is the wrong way round, like z-a. Put the lower character first.",
        RegexParseError.ShorthandClassInCharacterRange =>
            "A range inside [ ] cannot end or start with a class such as \\d or \\w.",
        RegexParseError.InsufficientClosingParentheses => "There is an opening ( without a closing ).",
        RegexParseError.ReversedQuantifierRange => "A repeat count is the wrong way round, like {5,2}. Put the smaller number first.",
        RegexParseError.NestedQuantifiersNotParenthesized =>
            "Two repeat marks follow each other, such as ** or +*. Put the first part in ( ) to repeat it again. " +
            "(Possessive marks like a*+ are not supported by .NET; use an atomic group (?>a*).)",
        RegexParseError.QuantifierAfterNothing => "A repeat mark (*, +, ? or {n}) has nothing before it to repeat.",
        RegexParseError.InsufficientOpeningParentheses => "There is a closing ) without an opening (.",
        RegexParseError.UnrecognizedUnicodeProperty =>
            "The name inside \\p{...} is not a Unicode category or block the engine knows.",
        _ => "The pattern is not valid."
    };
}
