using System.Globalization;
using System.Text;

namespace Anvil.Core.Text;

/// <summary>What to sort the lines by.</summary>
public sealed record SortOptions(SortBy By = SortBy.Text, bool Descending = false, bool IgnoreCase = false);

/// <summary>
/// Line operations on text: stable sorting, also by runs of numbers inside text,
/// removing duplicates, reversing, trimming each line, removing empty ones, and numbering.
/// </summary>
public static class LineTools
{
    private static List<string> Lines(string text, Work work)
    {
        var spans = TextLines.Split(text);
        var list = new List<string>(spans.Count);
        for (int i = 0; i < spans.Count; i++)
        {
            list.Add(text.Substring(spans[i].Start, spans[i].Length));
            if ((i & 4095) == 0)
            {
                work.Check();
            }
        }
        return list;
    }

    /// <summary>
    /// The lines joined back together, ending with a break when the original did. That ending
    /// is why running a tool over text does not leave an empty line hanging on the end.
    /// </summary>
    private static string Join(IReadOnlyList<string> lines, string original, Work work)
    {
        // Every joined line uses the first ending found in the original, so mixed endings come out
        // all the same.
        string sep = TextLines.FirstEol(original);
        var sb = new StringBuilder(original.Length + 16);
        for (int i = 0; i < lines.Count; i++)
        {
            if (i > 0)
            {
                sb.Append(sep);
            }
            sb.Append(lines[i]);
            if ((i & 4095) == 0)
            {
                work.Check();
                work.Report(i, lines.Count);
            }
        }
        // With no lines left, no trailing break is added, so removing every line gives an empty
        // string.
        if (TextLines.EndsWithEol(original) && lines.Count > 0)
        {
            sb.Append(sep);
        }
        work.Report(1);
        return sb.ToString();
    }

