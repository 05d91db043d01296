using System;
using System.Collections.Generic;
using System.Globalization;
using System.Numerics;
using System.Text;

namespace Anvil.Core.Numbers;

/// <summary>
/// Reads and writes numbers in binary, octal, decimal and hexadecimal, keeping more digits than any
/// ordinary integer type holds.
/// </summary>
public static class BaseConverter
{
    /// <summary>The hexadecimal digits, in increasing value.</summary>
    private const string Digits = "0123456789ABCDEF";

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private static readonly string[] NibbleBits =
    {
        "0000", "0001", "0010", "0011", "0100", "0101", "0110", "0111",
        "1000", "1001", "1010", "1011", "1100", "1101", "1110", "1111",
    };

    /// <summary>The word the interface uses for a base, as in “That is not a <b>hexadecimal</b> digit.”.</summary>
    public static string BaseName(NumberBase numberBase) => numberBase switch
    {
        NumberBase.Binary => "binary",
        NumberBase.Octal => "octal",
        NumberBase.Decimal => "decimal",
        _ => "hexadecimal",
    };

    /// <summary>
    /// Reads a number, either an unprefixed one in the supplied base or one that carries its own
    /// prefix (<c>0b</c>, <c>0o</c>, <c>0x</c>). With no prefix and no supplied base the number is
    /// decimal. When hexadecimal is the supplied base, an Intel-style trailing <c>H</c> may follow
    /// the digits (<c>FFH</c>).
    /// </summary>
    public static NumberReading Parse(string? text, NumberBase? numberBase = null,
        Work? work = null)
    {
        work ??= Work.None;
        string s = text ?? "";
        int i = 0, e = s.Length;

        while (i < e && char.IsWhiteSpace(s[i])) i++;
        while (e > i && char.IsWhiteSpace(s[e - 1])) e--;
        if (i == e)
        {
            throw new InputException("Type a number, for example 255, 0xFF or 0b1111.", 0, 0);
        }

        bool neg = false;
        if (i < e && (s[i] is '+' or '-' or '−'))
        {
            // Both the ASCII hyphen and the Unicode minus sign make the number negative.
            neg = s[i] != '+';
            i++;
            while (i < e && char.IsWhiteSpace(s[i])) i++;
        }

        NumberBase? prefix = null;
        // A prefix needs a character after the 0, so a lone "0" stays an ordinary digit.
        if (i + 1 < e && s[i] == '0')
        {
            prefix = char.ToLowerInvariant(s[i + 1]) switch
            {
                'b' => NumberBase.Binary,
                'o' => NumberBase.Octal,
                'x' => NumberBase.Hexadecimal,
                _ => null
            };
            // In hexadecimal, “0b” is two ordinary digits, not a binary prefix.
            if (prefix == NumberBase.Binary && numberBase == NumberBase.Hexadecimal)
            {
                prefix = null;
            }

            if (prefix is not null)
            {
                i += 2;
            }
        }

        // A prefix that names a different base from the chosen one is refused rather than one
        // silently winning.
        if (prefix is not null && numberBase is not null && prefix != numberBase)
        {
            // The reported column points at the prefix letter.
            throw new InputException(
                $"The prefix says {BaseName(prefix.Value)}, but {BaseName(numberBase.Value)} was chosen. Remove the prefix or change the base.",
                1, i - 1);
        }

        NumberBase b = prefix ?? numberBase ?? NumberBase.Decimal;

        // A trailing Intel-style "H" marks hexadecimal (e.g. "FFH"). Only with no prefix and a
        // hexadecimal base, and only when at least one digit stays in front of it.
        if (prefix is null && b == NumberBase.Hexadecimal && e - i > 1 && s[e - 1] is 'H' or 'h')
        {
            e--;
        }

        int radix = (int)b;
        // Each chunk must fit in a ulong. 18 decimal digits stay below 10^18, 15 hexadecimal
        // digits are 60 bits, 63 binary digits are 63 bits and 20 octal digits are 60 bits, so the
        // running value in cur can never overflow.
        const int decimalMaxDigits = 18;
        const int hexadecimalMaxDigits = 15;
        const int binaryMaxDigits = 63;
        const int octalMaxDigits = 20;
        int perGroup = b switch
        {
            NumberBase.Decimal => decimalMaxDigits,
            NumberBase.Hexadecimal => hexadecimalMaxDigits,
            NumberBase.Binary => binaryMaxDigits,
            _ => octalMaxDigits,
        };
        var chunks = new List<ulong>();
        var sizes = new List<int>();
        ulong cur = 0;
        int curLen = 0, count = 0;

        for (int idx = i; idx < e; idx++)
        {
            char c = s[idx];
            // Separators and spaces are skipped without counting toward a chunk's length, so
            // "1_000" reads the same as "1000".
            if (c is '_' or ',' or '\'' || char.IsWhiteSpace(c)) continue;

            // 99 is larger than any radix, so letters beyond F and other symbols fail the same
            // range check as a digit that is too big for the base.
            int v = c is >= '0' and <= '9' ? c - '0'
                : c is >= 'a' and <= 'f' ? c - 'a' + 10
                : c is >= 'A' and <= 'F' ? c - 'A' + 10
                : 99;

            if (v >= radix)
            {
                var (line, col) = InputException.Locate(s, idx);
                string what = char.IsControl(c) ? "A control character" : $"\"{c}\"";
                string article = b == NumberBase.Octal ? "an" : "a";
                string capitalArticle = b == NumberBase.Octal ? "An" : "A";
                throw new InputException(
                    v == 99
                        ? $"{what} is not a digit. {capitalArticle} {BaseName(b)} number uses {AllowedDigits(b)}."
                        : $"{what} is not {article} {BaseName(b)} digit. {capitalArticle} {BaseName(b)} number uses {AllowedDigits(b)}.",
                    line, col);
            }

            cur = cur * (ulong)radix + (ulong)v;
            count++;

            if (++curLen == perGroup)
            {
                chunks.Add(cur);
                sizes.Add(curLen);
                cur = 0;
                curLen = 0;
            }

            // Long input is scanned in a loop with no other allocation; this is the cheap cancellation
            // point, kept off the per-digit path by checking only every 65 536 characters.
            if ((idx & 0xFFFF) == 0)
            {
                work.Check();
            }
        }

        // Input made only of a sign, a prefix or separators reaches here with no digits counted.
        if (count == 0)
        {
            throw new InputException("There are no digits after the sign or prefix.", 1, Math.Min(i + 1, s.Length));
        }

        // The last chunk may be short, and its real digit count must be recorded so that Combine
        // multiplies by the right power.
        if (curLen > 0) { chunks.Add(cur); sizes.Add(curLen); }

        // Because count is above zero here, chunks holds at least one entry, which Combine's base
        // case requires.
        var (mag, _) = Combine(chunks, sizes, 0, chunks.Count, radix, work);
        return new NumberReading(neg ? -mag : mag, b, prefix is not null);
    }

