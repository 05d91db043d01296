/*
 * Compares two texts line by line and can render the result as a unified patch. Compare splits
 * each text into lines with their endings and gives equal normalised lines equal ids. It sets
 * aside lines found on only one side, runs Myers over the rest, then walks both sides to emit
 * Same, Changed, Removed and Added rows. Changed rows get inline spans from a second Myers run
 * over pieces of the two lines. ToUnified groups the non-Same rows into hunks with context, and
 * Unified chains the two calls; the Work object is polled through Check and given progress through
 * Report throughout.
 */
using System.Text;

namespace Anvil.Core.Diff;

/// <summary>Line-oriented diff between two texts.</summary>
public static class TextDiff
{
    // Past this many pieces in a pair of lines, inline granularity stops being useful.
    private const int MaxInlinePieces = 20000;
    /// <summary>
    /// One shared empty array, used for rows without inline spans and for lines where no piece
    /// changed.
    /// </summary>
    private static readonly DiffSpan[] NoSpans = Array.Empty<DiffSpan>();

    /// <summary>
    /// Rows carry 1-based line numbers, with 0 meaning the row has no line on that side.
    /// </summary>
    public static DiffResult Compare(string left, string right, DiffOptions? options = null, Work? work = null)
    {
        ArgumentNullException.ThrowIfNull(left);
        ArgumentNullException.ThrowIfNull(right);
        options ??= new DiffOptions();
        work ??= Work.None;

        work.Check();
        // A final line terminator yields no empty last line, so "a\nb\n" and "a\nb" both give two
        // lines; an empty text gives none.
        var (l, le) = SplitLines(left);
        var (r, re) = SplitLines(right);
        work.Report(0.05);

        // Number the lines: equal text gets equal numbers within one comparison. The normalised text
        // is the key, looked up in one table per line ending.
        var ids = new[]
        {
            new Dictionary<string, int>(StringComparer.Ordinal),
            new Dictionary<string, int>(StringComparer.Ordinal),
            new Dictionary<string, int>(StringComparer.Ordinal),
            new Dictionary<string, int>(StringComparer.Ordinal),
        };
        var next = 0;
        // The table is picked by the line ending's enum value, so lines that differ only in ending
        // get different ids unless IgnoreLineEndings sends every line to the None table; next is
        // shared by both calls, so ids are comparable across sides.
        int[] Number(string[] lines, DiffLineEnding[] ends)
        {
            var numbers = new int[lines.Length];
            for (var i = 0; i < lines.Length; i++)
            {
                // Polls Check once every 4096 lines.
                if ((i & 0xFFF) == 0) work.Check();
                var table = ids[options.IgnoreLineEndings ? (int)DiffLineEnding.None : (int)ends[i]];
                // With IgnoreCase and IgnoreLeadingTrailingWhitespace, "Foo " and "foo" both
                // become "FOO" and so share an id.
                var key = Normalise(lines[i], options);
                if (!table.TryGetValue(key, out var id)) table[key] = id = next++;
                numbers[i] = id;
            }
            return numbers;
        }
        var A = Number(l, le);
        var B = Number(r, re);
        work.Report(0.2);

        // Indexed by id, and sized by next because ids run from 0 to next-1.
        var onLeft = new bool[next];
        var onRight = new bool[next];
        foreach (var id in A) onLeft[id] = true;
        foreach (var id in B) onRight[id] = true;
        var changedL = new bool[A.Length];
        var changedR = new bool[B.Length];
        (var a, var mapA) = Keep(A, onRight, changedL);
        (var b, var mapB) = Keep(B, onLeft, changedR);

        // Only lines that occur on both sides can matter to the middle.
        var chL = new bool[a.Length];
        var chR = new bool[b.Length];
        // Myers sees only the reduced sequences and marks in chL and chR; its return value goes
        // unchanged into the result.
        var exact = Myers.Run(a, b, chL, chR, work);
        // After this, changedL and changedR are true for every line that is not part of the common
        // sequence: both the lines missing from the other side and those Myers marked as changed.
        for (var i = 0; i < a.Length; i++) if (chL[i]) changedL[mapA[i]] = true;
        for (var i = 0; i < b.Length; i++) if (chR[i]) changedR[mapB[i]] = true;
        work.Report(0.8);

        // Walk both lists in order; lines only on one side are added or removed, and between two
        // anchors we pair what is left over positionally.
        var rows = new List<DiffRow>(Math.Max(A.Length, B.Length));
        var same = 0; var added = 0; var removed = 0; var changed = 0;
        var i0 = 0; var j0 = 0;
        while (i0 < A.Length || j0 < B.Length)
        {
            // Every 1024 rows, polls Check and reports progress across the last fifth, from 0.8 to
            // 1.
            if ((rows.Count & 0x3FF) == 0) { work.Check(); work.Report(0.8 + 0.2 * (i0 + j0) / Math.Max(1, A.Length + B.Length)); }
            // An unchanged line on each side is paired as Same; this relies on the unchanged lines
            // forming the same sequence, in the same order, on both sides.
            if (i0 < A.Length && j0 < B.Length && !changedL[i0] && !changedR[j0])
            {
                rows.Add(new DiffRow(DiffKind.Same, i0 + 1, j0 + 1, l[i0], r[j0], NoSpans, NoSpans, le[i0], re[j0]));
                same++; i0++; j0++;
                continue;
            }
            var i1 = i0;
            var j1 = j0;
            while (i1 < A.Length && changedL[i1]) i1++;
            while (j1 < B.Length && changedR[j1]) j1++;
            // Pairs changed runs by position: 3 changed left lines against 1 changed right line
            // give one Changed row and then two Removed rows, so the two sides of a Changed row
            // need not resemble each other.
            var paired = Math.Min(i1 - i0, j1 - j0);
            for (var k = 0; k < paired; k++)
            {
                var (ls, rs) = InlineSpans(l[i0 + k], r[j0 + k], options, work);
                rows.Add(new DiffRow(DiffKind.Changed, i0 + k + 1, j0 + k + 1, l[i0 + k], r[j0 + k], ls, rs, le[i0 + k], re[j0 + k]));
                changed++;
            }
            for (var k = i0 + paired; k < i1; k++)
            {
                rows.Add(new DiffRow(DiffKind.Removed, k + 1, 0, l[k], null, NoSpans, NoSpans, le[k], DiffLineEnding.None));
                removed++;
            }
            for (var k = j0 + paired; k < j1; k++)
            {
                rows.Add(new DiffRow(DiffKind.Added, 0, k + 1, null, r[k], NoSpans, NoSpans, DiffLineEnding.None, re[k]));
                added++;
            }
            i0 = i1; j0 = j1;
        }
        work.Report(1);

        return new DiffResult(rows, same, added, removed, changed, exact);
    }

