using System;
using System.Globalization;
using System.Text;

namespace Anvil.Core.Encode;

/// <summary>
/// Writing a character's Unicode number as text, and reading one back.
///
/// <para>
/// Several conventions exist: escaping writes the one chosen style, and
/// unescaping reads all the forms it knows.
/// </para>
/// </summary>
public static class UnicodeEscapes
{
    /// <summary>Write text with every non-ASCII character as its number.</summary>
    /// <param name="everyCharacter">
    /// Escape every character, including plain letters; the default leaves
    /// ASCII letters, digits and punctuation visible.
    /// </param>
    public static string Escape(string text, UnicodeEscapeStyle style = UnicodeEscapeStyle.BackslashU4, bool everyCharacter = false, bool upperCase = true)
    {
        if (text == null)
        {
            text = "";
        }
        var sb = new StringBuilder(text.Length * 2);
        string x4 = upperCase ? "X4" : "x4";
        string x = upperCase ? "X" : "x";
        string x8 = upperCase ? "X8" : "x8";
        bool first = true;

        for (int i = 0; i < text.Length; i++)
        {
            // A lone surrogate has no code point in any style, so it is an error rather than being
            // written out as a bare unit.
            if (!Rune.TryGetRuneAt(text, i, out Rune r))
            {
                throw TextBytes.At(text, i, $"The character at position {i + 1} is half of a surrogate pair (U+{(int)text[i]:X4}) with no partner, so it is not a complete character.");
            }
            int cp = r.Value;

            // The U+ style escapes every character, ASCII included, so everyCharacter makes no
            // difference here.
            if (style == UnicodeEscapeStyle.UPlus)
            {
                // U+ codes have no end marker, so a space separates them.
                if (!first)
                {
                    sb.Append(' ');
                }
                sb.Append("U+").Append(cp.ToString(x4, CultureInfo.InvariantCulture));
            }
            else if (cp < 0x80 && !everyCharacter)
            {
                sb.Append((char)cp);
            }
            else switch (style)
            {
                case UnicodeEscapeStyle.BackslashU4:
                    // Each half of a surrogate pair is its own unit, as
                    // C# and JavaScript write it.
                    for (int k = 0; k < r.Utf16SequenceLength; k++)
                        sb.Append("\\u").Append(((int)text[i + k]).ToString(x4, CultureInfo.InvariantCulture));
                    break;
                case UnicodeEscapeStyle.BackslashUBraces:
                    sb.Append("\\u{").Append(cp.ToString(x, CultureInfo.InvariantCulture)).Append('}');
                    break;
                case UnicodeEscapeStyle.BackslashU8:
                    sb.Append("\\U").Append(cp.ToString(x8, CultureInfo.InvariantCulture));
                    break;
                // Any other style becomes an HTML hexadecimal reference, e.g. é as &#xE9;.
                default:
                    sb.Append("&#x").Append(cp.ToString(x, CultureInfo.InvariantCulture)).Append(';');
                    break;
            }
            first = false;
            // Skips the low half of a pair already consumed; with the loop's i++, an emoji at
            // index 0 moves i to 2.
            i += r.Utf16SequenceLength - 1;
        }
        return sb.ToString();
    }