    private static (BigInteger Value, int Digits) Combine(List<ulong> chunks, List<int> sizes,
        int from, int to, int radix, Work work)
    {
        if (to - from == 1)
        {
            return (chunks[from], sizes[from]);
        }

        work.Check();
        // Splitting in halves keeps the multiplied numbers of similar size, instead of growing one
        // long value a chunk at a time.
        int mid = (from + to) / 2;
        var (highValue, highDigits) = Combine(chunks, sizes, from, mid, radix, work);
        var (lowValue, lowDigits) = Combine(chunks, sizes, mid, to, radix, work);
        // The high half is shifted left by as many digits as the low half holds, then the low half
        // is added. For example, decimal chunks 12 (2 digits) and 34 (2 digits) give 12 × 10^2 +
        // 34 = 1234.
        return (highValue * BigInteger.Pow(radix, lowDigits) + lowValue, highDigits + lowDigits);
    }

    private static string AllowedDigits(NumberBase b) => b switch
    {
        NumberBase.Binary => "only 0 and 1",
        NumberBase.Octal => "the digits 0 to 7",
        NumberBase.Decimal => "the digits 0 to 9",
        _ => "the digits 0 to 9 and the letters A to F",
    };

    /// <summary>
    /// Renders a value in one base: the sign, then the base prefix, then the digits (grouped, padded
    /// and cased as asked). The digits are those of the magnitude, and the prefix is placed after the
    /// sign as is usual.
    /// </summary>
    public static string Format(BigInteger value, NumberBase numberBase, NumberFormat? format = null)
    {
        format ??= NumberFormat.Plain;
        bool neg = value.Sign < 0;
        var mag = BigInteger.Abs(value);

        string digits = numberBase switch
        {
            NumberBase.Decimal => mag.ToString(Inv),
            NumberBase.Hexadecimal => TrimZeros(mag.ToString("X", Inv)),
            NumberBase.Binary => ToBinary(mag),
            _ => ToOctal(mag),
        };

        if (!format.UpperCase) digits = digits.ToLowerInvariant();
        // Padding happens before grouping, so the added zeros are grouped with the rest.
        if (digits.Length < format.MinDigits) digits = digits.PadLeft(format.MinDigits, '0');
        if (format.GroupSize > 0)
        {
            digits = Group(digits, format.GroupSize, format.Separator ?? " ");
        }

        string prefix = format.Prefix
            ? numberBase switch
            {
                NumberBase.Binary => "0b",
                NumberBase.Octal => "0o",
                NumberBase.Hexadecimal => "0x",
                _ => ""
            }
            : "";

        // The sign goes before the prefix, as in "-0xFF". Zero has Sign 0, so it never prints as
        // "-0".
        return (neg ? "-" : "") + prefix + digits;
    }

