using System.Globalization;
using System.Text;

namespace Anvil.Core.Text;

/// <summary>
/// Text case conversion: UPPER, lower, Title Case, Sentence case, camel/Pascal/
/// snake/kebab/CONSTANT_CASE.
/// </summary>
/// <remarks>
/// Title Case and Sentence case are established contextually: when the line carries prose
/// (internal whitespace) Title Case capitalises the first letter of every word and
/// lower-cases the rest; Sentence case capitalises the first letter after a sentence
/// boundary and lower-cases the rest. A single atom (an identifier being renamed) has no
/// internal prose, so it is split into words and each word's first letter is capitalised
/// and the rest lower-cased. Word splitting breaks at non-word characters and at case
/// changes (fooBar, HTMLParser); an apostrophe inside a word is dropped.
/// </remarks>
public static class CaseConverter
{
    /// <summary>Human-readable name of a case <paramref name="style"/> (e.g. for menu text).</summary>
    public static string StyleName(CaseStyle style) => style switch
    {
        CaseStyle.Camel    => "camelCase",
        CaseStyle.Pascal   => "PascalCase",
        CaseStyle.Snake    => "snake_case",
        CaseStyle.Kebab    => "kebab-case",
        CaseStyle.Constant => "CONSTANT_CASE",
        CaseStyle.Title    => "Title Case",
        CaseStyle.Sentence => "Sentence case",
        CaseStyle.Upper    => "UPPER CASE",
        _                  => "lower case",
    };