    /// <summary>Sorts the lines. The sort is stable, so rows that compare alike keep the order they were typed in, and it can be cancelled while it runs.</summary>
    public static string Sort(string text, SortOptions options = null, Work work = null)
    {
        work ??= Work.None;
        options ??= new SortOptions();
        text ??= "";
        var lines = Lines(text, work);
        // Case-insensitive order is by ordinal upper-case comparison, not by culture.
        var ordinal = options.IgnoreCase ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;
        Comparison<string> cmp = options.By switch
        {
            SortBy.NaturalNumbers => (a, b) => NaturalCompare(a, b, options.IgnoreCase),
            SortBy.Length => (a, b) => a.Length == b.Length ? ordinal.Compare(a, b) : a.Length.CompareTo(b.Length),
            _ => ordinal.Compare,
        };
        // The array sort is not stable, so it sorts the row numbers instead and breaks any
        // tie by where the row was, which puts the lines back in their original order.
        int[] order = new int[lines.Count];
        for (int i = 0; i < order.Length; i++)
        {
            order[i] = i;
        }
        work.Report(0);
        int calls = 0;
        try
        {
            Array.Sort(order, (x, y) =>
            {
                // The check runs once every 65,536 comparisons to keep its cost out of the sort.
                if ((++calls & 65535) == 0)
                {
                    work.Check();
                }
                int c = cmp(lines[x], lines[y]);
                if (options.Descending)
                {
                    c = -c;
                }
                // Ties fall back to the original row number, after any reversal, so equal lines
                // keep their order even when descending.
                return c != 0 ? c : x.CompareTo(y);
            });
        }
        catch (InvalidOperationException e) when (e.InnerException is OperationCanceledException)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
        }
        var sorted = new string[order.Length];
        for (int i = 0; i < order.Length; i++)
        {
            sorted[i] = lines[order[i]];
        }
        return Join(sorted, text, work);
    }

    /// <summary>Compares two lines that can contain numbers: digit runs are compared as numbers (9 before 10, 007 the same as 7), the rest character by character.</summary>
    public static int NaturalCompare(string a, string b, bool ignoreCase = false)
    {
        ArgumentNullException.ThrowIfNull(a);
        ArgumentNullException.ThrowIfNull(b);
        int i = 0, j = 0;
        while (i < a.Length && j < b.Length)
        {
            char ca = a[i], cb = b[j];
            if (ca is >= '0' and <= '9' && cb is >= '0' and <= '9')
            {
                int s1 = i, s2 = j;
                while (i < a.Length && a[i] is >= '0' and <= '9')
                {
                    i++;
                }
                while (j < b.Length && b[j] is >= '0' and <= '9')
                {
                    j++;
                }
                // Leading zeros are dropped, so after that a longer digit run is the larger number
                // and runs of equal length compare digit by digit, with no overflow for any
                // length: "10" against "9" is decided by length 2 against 1.
                var n1 = a.AsSpan(s1, i - s1).TrimStart('0');
                var n2 = b.AsSpan(s2, j - s2).TrimStart('0');
                if (n1.Length != n2.Length)
                {
                    return n1.Length.CompareTo(n2.Length);
                }
                int c = n1.SequenceCompareTo(n2);
                if (c != 0)
                {
                    return c;
                }
                // Equal numbers continue straight away, because i and j already stand past both
                // digit runs.
                continue;
            }
            if (ignoreCase)
            {
                ca = char.ToUpperInvariant(ca);
                cb = char.ToUpperInvariant(cb);
            }
            if (ca != cb)
            {
                return ca.CompareTo(cb);
            }
            i++;
            j++;
        }
        // When one line runs out first, the shorter remainder sorts first.
        int rest = (a.Length - i).CompareTo(b.Length - j);
        if (rest != 0)
        {
            return rest;
        }
        // Lines equal by this order, such as "007" and "7", are still told apart ordinally,
        // keeping the order total.
        return ignoreCase ? string.Compare(a, b, StringComparison.OrdinalIgnoreCase) : string.CompareOrdinal(a, b);
    }

    /// <summary>Keeps the first line of every group that matches, in the order they come. <paramref name="removed"/> is how many were taken out.</summary>
    public static string RemoveDuplicates(string text, bool ignoreCase, out int removed, Work work = null)
    {
        work ??= Work.None;
        text ??= "";
        var lines = Lines(text, work);
        // The first line of each group is kept as written; with ignoreCase, "Abc" stays and a
        // later "ABC" goes.
        var seen = new HashSet<string>(ignoreCase ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
        var kept = new List<string>(lines.Count);
        foreach (var line in lines)
        {
            if (seen.Add(line))
            {
                kept.Add(line);
            }
        }
        removed = lines.Count - kept.Count;
        return Join(kept, text, work);
    }

    /// <summary>Keeps the first instance of each line and drops the rest, in the order the lines came.</summary>
    public static string RemoveDuplicates(string text, bool ignoreCase = false, Work work = null) => RemoveDuplicates(text, ignoreCase, out _, work);

    /// <summary>The lines in the opposite order.</summary>
    public static string Reverse(string text, Work work = null)
    {
        work ??= Work.None;
        text ??= "";
        var lines = Lines(text, work);
        lines.Reverse();
        return Join(lines, text, work);
    }

    /// <summary>Removes white space from the ends of every line.</summary>
    public static string Trim(string text, TrimSide side = TrimSide.Both, Work work = null)
    {
        work ??= Work.None;
        text ??= "";
        var lines = Lines(text, work);
        for (int i = 0; i < lines.Count; i++)
        {
            lines[i] = side switch
            {
                TrimSide.Start => lines[i].TrimStart(),
                TrimSide.End => lines[i].TrimEnd(),
                _ => lines[i].Trim(),
            };
        }
        return Join(lines, text, work);
    }

    /// <summary>Takes out the lines that hold nothing.</summary>
    public static string RemoveEmpty(string text, bool blankCountsAsEmpty = true, Work work = null)
    {
        work ??= Work.None;
        text ??= "";
        var lines = Lines(text, work);
        lines.RemoveAll(l => blankCountsAsEmpty ? string.IsNullOrWhiteSpace(l) : l.Length == 0);
        return Join(lines, text, work);
    }

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Puts a number at the start of each line. Padding 0 makes every number the same width; a positive number sets that width.</summary>
    public static string Number(string text, long start = 1, int padWidth = -1, string separator = ". ", char padChar = ' ', Work work = null)
    {
        work ??= Work.None;
        text ??= "";
        separator ??= "";
        var lines = Lines(text, work);
        // A negative width means no padding and 0 means pad to the widest number.
        if (padWidth > 100)
        {
            throw new InputException("The padding width can be at most 100.", 0, 0);
        }
        long last;
        try
        {
            // The last number is start plus lines minus one; checked makes an overflow past
            // long.MaxValue an InputException.
            last = checked(start + Math.Max(lines.Count - 1, 0));
        }
        catch (OverflowException)
        {
            throw new InputException("The starting number is too large.", 0, 0);
        }
        // With padding 0, starting at 8 over 5 lines gives numbers 8 to 12 and width 2, so " 8"
        // lines up under "12"; taking the start length also covers a negative start such as -5.
        int width = padWidth == 0 ? Math.Max(start.ToString(Inv).Length, last.ToString(Inv).Length) : Math.Max(padWidth, 0);
        for (int i = 0; i < lines.Count; i++)
        {
            lines[i] = (start + i).ToString(Inv).PadLeft(width, padChar) + separator + lines[i];
        }
        return Join(lines, text, work);
    }
}