    private static string TrimZeros(string s)
    {
        int i = 0;
        while (i < s.Length - 1 && s[i] == '0') i++;
        // The last character is always kept, so zero stays "0" rather than becoming empty.
        return i == 0 ? s : s[i..];
    }

    private static string ToBinary(BigInteger mag)
    {
        // The "X" format can add a leading 0 to keep a positive value from reading as negative,
        // and that 0 is trimmed here.
        string hex = TrimZeros(mag.ToString("X", Inv));
        var bits = new StringBuilder(hex.Length * 4);
        foreach (char c in hex)
        {
            bits.Append(NibbleBits[c <= '9' ? c - '0' : c - 'A' + 10]);
        }

        // The first hexadecimal digit can expand to leading zero bits, for example 1 becomes
        // "0001", so the bits are trimmed again.
        return TrimZeros(bits.ToString());
    }

    private static string ToOctal(BigInteger mag)
    {
        if (mag.IsZero) return "0";
        string bits = ToBinary(mag);
        // This left-pads the bits to a multiple of three. For example, 8 is "1000", two zeros make
        // "001000", and that gives octal "10".
        int pad = (3 - bits.Length % 3) % 3;
        if (pad > 0) bits = new string('0', pad) + bits;
        var oct = new StringBuilder(bits.Length / 3);
        for (int i = 0; i < bits.Length; i += 3)
            oct.Append((char)('0' + (bits[i] - '0') * 4 + (bits[i + 1] - '0') * 2 + (bits[i + 2] - '0')));
        return oct.ToString();
    }

    /// <summary>
    /// Splits a digit string into groups of <paramref name="groupSize"/>, counting from the right, so
    /// the last group is the full size and the first holds whatever is left over.
    /// </summary>
    public static string Group(string digits, int groupSize, string separator)
    {
        ArgumentNullException.ThrowIfNull(digits);
        // Strings no longer than one group are returned unchanged.
        if (groupSize <= 0 || digits.Length <= groupSize)
        {
            return digits;
        }

        var sb = new StringBuilder(digits.Length + digits.Length / groupSize * separator.Length);
        // The leftover digits go first. With 7 digits in groups of 3, the head is 1, giving "1 234
        // 567".
        int head = digits.Length % groupSize;
        if (head > 0) sb.Append(digits, 0, head);
        for (int i = head; i < digits.Length; i += groupSize)
        {
            if (sb.Length > 0) sb.Append(separator);
            sb.Append(digits, i, groupSize);
        }

        return sb.ToString();
    }

    /// <summary>
    /// Reads a number and writes it in all four bases, which is what the page shows: type a decimal
    /// and get hexadecimal, or type hexadecimal and get decimal, at the same time.
    /// </summary>
    public static NumberForms Convert(string? text, NumberBase? from = null,
        NumberFormat? format = null)
    {
        return Forms(Parse(text, from).Value, format);
    }

    /// <summary>Writes a whole number in all four bases.</summary>
    public static NumberForms Forms(BigInteger value, NumberFormat? format = null)
    {
        return new NumberForms(
            value,
            Format(value, NumberBase.Binary, format),
            Format(value, NumberBase.Octal, format),
            Format(value, NumberBase.Decimal, format),
            Format(value, NumberBase.Hexadecimal, format));
    }