    /// <summary>
    /// Turn escapes back into characters: <c>\u00E9</c>, <c>\u{1F600}</c>,
    /// <c>\U0001F600</c>, <c>U+00E9</c>, <c>&amp;#x1F600;</c> and <c>&amp;#128512;</c>.
    /// Text without escapes is returned unchanged, backslashes and all; an escape
    /// that is not complete is an error.
    /// </summary>
    public static string Unescape(string text)
    {
        if (text == null)
        {
            text = "";
        }
        var sb = new StringBuilder(text.Length);
        int i = 0;
        bool spaceBefore = false;
        while (i < text.Length)
        {
            char c = text[i];
            bool wasSpaceBefore = spaceBefore;
            spaceBefore = false;
            if (c == '\\' && i + 1 < text.Length && text[i + 1] == 'u')
            {
                // Braced: \u{1F600}.
                if (i + 2 < text.Length && text[i + 2] == '{')
                {
                    int close = text.IndexOf('}', i + 3);
                    // A missing brace gives length 0, which fails the check below; up to eight
                    // digits are allowed, and values above 10FFFF are rejected later by
                    // AppendCodePoint.
                    int len = close < 0 ? 0 : close - (i + 3);
                    if (len is < 1 or > 8 || !AllHex(text, i + 3, len))
                    {
                        throw TextBytes.At(text, i, $"The escape starting at position {i + 1} is not complete. After \\u{{ come one to six hexadecimal digits and a closing }}, as in \\u{{1F600}}.");
                    }
                    AppendCodePoint(sb, text, i, ParseHex(text, i + 3, len));
                    i = close + 1;
                    continue;
                }
                if (!AllHex(text, i + 2, 4))
                {
                    throw TextBytes.At(text, i, $"The escape starting at position {i + 1} is not complete. After \\u come exactly four hexadecimal digits, as in \\u00E9.");
                }
                // Four digits: the usual form, and for a code above FFFF the two
                // halves of its surrogate pair.
                int unit = (int)ParseHex(text, i + 2, 4);
                if (char.IsHighSurrogate((char)unit))
                {
                    if (i + 11 < text.Length && text[i + 6] == '\\' && text[i + 7] == 'u'
                        && AllHex(text, i + 8, 4) && char.IsLowSurrogate((char)ParseHex(text, i + 8, 4)))
                    {
                        // Both halves are appended as raw units, not through AppendCodePoint,
                        // which rejects each half on its own.
                        sb.Append((char)unit).Append((char)ParseHex(text, i + 8, 4));
                        i += 12;
                        continue;
                    }
                    throw TextBytes.At(text, i, $"The escape \\u{unit:X4} at position {i + 1} is the first half of a surrogate pair, and the second half (\\uDC00 to \\uDFFF) does not follow it.");
                }
                if (char.IsLowSurrogate((char)unit))
                {
                    throw TextBytes.At(text, i, $"The escape \\u{unit:X4} at position {i + 1} is the second half of a surrogate pair with no first half before it.");
                }
                sb.Append((char)unit);
                i += 6;
                continue;
            }
            if (c == '\\' && i + 1 < text.Length && text[i + 1] == 'U')
            {
                if (!AllHex(text, i + 2, 8))
                {
                    throw TextBytes.At(text, i, $"The escape starting at position {i + 1} is not complete. After \\U come exactly eight hexadecimal digits, as in \\U0001F600.");
                }
                AppendCodePoint(sb, text, i, ParseHex(text, i + 2, 8));
                i += 10;
                continue;
            }
            // U+ takes four to six digits, so take as many as there are, up to
            // six, and fewer where more would be beyond 10FFFF.
            if (c == 'U' && i + 1 < text.Length && text[i + 1] == '+')
            {
                int len = 0;
                while (len < 6 && i + 2 + len < text.Length && char.IsAsciiHexDigit(text[i + 2 + len]))
                {
                    len++;
                }
                // Digits are dropped from the end until the value fits; U+1F6000 reads as U+1F600
                // with "0" left as literal text.
                while (len > 4 && ParseHex(text, i + 2, len) > 0x10FFFF)
                {
                    len--;
                }
                // Fewer than four digits is not an error: the "U+" falls through to the final
                // append and stays as plain text.
                if (len >= 4)
                {
                    if (wasSpaceBefore && sb.Length > 0 && sb[sb.Length - 1] == ' ')
                    {
                        // The space only separated two U+ codes, so drop it.
                        sb.Length--;
                    }
                    AppendCodePoint(sb, text, i, ParseHex(text, i + 2, len));
                    i += 2 + len;
                    // A single space between two U+ codes is copied for now and marked, so the
                    // next code can remove it; a space before anything else is kept.
                    if (i < text.Length && text[i] == ' ' && i + 2 < text.Length && text[i + 1] == 'U' && text[i + 2] == '+')
                    {
                        sb.Append(' ');
                        i++;
                        spaceBefore = true;
                    }
                    continue;
                }
            }
            if (c == '&' && i + 2 < text.Length && text[i + 1] == '#')
            {
                bool hex = text[i + 2] is 'x' or 'X';
                int start = i + (hex ? 3 : 2);
                int len = 0;
                // The cap of nine digits keeps the decimal parse within a long; larger values
                // still fail in AppendCodePoint.
                while (start + len < text.Length && len < 9 && (hex ? char.IsAsciiHexDigit(text[start + len]) : char.IsAsciiDigit(text[start + len])))
                {
                    len++;
                }
                // Without a closing semicolon, the "&#" is left as literal text rather than
                // reported as an error.
                if (len > 0 && start + len < text.Length && text[start + len] == ';')
                {
                    long value = hex ? ParseHex(text, start, len) : long.Parse(text.AsSpan(start, len), CultureInfo.InvariantCulture);
                    AppendCodePoint(sb, text, i, value);
                    i = start + len + 1;
                    continue;
                }
            }
            sb.Append(c);
            i++;
        }
        return sb.ToString();
    }

    private static bool AllHex(string s, int start, int count)
    {
        if (count <= 0 || start + count > s.Length)
        {
            return false;
        }
        for (int k = 0; k < count; k++)
        {
            if (!char.IsAsciiHexDigit(s[start + k]))
            {
                return false;
            }
        }
        return true;
    }

    private static long ParseHex(string s, int start, int count)
        => long.Parse(s.AsSpan(start, count), NumberStyles.HexNumber, CultureInfo.InvariantCulture);

    private static void AppendCodePoint(StringBuilder sb, string text, int at, long value)
    {
        if (value > 0x10FFFF)
        {
            throw TextBytes.At(text, at, $"The escape at position {at + 1} gives the number {value:X}, which is beyond the last Unicode character (10FFFF).");
        }
        if (value is >= 0xD800 and <= 0xDFFF)
        {
            throw TextBytes.At(text, at, $"The escape at position {at + 1} gives {value:X4}, which is half of a surrogate pair and not a character on its own.");
        }
        sb.Append(char.ConvertFromUtf32((int)value));
    }
}