    /// <summary>
    /// The words of <paramref name="line"/>: runs of letters, digits and combining marks,
    /// split further where a lower-case letter or digit is followed by an upper-case one, and
    /// before the last capital of an acronym that starts a new word. An apostrophe followed by
    /// a letter inside a word is dropped; any other apostrophe ends the word.
    /// </summary>
    /// <param name="line">One logical line of text; must not be null.</param>
    /// <returns>The words in order of appearance; empty when the line carries no word.</returns>
    public static IReadOnlyList<string> SplitWords(string line)
    {
        ArgumentNullException.ThrowIfNull(line);
        var words = new List<string>();
        var sb = new StringBuilder();

        void Flush()
        {
            if (sb.Length > 0)
            {
                words.Add(sb.ToString());
                sb.Clear();
            }
        }

        // An apostrophe is never appended: "don't" becomes "dont", while "rock'" or "'n" ends the
        // word at the apostrophe.
        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            if (c is '\'' or '’')
            {
                // The apostrophe is kept inside the word only when a word is already open and a
                // letter follows; otherwise the current word is closed.
                if (sb.Length <= 0 || i + 1 >= line.Length || !char.IsLetter(line[i + 1]))
                    Flush();
                continue;
            }

            // Surrogates count as word characters so an astral letter stays in its word; both
            // halves are appended, and the case checks below see neither as upper or lower.
            bool wordChar = char.IsLetterOrDigit(c) || char.IsSurrogate(c)
                || char.GetUnicodeCategory(c) is UnicodeCategory.NonSpacingMark
                                               or UnicodeCategory.SpacingCombiningMark;
            if (!wordChar)
            {
                Flush();
                continue;
            }

            if (sb.Length > 0)
            {
                char prev = sb[sb.Length - 1];
                bool lowerToUpper = char.IsUpper(c) && (char.IsLower(prev) || char.IsDigit(prev));
                // Splits "HTMLParser" into "HTML" and "Parser": the break falls before the last
                // capital of a run of capitals when a lower-case letter follows it.
                bool acronymEnd = char.IsUpper(c) && char.IsUpper(prev)
                                  && i + 1 < line.Length && char.IsLower(line[i + 1]);
                // Non-short-circuit OR; both flags are already computed, so the result is the same
                // as with ||.
                if (lowerToUpper | acronymEnd)
                    Flush();
            }
            sb.Append(c);
        }
        Flush();
        return words;
    }

    /// <summary>Converts every line of <paramref name="text"/> to the given style, keeping its line breaks.</summary>
    public static string Convert(string text, CaseStyle style, Work? work = null)
    {
        work ??= Work.None;
        text ??= "";
        // Each entry is the start and length of a line's text plus the length of the line break
        // that follows, so break characters are copied through unchanged.
        var lines = TextLines.Split(text);
        var sb = new StringBuilder(text.Length + 16);
        for (int i = 0; i < lines.Count; i++)
        {
            var (start, len, terminator) = lines[i];
            sb.Append(ConvertLine(text.Substring(start, len), style));
            sb.Append(text, start + len, terminator);
            // Cancellation and progress run every 1024 lines, starting with the first, to keep
            // their cost low on large text.
            if ((i & 1023) == 0)
            {
                work.Check();
                work.Report(i, lines.Count);
            }
        }
        // Reports completion even when the text had no lines.
        work.Report(1.0);
        return sb.ToString();
    }

    /// <summary>Converts one logical line (no newline characters).</summary>
    public static string ConvertLine(string line, CaseStyle style)
    {
        ArgumentNullException.ThrowIfNull(line);

        switch (style)
        {
            // Upper/Lower are context-free; Title and Sentence on a line with internal
            // whitespace are prose, and their prose rule applies whole.
            case CaseStyle.Upper: return line.ToUpperInvariant();
            case CaseStyle.Lower: return line.ToLowerInvariant();
            // Trimming first means that only whitespace between words makes a line prose; a single
            // identifier with leading or trailing spaces takes the word path and loses those
            // spaces.
            case CaseStyle.Title when line.Trim().Any(char.IsWhiteSpace): return TitleProse(line);
            case CaseStyle.Sentence when line.Trim().Any(char.IsWhiteSpace): return SentenceProse(line);
        }

        IReadOnlyList<string> words = SplitWords(line);
        // Only Title and Sentence reach this check with the whole line intact, so a line of
        // punctuation or blanks comes back unchanged; the identifier styles return "" for it.
        if (words.Count == 0)
            // A line without words keeps its shape for Title and Sentence case; the
            // identifier styles give an empty result.
            return style is CaseStyle.Title or CaseStyle.Sentence ? line : "";

        return style switch
        {
            // Atom-contextual styles: no internal prose to go on, so each word's first letter
            // is capitalised and the rest lower-cased — the rule for a word on its own.
            CaseStyle.Camel    => string.Concat(words.Select((w, i) => i == 0
                                      ? w.ToLowerInvariant()
                                      : Capital(w))),
            CaseStyle.Pascal   => string.Concat(words.Select(Capital)),
            CaseStyle.Snake    => string.Join("_", words.Select(w => w.ToLowerInvariant())),
            CaseStyle.Kebab    => string.Join("-", words.Select(w => w.ToLowerInvariant())),
            CaseStyle.Constant => string.Join("_", words.Select(w => w.ToUpperInvariant())),
            CaseStyle.Title    => string.Join(" ", words.Select(Capital)),
            _                  => string.Join(" ", words.Select((w, i) => i == 0   // Sentence
                                      ? Capital(w)
                                      : w.ToLowerInvariant())),
        };
    }

    // Capital + lower, with a surrogate-pair-aware first character: an astral letter
    // counts as one element and is capitalised whole.
    private static string Capital(string w)
    {
        if (w.Length == 0) return w;
        // Takes two chars when the word starts with a high surrogate so the pair is upper-cased
        // together rather than split.
        int n = char.IsHighSurrogate(w[0]) && w.Length > 1 ? 2 : 1;
        return w[..n].ToUpperInvariant() + w[n..].ToLowerInvariant();
    }

    // Title Case for the prose (whitespace-bearing) path: every letter-started word is
    // capitalised and the rest of it lower-cased.
    private static string TitleProse(string line)
    {
        var sb = new StringBuilder(line.Length);
        bool start = true;
        foreach (char c in line)
        {
            if (char.IsLetter(c))
            {
                sb.Append(start ? char.ToUpperInvariant(c) : char.ToLowerInvariant(c));
                start = false;
                continue;
            }
            sb.Append(c);
            // These characters open a new word, so in "well-known" and "(note" the letter after
            // them is capitalised.
            if (char.IsWhiteSpace(c) || c is '-' or '_' or '/' or '(' or '"' or '“' or '[' or '{')
                start = true;
            else if (char.IsDigit(c))
                start = false;                 // a digit starts the word, so the letters after it stay lower-case (4u)
        }
        return sb.ToString();
    }

    // Sentence case for the prose path: only the first letter or digit of each sentence is
    // upper-cased, everything else lower-cased.
    private static string SentenceProse(string line)
    {
        var sb = new StringBuilder(line.Length);
        bool start = true;     // still at the sentence's start
        bool ending = false;   // just after sentence-ending punctuation
        foreach (char c in line)
        {
            // Digits also consume the sentence start, so "3 apples" leaves the a lower-case.
            if (char.IsLetterOrDigit(c))
            {
                sb.Append(start ? char.ToUpperInvariant(c) : char.ToLowerInvariant(c));
                start = false;
                ending = false;
            }
            else
            {
                sb.Append(c);
                // Ending punctuation only arms the flag; the next sentence starts after the
                // following whitespace, so "e.g" and "3.5" do not start new sentences.
                if (c is '.' or '!' or '?' or '…')
                    ending = true;
                else if (char.IsWhiteSpace(c))
                { if (ending) start = true; ending = false; }
                else if (c is not '"' and not '\'' and not ')' and not '’' and not '”')
                    ending = false;            // other punctuation between a "." and the space
            }
        }
        return sb.ToString();
    }
}