    /// <summary>
    /// Reads a value as a fixed-width two’s-complement number: the same bits appear under a signed and
    /// an unsigned reading, and a value that does not fit the width is shown as what it is, not
    /// silently wrapped. Width is in bits, from 1 to 4096.
    /// </summary>
    public static TwosComplementView TwosComplement(BigInteger value, int bits)
    {
        if (bits < 1 || bits > 4096)
            throw new ArgumentOutOfRangeException(nameof(bits), "Width must be 1 to 4096 bits.");

        BigInteger range = BigInteger.One << bits;
        BigInteger half = BigInteger.One << (bits - 1);

        // The bits of the value within the width: its low `bits` bits, in unsigned terms.
        BigInteger pattern = BigInteger.Remainder(value, range);
        // BigInteger.Remainder takes the sign of the dividend. With 8 bits, -1 leaves -1, and
        // adding 256 gives the pattern 255.
        if (pattern.Sign < 0) pattern += range;

        // A pattern at or above half has its top bit set and reads as negative. With 8 bits, 255
        // reads as -1.
        BigInteger signed = pattern >= half ? pattern - range : pattern;
        // A value can fit both ways (small non-negative numbers), one way only, or neither way.
        bool fitsSigned = value >= -half && value < half;
        bool fitsUnsigned = value.Sign >= 0 && value < range;
        bool fits = fitsSigned || fitsUnsigned;

        string note = fits
            ? fitsSigned
                ? fitsUnsigned
                    ? $"Fits in {bits} bits, and reads the same signed or unsigned."
                    : $"Negative, so stored in two's complement; read as unsigned, the same bits mean {pattern.ToString(Inv)}."
                : $"Fits in {bits} bits only as an unsigned number; read as signed, the same bits mean {signed.ToString(Inv)}."
            : $"{value.ToString(Inv)} does not fit in {bits} bits (signed range {(-half).ToString(Inv)} to {(half - 1).ToString(Inv)}, unsigned 0 to {(range - 1).ToString(Inv)}). Only the lowest {bits} bits are shown.";

        // The pattern lies in 0 to range-1, so padding to the width gives exactly bits characters.
        string binPattern = ToBinary(pattern).PadLeft(bits, '0');
        // The width is rounded up to whole hexadecimal digits: 12 bits give 3 digits and 13 bits
        // give 4.
        string hexPattern = TrimZeros(pattern.ToString("X", Inv)).PadLeft((bits + 3) / 4, '0');

        return new TwosComplementView(
            bits, fits, fitsSigned, fitsUnsigned,
            pattern, signed, pattern, binPattern, hexPattern, note);
    }

    /// <summary>
    /// Lays a value out as bytes, most significant first, each byte shown as bits next to their
    /// remainder modulo 256. The width is rounded up to a whole byte, so the grid is never ragged.
    /// </summary>
    public static BitView Bits(BigInteger value, int bits)
    {
        if (bits < 1 || bits > 4096)
            throw new ArgumentOutOfRangeException(nameof(bits), "Width must be 1 to 4096 bits.");

        // The width is rounded up to whole bytes, so 12 becomes 16 and 8 stays 8.
        bits = (bits + 7) / 8 * 8;
        BigInteger pattern = TwosComplement(value, bits).Pattern;
        int bytes = bits / 8;

        var rows = new List<BitByte>(bytes);
        for (int byteNo = bytes - 1; byteNo >= 0; byteNo--)
        {
            // This takes byte byteNo of the pattern, where byte 0 is the least significant.
            byte remainder = (byte)((pattern >> (byteNo * 8)) & 0xFF);
            var nibbles = new BitNibble[2];
            for (int n = 0; n < 2; n++)
            {
                int hi = byteNo * 8 + (n == 0 ? 7 : 3);
                var cells = new BitCell[4];
                for (int i = 0; i < 4; i++)
                {
                    int idx = hi - i;
                    // idx is the bit's position in the whole pattern, and idx % 8 is its position
                    // within this byte.
                    bool on = ((remainder >> (idx % 8)) & 1) != 0;
                    cells[i] = new BitCell(idx, on);
                }

                // The first nibble covers bits 7 to 4 of the byte, the second bits 3 to 0.
                nibbles[n] = new BitNibble(cells, Digits[n == 0 ? remainder >> 4 : remainder & 0xF]);
            }

            rows.Add(new BitByte(byteNo, nibbles, remainder));
        }

        return new BitView(bits, pattern, rows);
    }

    /// <summary>
    /// Flips one bit of a pattern and returns the new pattern. Position 0 is the least significant
    /// bit, so flipping it changes the value by one on an ordinary unsigned reading.
    /// </summary>
    public static BigInteger ToggleBit(BigInteger pattern, int position)
    {
        if (position < 0 || position > 4095)
            throw new ArgumentOutOfRangeException(nameof(position));
        if (pattern.Sign < 0)
            throw new ArgumentException("The pattern must not be negative.", nameof(pattern));

        // No width is checked here, so a position above the pattern's width sets a new high bit.
        return pattern ^ (BigInteger.One << position);
    }

    /// <summary>
    /// Reads a bit pattern of the given width as a signed two’s-complement number.
    /// </summary>
    public static BigInteger SignedFromPattern(BigInteger pattern, int bits)
    {
        if (bits < 1 || bits > 4096)
            throw new ArgumentOutOfRangeException(nameof(bits));

        // The pattern is reduced to the width first, so values outside 0 to 2^bits-1 are read by
        // their low bits.
        return TwosComplement(pattern, bits).Signed;
    }
}
