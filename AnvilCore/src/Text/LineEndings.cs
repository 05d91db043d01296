using System.Text;

namespace Anvil.Core.Text;

/// <summary>What one file uses for the ends of its lines.</summary>
public sealed record EolReport(long Lf, long CrLf, long Cr, EolKind Kind, string Description);

/// <summary>Reads and rewrites which characters end the lines: LF is Unix and macOS, CRLF Windows, CR the old Mac.</summary>
public static class LineEndings
{
    /// <summary>What is written for a line ending of this kind.</summary>
    public static string Characters(Eol eol) => eol == Eol.CrLf ? "\r\n" : eol == Eol.Cr ? "\r" : "\n";

    /// <summary>The name shown for each kind.</summary>
    public static string Name(Eol eol) => eol == Eol.CrLf ? "CRLF (Windows)" : eol == Eol.Cr ? "CR (classic Mac)" : "LF (Unix and macOS)";

    private static string N(long v) => v.ToString("N0", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>How many of each ending there are and what it comes to. A file with none of them is a single line.</summary>
    public static EolReport Detect(string text, Work work = null)
    {
        work ??= Work.None;
        text ??= "";
        long lf = 0, crlf = 0, cr = 0;
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (c == '\n')
            {
                lf++;
            }
            else if (c == '\r')
            {
                // CRLF is counted once and the LF skipped, so "a\r\nb" gives crlf 1 and lf 0.
                if (i + 1 < text.Length && text[i + 1] == '\n')
                {
                    crlf++;
                    i++;
                }
                else
                {
                    cr++;
                }
            }
            // The mask is 2^20 - 1, so cancellation is checked about once per million characters.
            if ((i & (1 << 20) - 1) == 0)
            {
                work.Check();
            }
        }
        int kinds = (lf > 0 ? 1 : 0) + (crlf > 0 ? 1 : 0) + (cr > 0 ? 1 : 0);
        // Exactly one kind present names that kind; two or more give Mixed, none gives None.
        EolKind kind = kinds == 0 ? EolKind.None : kinds > 1 ? EolKind.Mixed : lf > 0 ? EolKind.Lf : crlf > 0 ? EolKind.CrLf : EolKind.Cr;
        string desc = kind switch
        {
            EolKind.None => "No line endings (a single line).",
            EolKind.Lf => $"LF (Unix and macOS) throughout: {N(lf)}.",
            EolKind.CrLf => $"CRLF (Windows) throughout: {N(crlf)}.",
            EolKind.Cr => $"CR (classic Mac) throughout: {N(cr)}.",
            _ => "Mixed line endings: " + string.Join(", ", new[] { (lf, "LF"), (crlf, "CRLF"), (cr, "CR") }.Where(p => p.Item1 > 0).Select(p => N(p.Item1) + " " + p.Item2)) + ".",
        };
        return new EolReport(lf, crlf, cr, kind, desc);
    }

    /// <summary>The same text with every line ending replaced by the chosen one, mixed endings made consistent.</summary>
    public static string Convert(string text, Eol target, Work work = null)
    {
        work ??= Work.None;
        text ??= "";
        string end = Characters(target);
        // The extra fortieth leaves room for one-character endings growing to two, such as LF to
        // CRLF.
        var sb = new StringBuilder(text.Length + text.Length / 40);
        int start = 0, done = 0;
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (c == '\n' || c == '\r')
            {
                sb.Append(text, start, i - start).Append(end);
                // A CR directly followed by LF is one ending and gets one replacement.
                if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n')
                {
                    i++;
                }
                start = i + 1;
                if ((++done & 4095) == 0)
                {
                    work.Check();
                    work.Report(i, text.Length);
                }
            }
        }
        sb.Append(text, start, text.Length - start);
        work.Report(1);
        return sb.ToString();
    }

    /// <summary>The same, streaming, for a file that would be too large to hold twice.</summary>
    public static void Convert(System.IO.TextReader input, System.IO.TextWriter output, Eol target, Work work = null)
    {
        System.ArgumentNullException.ThrowIfNull(input);
        System.ArgumentNullException.ThrowIfNull(output);
        work ??= Work.None;
        string end = Characters(target);
        var buf = new char[1 << 16];
        bool heldCr = false;
        int n;
        while ((n = input.Read(buf, 0, buf.Length)) > 0)
        {
            work.Check();
            int start = 0;
            for (int i = 0; i < n; i++)
            {
                char c = buf[i];
                // A CR that ended the previous chunk is held, so an LF that starts this chunk is
                // skipped rather than written as a second ending.
                if (heldCr)
                {
                    heldCr = false;
                    if (c == '\n')
                    {
                        // Moving start past the LF drops it, since its ending was already written
                        // with the CR.
                        start = i + 1;
                        continue;
                    }
                }
                if (c == '\n' || c == '\r')
                {
                    output.Write(buf, start, i - start);
                    output.Write(end);
                    if (c == '\r')
                    {
                        heldCr = true;
                    }
                    start = i + 1;
                }
            }
            // The rest of the chunk after the last ending is written now; nothing but the CR flag
            // is carried to the next read.
            if (start < n)
            {
                output.Write(buf, start, n - start);
            }
        }
        output.Flush();
        work.Report(1);
    }
}