    // Remove the lines that cannot match anything on the other side, remembering where they were.
    private static (int[] Ids, int[] Map) Keep(int[] ids, bool[] onOtherSide, bool[] changed)
    {
        var kept = 0;
        foreach (var id in ids) if (onOtherSide[id]) kept++;
        var outIds = new int[kept];
        var map = new int[kept];
        var j = 0;
        for (var i = 0; i < ids.Length; i++)
        {
            if (onOtherSide[ids[i]]) { outIds[j] = ids[i]; map[j++] = i; }
            else changed[i] = true;
        }
        return (outIds, map);
    }

    /// <summary>
    /// "\r\n" counts as one CrLf ending, and a lone '\r' or '\n' counts as its own ending:
    /// "a\r\nb\r" gives ["a","b"] with [CrLf, Cr].
    /// </summary>
    private static (string[] Lines, DiffLineEnding[] Endings) SplitLines(string text)
    {
        var lines = new List<string>();
        var endings = new List<DiffLineEnding>();
        var start = 0;
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (c is '\n' or '\r')
            {
                lines.Add(text[start..i]);
                if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') { endings.Add(DiffLineEnding.CrLf); i++; }
                else endings.Add(c == '\n' ? DiffLineEnding.Lf : DiffLineEnding.Cr);
                start = i + 1;
            }
        }
        // A trailing fragment with no terminator is kept with ending None, which ToUnified turns
        // into the no-newline marker.
        if (start < text.Length) { lines.Add(text[start..]); endings.Add(DiffLineEnding.None); }
        return (lines.ToArray(), endings.ToArray());
    }

    /// <summary>
    /// IgnoreAllWhitespace takes precedence over trimming, and case is folded with
    /// ToUpperInvariant.
    /// </summary>
    private static string Normalise(string line, DiffOptions o)
    {
        var s = line;
        if (o.IgnoreAllWhitespace)
        {
            // The Any check skips building a new string when the line has no whitespace.
            if (s.Any(char.IsWhiteSpace))
            {
                var sb = new StringBuilder(s.Length);
                foreach (var c in s) if (!char.IsWhiteSpace(c)) sb.Append(c);
                s = sb.ToString();
            }
        }
        else if (o.IgnoreLeadingTrailingWhitespace) s = s.Trim();
        if (o.IgnoreCase) s = s.ToUpperInvariant();
        return s;
    }

    // Which pieces changed on each side, as one flat span list per side.
    private static (IReadOnlyList<DiffSpan> Left, IReadOnlyList<DiffSpan> Right) InlineSpans(string left, string right, DiffOptions o, Work work)
    {
        var leftPieces = Pieces(left, o);
        var rightPieces = Pieces(right, o);
        // Past the cap, each line is marked as one span from its first to its last compared
        // character.
        if (leftPieces.Count + rightPieces.Count > MaxInlinePieces) return (Whole(left, o), Whole(right, o));
        // One table serves both lines, so equal pieces on either side share an id.
        var ids = new Dictionary<string, int>(StringComparer.Ordinal);
        int[] Ids(string line, List<DiffSpan> p)
        {
            var numbers = new int[p.Count];
            for (var i = 0; i < numbers.Length; i++)
            {
                var key = line.Substring(p[i].Start, p[i].Length);
                if (o.IgnoreCase) key = key.ToUpperInvariant();
                if (!ids.TryGetValue(key, out var id)) ids[key] = id = ids.Count;
                numbers[i] = id;
            }
            return numbers;
        }
        var li = Ids(left, leftPieces);
        var ri = Ids(right, rightPieces);
        var changedLeft = new bool[li.Length];
        var changedRight = new bool[ri.Length];
        Myers.Run(li, ri, changedLeft, changedRight, work);
        return (Merge(leftPieces, changedLeft), Merge(rightPieces, changedRight));

        // Joins changed pieces that touch: (0,3) and (3,1) become (0,4). Pieces with an unchanged
        // piece or skipped whitespace between them stay separate spans.
        static IReadOnlyList<DiffSpan> Merge(List<DiffSpan> pieces, bool[] changed)
        {
            List<DiffSpan>? spans = null;
            for (var i = 0; i < pieces.Count; i++)
            {
                if (!changed[i]) continue;
                spans ??= new List<DiffSpan>();
                // Adjacent changed pieces are one span on screen.
                if (spans.Count > 0 && spans[^1].Start + spans[^1].Length == pieces[i].Start)
                    spans[^1] = new DiffSpan(spans[^1].Start, spans[^1].Length + pieces[i].Length);
                else spans.Add(pieces[i]);
            }
            // NoSpans is returned when no piece changed.
            return (IReadOnlyList<DiffSpan>?)spans ?? NoSpans;
        }
    }

    // The changed part is the whole line, less the ends that the whitespace options ignore.
    private static IReadOnlyList<DiffSpan> Whole(string line, DiffOptions o)
    {
        var a = 0;
        var b = line.Length;
        if (o.IgnoreLeadingTrailingWhitespace || o.IgnoreAllWhitespace) while (a < b && char.IsWhiteSpace(line[a])) a++;
        if (o.IgnoreLeadingTrailingWhitespace || o.IgnoreAllWhitespace) while (b > a && char.IsWhiteSpace(line[b - 1])) b--;
        return b > a ? new[] { new DiffSpan(a, b - a) } : NoSpans;
    }

    /// <summary>
    /// At Word granularity, a run of letters, digits and '_' is one piece and so is a run of
    /// whitespace: "ab  c" gives (0,2), (2,2), (4,1). Every other character is its own piece, with
    /// a surrogate pair kept whole.
    /// </summary>
    private static List<DiffSpan> Pieces(string line, DiffOptions o)
    {
        var pieces = new List<DiffSpan>();
        var start = 0;
        var end = line.Length;
        // With whitespace ignored, the whitespace at both ends of the line takes no part in the comparison.
        if (o.IgnoreLeadingTrailingWhitespace || o.IgnoreAllWhitespace) while (start < end && char.IsWhiteSpace(line[start])) start++;
        if (o.IgnoreLeadingTrailingWhitespace || o.IgnoreAllWhitespace) while (end > start && char.IsWhiteSpace(line[end - 1])) end--;
        var i = start;
        while (i < end)
        {
            var c = line[i];
            var s = i;
            if (char.IsWhiteSpace(c))
            {
                if (o.Granularity == DiffGranularity.Character) i++;
                else while (i < end && char.IsWhiteSpace(line[i])) i++;
                // Under IgnoreAllWhitespace, whitespace is stepped over without becoming a piece,
                // so it never shows as changed.
                if (o.IgnoreAllWhitespace) continue;
            }
            else if (o.Granularity == DiffGranularity.Word && (char.IsLetterOrDigit(c) || c == '_'))
                while (i < end && (char.IsLetterOrDigit(line[i]) || line[i] == '_')) i++;
            else i += char.IsHighSurrogate(c) && i + 1 < end && char.IsLowSurrogate(line[i + 1]) ? 2 : 1;
            pieces.Add(new DiffSpan(s, i - s));
        }
        return pieces;
    }

    /// <summary>Render a result as a unified patch: context lines, with <c>-</c> and <c>+</c> runs.</summary>
    public static string ToUnified(DiffResult result, int context = 3, string leftName = "left", string rightName = "right", Work? work = null)
    {
        ArgumentNullException.ThrowIfNull(result);
        if (context < 0) throw new ArgumentOutOfRangeException(nameof(context));
        work ??= Work.None;
        var rows = result.Rows;
        // An empty string is returned, with no headers, when result.Identical is set.
        if (result.Identical) return "";

        var sb = new StringBuilder();
        void Line(char mark, string text, bool noNewlineAtEnd)
        {
            sb.Append(mark).Append(text).Append('\n');
            if (noNewlineAtEnd) sb.Append("\\ No newline at end of file\n");
        }
        sb.Append("--- ").Append(leftName).Append('\n');
        sb.Append("+++ ").Append(rightName).Append('\n');

        // A line without a final newline gets the marker, but only where it really is the last line.
        var leftLast = 0; var rightLast = 0;
        // Scans backward for the last real line number on each side; it stays 0 for a side that
        // has no lines.
        for (var i = rows.Count - 1; i >= 0 && (leftLast == 0 || rightLast == 0); i--)
        {
            if (leftLast == 0) leftLast = rows[i].LeftNumber;
            if (rightLast == 0) rightLast = rows[i].RightNumber;
        }

        var e = 0;
        // A count of 1 omits the count, giving "5", while other counts give "5,3" or "5,0".
        string Range(int start, int count) => count == 1 ? start.ToString() : $"{start},{count}";
        // For a hunk with no lines on one side, this gives the number of the last line before it
        // on that side, or 0 at the top of the file.
        int LastNumberBefore(IReadOnlyList<DiffRow> rows, int index, bool leftSide)
        {
            for (var i = index - 1; i >= 0; i--)
            {
                var number = leftSide ? rows[i].LeftNumber : rows[i].RightNumber;
                if (number > 0) return number;
            }
            return 0;
        }
        while (e < rows.Count)
        {
            work.Check();
            while (e < rows.Count && rows[e].Kind == DiffKind.Same) e++;
            if (e == rows.Count) break;
            // The hunk opens up to context Same rows before the first change.
            var from = Math.Max(0, e - context);
            var to = e;
            while (to < rows.Count)
            {
                while (to < rows.Count && rows[to].Kind != DiffKind.Same) to++;
                var next = to;
                while (next < rows.Count && rows[next].Kind == DiffKind.Same && next - to <= 2L * context) next++;
                if (next >= rows.Count || rows[next].Kind == DiffKind.Same || next - to > 2L * context) break;
                to = next;
            }
            // Trailing context is capped at the row count; long is used here for the same reason.
            var last = (int)Math.Min(rows.Count, (long)to + context);
            var l1 = 0; var r1 = 0; var lc = 0; var rc = 0;
            {
                // Counts each side's lines in the hunk and takes the first line number found on
                // each side as the hunk's start.
                for (var i = from; i < last; i++)
                {
                    if (rows[i].LeftNumber > 0 && lc++ == 0) l1 = rows[i].LeftNumber;
                    if (rows[i].RightNumber > 0 && rc++ == 0) r1 = rows[i].RightNumber;
                }
            }
            // A hunk with no lines on one side still needs a start line to anchor the range on.
            if (lc == 0) l1 = LastNumberBefore(rows, from, true);
            if (rc == 0) r1 = LastNumberBefore(rows, from, false);
            sb.Append("@@ -").Append(Range(l1, lc)).Append(" +").Append(Range(r1, rc)).Append(" @@\n");
            for (var i = from; i < last; )
            {
                if (rows[i].Kind == DiffKind.Same)
                {
                    // A Same row gets the marker only when neither side has a final newline, since
                    // one shared line cannot show a difference in ending.
                    Line(' ', rows[i].Left!, rows[i].LeftNumber == leftLast && rows[i].LeftEnding == DiffLineEnding.None && rows[i].RightEnding == DiffLineEnding.None);
                    i++; continue;
                }
                var j = i;
                while (j < last && rows[j].Kind != DiffKind.Same) j++;
                // Within a block of changes, all '-' lines come before all '+' lines, so a Changed
                // row is split across the two lists.
                for (var k = i; k < j; k++) if (rows[k].Left is not null) Line('-', rows[k].Left!, rows[k].LeftNumber == leftLast && rows[k].LeftEnding == DiffLineEnding.None);
                for (var k = i; k < j; k++) if (rows[k].Right is not null) Line('+', rows[k].Right!, rows[k].RightNumber == rightLast && rows[k].RightEnding == DiffLineEnding.None);
                i = j;
            }
            // The next hunk starts after this one's trailing context; because separate hunks are
            // more than 2*context rows apart, their context never overlaps.
            e = last;
        }
        return sb.ToString();
    }

    /// <summary>
    /// The same Work object serves both the comparison and the rendering.
    /// </summary>
    public static string Unified(string left, string right, DiffOptions? options = null, int context = 3, string leftName = "left", string rightName = "right", Work? work = null)
        => ToUnified(Compare(left, right, options, work), context, leftName, rightName, work);
}
