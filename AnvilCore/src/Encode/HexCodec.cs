namespace Anvil.Core.Encode;

/// <summary>The character written between hexadecimal bytes.</summary>
public enum HexSeparator { None, Space, Colon }

/// <summary>
/// How bytes are laid out as hexadecimal: letter case, the separator between bytes and
/// whether a 0x prefix is written.
/// </summary>
public sealed record HexOptions(
    bool UpperCase = false,
    HexSeparator Separator = HexSeparator.None,
    bool Prefix = false)
{
    public static readonly HexOptions Default = new();
}

public static class HexCodec
{
    public static string Encode(ReadOnlySpan<byte> data, HexOptions? options = null)
    {
        options ??= HexOptions.Default;
        // Empty input gives an empty string even when Prefix is set, so no bare 0x is written.
        if (data.Length == 0) return "";

        const string lower = "0123456789abcdef";
        const string upper = "0123456789ABCDEF";
        var digits = options.UpperCase ? upper : lower;

        // With a separator each byte carries its own 0x; without one a single 0x leads the run.
        bool individual = options.Prefix && options.Separator != HexSeparator.None;

        // Capacity is two digits per byte, plus one separator and two prefix characters per byte
        // where they apply, plus two for a leading 0x. With three bytes, a separator and per-byte
        // prefixes this is 3 * 5 + 2 = 17.
        var sb = new System.Text.StringBuilder(
            data.Length * (2 + (options.Separator != HexSeparator.None ? 1 : 0)
                           + (individual ? 2 : 0)) + 2);
        if (options.Prefix && !individual) sb.Append("0x");

        for (int i = 0; i < data.Length; i++)
        {
            // Separators go only between bytes, never before the first or after the last.
            if (i > 0 && options.Separator != HexSeparator.None)
                sb.Append(options.Separator == HexSeparator.Space ? ' ' : ':');
            if (individual) sb.Append("0x");
            sb.Append(digits[data[i] >> 4]).Append(digits[data[i] & 0x0F]);
        }

        return sb.ToString();
    }

    /// <summary>
    /// Text to hex, through the given encoding.
    /// </summary>
    public static string EncodeText(string text, System.Text.Encoding? encoding = null,
        HexOptions? options = null)
        => Encode(TextBytes.ToBytes(text ?? "", encoding), options);

    /// <summary>
    /// Hex back to bytes. Separators between the pairs are free, so the space form, the colon
    /// form, the 0x form and a single unbroken run all come back out, and the options never
    /// enter into it. A broken dump is reported where it broke instead of quietly turned into
    /// other bytes than the ones that went in.
    /// </summary>
    public static byte[] Decode(string text)
    {
        text ??= "";
        // Half the text length is the most bytes the text can hold.
        using var output = new MemoryStream(text.Length / 2);
        int i = 0;
        int groups = 0;
        bool separated = false;

        while (i < text.Length)
        {
            char c = text[i];

            if (char.IsWhiteSpace(c) || c is ',' or '-' or ':' or ';' or '\uFEFF')
            {
                separated = true;
                i++;
                continue;
            }

            // A 0x or \x prefix before a byte.
            if ((c == '0' || c == '\\') && i + 1 < text.Length
                && text[i + 1] is 'x' or 'X')
            {
                separated = true;
                i += 2;
                continue;
            }

            // A # before a byte is skipped as well.
            if (c == '#')
            {
                separated = true;
                i++;
                continue;
            }

            if (!char.IsAsciiHexDigit(c))
                throw TextBytes.At(text, i,
                    $"{Cap(TextBytes.Show(text, i))} at position {i + 1} is not a hexadecimal " +
                    "digit. Hexadecimal uses only 0 to 9 and A to F.");

            int start = i;
            while (i < text.Length && char.IsAsciiHexDigit(text[i]))
            {
                // A 0x restated without a separator starts another byte of its own, so the
                // digits belong to those instead of standing as one odd group here.
                if (text[i] == '0' && i + 1 < text.Length &&
                    text[i + 1] is 'x' or 'X' && i > start)
                    break;
                i++;
            }

            int count = i - start;
            groups++;

            if (count % 2 == 1)
            {
                // A lone odd group is one run with no separators or prefixes that ends the text,
                // such as "abc". That case always throws, even with a single digit.
                bool lonely = groups == 1 && !separated && i == text.Length;
                // A single digit standing apart becomes one byte on its own, so "a b" gives 0x0A
                // and 0x0B. Longer odd groups throw.
                if (count == 1 && !lonely)
                {
                    output.WriteByte((byte)Nibble(text[start]));
                }
                else
                {
                    // When the odd group is the whole text, the message speaks of the total count
                    // instead of a group position.
                    string why = (lonely || count == text.Length)
                        ? $"There are {count} hexadecimal digits, an odd number. Every byte " +
                          "takes two digits, so one digit is missing or extra."
                        : $"The group of {count} digits starting at position {start + 1} has " +
                          "an odd number of digits. Every byte takes two digits, so one digit " +
                          "is missing or extra.";
                    throw TextBytes.At(text, start, why);
                }
                continue;
            }

            for (int p = start; p < i; p += 2)
                output.WriteByte((byte)((Nibble(text[p]) << 4) | Nibble(text[p + 1])));
        }

        return output.ToArray();
    }

    /// <summary>The text the hex codes for.</summary>
    public static string DecodeText(string text, System.Text.Encoding? encoding = null)
        => TextBytes.ToText(Decode(text), encoding);

    /// <summary>
    /// Only ASCII hex digits reach this, so anything above '9' is a letter from a to f in either
    /// case.
    /// </summary>
    private static int Nibble(char c) =>
        c <= '9' ? c - '0' : (char.ToLowerInvariant(c) - 'a') + 10;

    /// <summary>
    /// Upper-cases the first letter so the message starts with a capital.
    /// </summary>
    private static string Cap(string s) => s.Length > 0 && char.IsLower(s[0])
        ? char.ToUpperInvariant(s[0]) + s[1..]
        : s;
}
