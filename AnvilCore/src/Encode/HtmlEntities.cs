using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Anvil.Core.Encode;

/// <summary>What HTML encoding writes beyond the five characters it always escapes (&amp; &lt; &gt; " ').</summary>
public enum HtmlEncodeMode { CoreOnly, Named, Decimal, Hex }

/// <summary>
/// HTML character references, both ways, over <see cref="HtmlEntityTable"/>.
/// </summary>
public static class HtmlEntities
{
    /// <summary>Name to the text it stands for, the names valid without a semicolon, and the preferred name per code point.</summary>
    private static readonly (Dictionary<string, string> Text, HashSet<string> Legacy, Dictionary<int, string> Preferred) Table = Load();

    private static (Dictionary<string, string>, HashSet<string>, Dictionary<int, string>) Load()
    {
        var text = new Dictionary<string, string>(HtmlEntityTable.Count, StringComparer.Ordinal);
        var legacy = new HashSet<string>(StringComparer.Ordinal);
        var preferred = new Dictionary<int, string>();
        foreach (var entry in HtmlEntityTable.Data.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            // "name*!=hex1+hex2": '*' marks the name to write for that code point, '!' a name that
            // is also read without its semicolon.
            int eq = entry.IndexOf('=');
            string head = entry[..eq];
            string name = head.TrimEnd('*', '!');
            var points = entry[(eq + 1)..].Split('+');
            var sb = new StringBuilder();
            foreach (var p in points) sb.Append(char.ConvertFromUtf32(int.Parse(p, NumberStyles.HexNumber)));
            text[name] = sb.ToString();
            if (head.Contains('!')) legacy.Add(name);
            if (head.Contains('*') && points.Length == 1) preferred[int.Parse(points[0], NumberStyles.HexNumber)] = name;
        }
        return (text, legacy, preferred);
    }

    /// <summary>
    /// Escape &amp; &lt; &gt; " and ' always; every non-ASCII character is then left as it is
    /// (<see cref="HtmlEncodeMode.CoreOnly"/>), written by name where HTML has one and as a decimal
    /// reference otherwise (<see cref="HtmlEncodeMode.Named"/>), or as a decimal or hex reference.
    /// </summary>
    public static string Encode(string text, HtmlEncodeMode mode)
    {
        text ??= "";
        var sb = new StringBuilder(text.Length + 16);
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            switch (c)
            {
                case '&': sb.Append("&amp;"); continue;
                case '<': sb.Append("&lt;"); continue;
                case '>': sb.Append("&gt;"); continue;
                case '"': sb.Append("&quot;"); continue;
                case '\'': sb.Append("&#39;"); continue;
            }
            if (c < 0x80 || mode == HtmlEncodeMode.CoreOnly) { sb.Append(c); continue; }
            // A surrogate pair is one code point and one reference; a lone surrogate is written as
            // its own value.
            int cp = char.IsHighSurrogate(c) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1])
                ? char.ConvertToUtf32(c, text[++i]) : c;
            if (mode == HtmlEncodeMode.Named && Table.Preferred.TryGetValue(cp, out var name))
                sb.Append('&').Append(name).Append(';');
            else if (mode == HtmlEncodeMode.Hex)
                sb.Append("&#x").Append(cp.ToString("X", CultureInfo.InvariantCulture)).Append(';');
            else
                sb.Append("&#").Append(cp.ToString(CultureInfo.InvariantCulture)).Append(';');
        }
        return sb.ToString();
    }

    /// <summary>
    /// Replace every named, decimal (&amp;#233;) and hex (&amp;#xE9;) reference with its character.
    /// As in a browser, the names HTML allows without a semicolon (&amp;copy) are read without one,
    /// a numeric reference's semicolon is optional, and a number that is no character gives U+FFFD.
    /// Anything else after an &amp; is left as written.
    /// </summary>
    public static string Decode(string text)
    {
        text ??= "";
        var sb = new StringBuilder(text.Length);
        int i = 0;
        while (i < text.Length)
        {
            int amp = text.IndexOf('&', i);
            if (amp < 0) { sb.Append(text, i, text.Length - i); break; }
            sb.Append(text, i, amp - i);
            i = amp + 1;
            if (i < text.Length && text[i] == '#')
            {
                bool hex = i + 1 < text.Length && text[i + 1] is 'x' or 'X';
                int start = i + (hex ? 2 : 1), end = start;
                while (end < text.Length && (hex ? Uri.IsHexDigit(text[end]) : char.IsAsciiDigit(text[end]))) end++;
                if (end == start) { sb.Append('&'); continue; }
                // Too many digits for any code point is treated as out of range.
                bool ok = int.TryParse(text.AsSpan(start, end - start), hex ? NumberStyles.HexNumber : NumberStyles.None,
                    CultureInfo.InvariantCulture, out int cp);
                sb.Append(ok && cp > 0 && cp <= 0x10FFFF && cp is < 0xD800 or > 0xDFFF ? char.ConvertFromUtf32(cp) : "\uFFFD");
                i = end < text.Length && text[end] == ';' ? end + 1 : end;
                continue;
            }
            int nameEnd = i;
            while (nameEnd < text.Length && char.IsAsciiLetterOrDigit(text[nameEnd])) nameEnd++;
            string name = text[i..nameEnd];
            if (nameEnd < text.Length && text[nameEnd] == ';' && Table.Text.TryGetValue(name, out var value))
            {
                sb.Append(value);
                i = nameEnd + 1;
                continue;
            }
            // Without a semicolon, the longest legacy name the letters begin with is taken, so
            // "&notin" without ';' reads as "¬in".
            int len = name.Length;
            while (len > 0 && !Table.Legacy.Contains(name[..len])) len--;
            if (len > 0) { sb.Append(Table.Text[name[..len]]); i += len; }
            else sb.Append('&');
        }
        return sb.ToString();
    }
}
