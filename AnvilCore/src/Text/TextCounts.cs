using System.Globalization;
using System.Text;

namespace Anvil.Core.Text;

/// <summary>The 9 per-file text counts for a decoded string.</summary>
public sealed record TextCountResult(
    long Utf16Units, long CodePoints, long Graphemes, long CharactersNoSpaces,
    long Words, long Lines, long Sentences, long Bytes, string EncodingName);

public static class TextCounts
{
    /// <summary>
    /// Counts all metrics together. Cancellable, with progress over the decoded text's code units.
    /// Grapheme rules follow UAX #29 via <see cref="StringInfo"/>; sentence detection is heuristic
    /// (punctuation + whitespace), accurate for ordinary prose. <c>encoding</c> defaults to UTF-8 without BOM;
    /// <c>Bytes</c> is the byte count in that encoding, <c>CodePoints</c> counts surrogate pairs once,
    /// <c>CharactersNoSpaces</c> counts the code points that aren't whitespace.
    /// </summary>
    public static TextCountResult Count(string text, Encoding? encoding = null, Work? work = null)
    {
        work ??= Work.None;
        text ??= "";
        encoding ??= new UTF8Encoding(false);
        long codePoints = 0, charsNoSpaces = 0, words = 0, lines = 0, sentences = 0;
        bool curWordText = false, curWordLetter = false, sentenceHasText = false, endPending = false;
        int n = text.Length;
        for (int i = 0; i < n; i++)
        {
            char c = text[i];
            // Every 65,536 code units, check for cancellation and report progress; the total is 2n
            // because the grapheme pass reports the second half.
            if ((i & 0xFFFF) == 0) { work.Check(); work.Report(i, n * 2L); }
            bool isSurrogatePair = char.IsHighSurrogate(c) && i + 1 < n && char.IsLowSurrogate(text[i + 1]);
            codePoints++;
            bool isWs = char.IsWhiteSpace(c);
            if (!isWs) charsNoSpaces++;
            bool isLetterOrDigit = isSurrogatePair ? char.IsLetterOrDigit(text, i) : char.IsLetterOrDigit(c);
            if (isWs)
            {
                // A word needs at least one letter or digit, so runs of only punctuation are not
                // counted.
                if (curWordText && curWordLetter) words++;
                curWordText = curWordLetter = false;
                if (endPending) { sentences++; endPending = false; sentenceHasText = false; }
            }
            else
            {
                curWordText = true;
                if (isLetterOrDigit) curWordLetter = true;
                bool isEnder = c is '.' or '!' or '?' or '…' or '。';
                // A sentence ends only on a terminator that follows a letter or digit, so a bare
                // "..." or "?!" opening the text counts nothing.
                if (isEnder) { if (sentenceHasText) endPending = true; }
                else if (endPending && c is '"' or '\'' or ')' or ']' or '’' or '”') { }
                else { endPending = false; if (isLetterOrDigit) sentenceHasText = true; }
            }
            // A "\r\n" pair counts once at its '\n'; a lone '\r' counts as its own break.
            if (c == '\n' || (c == '\r' && (i + 1 >= n || text[i + 1] != '\n')))
                lines++;
            // Skip the low surrogate so a pair counts once as a code point and is never seen again
            // as whitespace or a line break.
            if (isSurrogatePair) i++;
        }
        if (curWordText && curWordLetter) words++;
        // Text whose last sentence lacks trailing whitespace, or has no terminator at all, still
        // counts one sentence.
        if (endPending || sentenceHasText) sentences++;
        // Text without a final newline adds one more line; empty text gives zero lines.
        bool endsMid = n > 0 && text[^1] is not ('\n' or '\r');
        if (endsMid) lines++;
        long graphemes = Graphemes(text, work);
        long bytes = ByteCount(text, encoding);
        work.Report(1.0);
        return new(n, codePoints, graphemes, charsNoSpaces, words, lines, sentences, bytes, encoding.WebName);
    }

    /// <summary>Grapheme-cluster (user-perceived character) count — UAX #29 via <see cref="StringInfo"/>.</summary>
    public static long Graphemes(string text, Work? work = null)
    {
        work ??= Work.None;
        text ??= "";
        var span = text.AsSpan();
        long count = 0;
        int steps = 0;
        while (!span.IsEmpty)
        {
            int len = StringInfo.GetNextTextElementLength(span);
            span = span[len..];
            count++;
            // Progress continues from n up to 2n, e.g. for n = 100 with 30 units left it reports
            // 170 of 200.
            if (((++steps) & 0xFFFF) == 0) { work.Check(); work.Report(text.Length * 2L - span.Length, text.Length * 2L); }
        }
        return count;
    }

    /// <summary>Byte count = bytes the text occupies when encoded with <c>encoding</c>.</summary>
    public static long ByteCount(string text, Encoding encoding)
    {
        ArgumentNullException.ThrowIfNull(encoding);
        int cp = encoding.CodePage;
        // Unicode encodings count directly; every other code page goes through
        // TextEncodings.CountBytes.
        bool builtIn = cp is 1200 or 1201 or 12000 or 12001 or 65001; // UTF-16 LE/BE, UTF-32 LE/BE, UTF-8
        return builtIn ? encoding.GetByteCount(text ?? "") : TextEncodings.CountBytes(text ?? "", encoding);
    }
}
