/*
 * Find and Replace both start by turning the user's pattern into a Regex through Build, which
 * escapes plain text, wraps whole-word searches, sets case handling, clamps the timeout, and turns
 * parse errors into an InputException that points at the bad spot. Both then walk the matches in
 * order and feed each one to a single Tracker, which gets its line and column by moving forward
 * from the previous match. Every match is counted, but only the first MaxMatchesListed spans are
 * kept. A regex timeout in either method becomes an InputException through TooLong. Replace also
 * rebuilds the text by copying the gaps between matches and inserting the replacement.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace Anvil.Core.Text;

/// <summary>The find and replace engine: plain text and regular expressions, with live line and column numbers, and a per-match time limit against runaway patterns.</summary>
public static class FindReplace
{
    /// <summary>How many matches are kept for sending to another tool; more are still counted.</summary>
    public const int MaxMatchesListed = 100000;

    private static Regex Build(string pattern, FindOptions o)
    {
        // An empty regex matches at every position, so an empty pattern is rejected before any
        // search runs.
        if (string.IsNullOrEmpty(pattern))
        {
            throw new InputException("Type something to find.", 0, 0);
        }
        // In plain-text mode, escaping makes characters such as "." or "(" match themselves.
        string p = o.UseRegex ? pattern : Regex.Escape(pattern);
        if (o.WholeWord)
        {
            // The lookarounds reject a letter, digit or underscore on either side of the match.
            // The non-capturing group keeps an alternation such as a|b inside both boundaries and
            // leaves group numbers unchanged.
            p = "(?<![\\p{L}\\p{N}_])(?:" + p + ")(?![\\p{L}\\p{N}_])";
        }
        // Multiline makes ^ and $ match at every line. CultureInvariant stops case-insensitive
        // matching from depending on the current culture.
        RegexOptions opt = RegexOptions.Multiline | RegexOptions.CultureInvariant;
        if (!o.MatchCase)
        {
            opt |= RegexOptions.IgnoreCase;
        }
        // For example, 10 becomes 50 and 120000 becomes 60000; TooLong applies the same clamp, so
        // its message reports the limit actually used.
        int milliseconds = Math.Clamp(o.TimeoutMilliseconds, 50, 60000);
        try
        {
            return new Regex(p, opt, TimeSpan.FromMilliseconds(milliseconds));
        }
        catch (RegexParseException e)
        {
            // The error offset points into the wrapped pattern, so the wrapper's prefix length is
            // subtracted to point back into the user's text.
            int at = e.Offset - (o.WholeWord ? "(?<![\\p{L}\\p{N}_])(?:".Length : 0);
            // Turns the offset into a 1-based position, or 0 when it falls outside the pattern;
            // the argument before it is 1 only when a position is known.
            int pos = at >= 0 && at <= pattern.Length ? at + 1 : 0;
            throw new InputException("The pattern is not a valid regular expression: " + Reason(e) + ".", pos > 0 ? 1 : 0, pos);
        }
        catch (ArgumentException)
        {
            throw new InputException("The pattern is not a valid regular expression.", 0, 0);
        }
    }

    /// <summary>
    /// Turns each parse error code into plain wording; any code not listed gets a general hint.
    /// </summary>
    private static string Reason(RegexParseException ex) => ex.Error switch
    {
        RegexParseError.InsufficientClosingParentheses => "an opening bracket \"(\" is never closed",
        RegexParseError.InsufficientOpeningParentheses => "there is a closing bracket \")\" with no opening one",
        RegexParseError.UnterminatedBracket => "a set that starts with \"[\" is never closed with \"]\"",
        RegexParseError.QuantifierAfterNothing => "a repeat sign (*, + or ?) has nothing before it to repeat",
        RegexParseError.NestedQuantifiersNotParenthesized => "two repeat signs follow each other",
        RegexParseError.ReversedQuantifierRange => "a repeat count such as {5,2} has the larger number first",
        RegexParseError.ReversedCharacterRange => "a range in a set, such as [z-a], runs backwards",
        RegexParseError.UnescapedEndingBackslash => "it ends with a lone backslash",
        RegexParseError.UnrecognizedEscape => "a backslash is followed by a letter that has no special meaning",
        RegexParseError.UndefinedNamedReference or RegexParseError.UndefinedNumberedReference => "it refers to a group that does not exist",
        RegexParseError.AlternationHasMalformedCondition or RegexParseError.InvalidGroupingConstruct or RegexParseError.AlternationHasMalformedReference => "a group that starts with \"(?\" is not written correctly",
        RegexParseError.InvalidUnicodePropertyEscape or RegexParseError.MalformedUnicodePropertyEscape or RegexParseError.UnrecognizedUnicodeProperty => "a \\p{...} character class is not one that exists",
        RegexParseError.QuantifierOrCaptureGroupOutOfRange => "a number in it is too large",
        RegexParseError.UnterminatedComment => "a comment that starts with \"(?#\" is never closed",
        _ => "check the brackets, sets and repeat signs",
    };

    /// <summary>
    /// The limit is shown in seconds with at most two decimals: 2000 ms reads "2" and 1500 ms reads
    /// "1.5".
    /// </summary>
    private static InputException TooLong(FindOptions o) => new(
        $"The search took too long (more than {Math.Clamp(o.TimeoutMilliseconds, 50, 60000) / 1000.0:0.##} seconds) and was stopped. " +
        "The pattern probably has nested repeats such as (a+)+ that make it try a huge number of combinations; simplify it.", 0, 0);

    /// <summary>Find every match. A bad pattern throws InputException; a match that takes too long throws too rather than freezing the app.</summary>
    public static FindResult Find(string text, string pattern, FindOptions options = null, Work work = null)
    {
        work ??= Work.None;
        options ??= new FindOptions();
        text ??= "";
        Regex rx = Build(pattern, options);
        var track = new Tracker(text);
        var spans = new List<MatchSpan>();
        int count = 0;
        try
        {
            for (Match m = rx.Match(text); m.Success; m = m.NextMatch())
            {
                count++;
                // Counting goes on past the cap, so Truncated is true exactly when more matches
                // were found than kept.
                if (spans.Count < MaxMatchesListed)
                {
                    spans.Add(track.Span(m.Index, m.Length));
                }
                // Only every 256th match calls work.Check and reports progress, as a character
                // offset, which keeps that cost off each single match.
                if ((count & 255) == 0)
                {
                    work.Check();
                    work.Report(m.Index, text.Length);
                }
            }
        }
        catch (RegexMatchTimeoutException)
        {
            throw TooLong(options);
        }
        work.Report(1.0);
        return new FindResult(count, spans, count > spans.Count);
    }

    /// <summary>Replace every match. With <see cref="FindOptions.UseRegex"/>, $1, $2, $&amp; and the rest refer to groups; otherwise the replacement text is inserted as it is.</summary>
    public static ReplaceResult Replace(string text, string pattern, string replacement, FindOptions options = null, Work work = null)
    {
        work ??= Work.None;
        options ??= new FindOptions();
        text ??= "";
        replacement ??= "";
        Regex rx = Build(pattern, options);
        var track = new Tracker(text);
        var spans = new List<MatchSpan>();
        var result = new StringBuilder(text.Length + 16);
        int count = 0, last = 0;
        try
        {
            for (Match m = rx.Match(text); m.Success; m = m.NextMatch())
            {
                count++;
                if (spans.Count < MaxMatchesListed)
                {
                    spans.Add(track.Span(m.Index, m.Length));
                }
                result.Append(text, last, m.Index - last);
                // m.Result expands $1, $& and the like. In plain mode the text goes in as written,
                // so "$" has no special meaning there.
                result.Append(options.UseRegex ? m.Result(replacement) : replacement);
                // After a zero-length match, last stays at that index, so no source text is
                // skipped.
                last = m.Index + m.Length;
                if ((count & 255) == 0)
                {
                    work.Check();
                    work.Report(m.Index, text.Length);
                }
            }
        }
        catch (RegexMatchTimeoutException)
        {
            throw TooLong(options);
        }
        // Appends the text after the last match; with no matches, the whole input is copied
        // unchanged.
        result.Append(text, last, text.Length - last);
        work.Report(1.0);
        return new ReplaceResult(result.ToString(), count, spans, count > spans.Count);
    }

    /// <summary>Turns character offsets into 1-based line and column numbers as match positions come out in increasing order.</summary>
    private sealed class Tracker
    {
        private readonly string _text;
        /// <summary>
        /// These fields carry over from one call to the next, so indices must come in
        /// non-decreasing order, which is the order regex matches arrive in.
        /// </summary>
        private int _pos, _line, _col;
        public Tracker(string text) { _text = text; _line = 1; _col = 1; }
        public MatchSpan Span(int index, int length)
        {
            // Each call scans only from the previous position, so the total work over all matches
            // is one pass over the text.
            while (_pos < index)
            {
                char c = _text[_pos];
                if (c == '\n') { _line++; _col = 1; }
                else if (c == '\r')
                {
                    if (_pos + 1 >= _text.Length || _text[_pos + 1] != '\n')
                    {
                        _line++;
                        _col = 1;
                    }
                }
                else
                {
                    // The column counts UTF-16 units, so a surrogate pair moves it on by two.
                    _col++;
                }
                _pos++;
            }
            return new MatchSpan(index, length, _line, _col);
        }
    }
}
