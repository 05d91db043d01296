using System.Buffers.Binary;
using System.Globalization;

namespace Anvil.Core.Generate;

/// <summary>Make UUIDs, read one, and make ULIDs.</summary>
/// <remarks>
/// <para>
/// This module makes identifiers and looks inside them. <see cref="Inspect" /> takes a UUID or a
/// ULID and tells you what is in it - the version, the layout, the moment it was made.
/// </para>
/// </remarks>
public static class Uuids
{
    /// <summary>The most that can be made in one call.</summary>
    public const int MaxCount = 1000000;

    private const string Crockford = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    /// <summary>The last millisecond of the year 9999, the latest time that can be shown.</summary>
    private const long MaxUnixMs = 253402300799999L;

    private static readonly DateTimeOffset GregorianStart =
        new DateTimeOffset(1582, 10, 15, 0, 0, 0, TimeSpan.Zero);

    private static void CheckCount(int count)
    {
        if (count < 1 || count > MaxCount)
        {
            throw new InputException(string.Create(CultureInfo.InvariantCulture,
                $"The number to generate must be between 1 and {MaxCount:N0}; {count:N0} was asked for."));
        }
    }

    /// <summary>Make <paramref name="count" /> version 4 UUIDs, random in every bit bar the version and the variant.</summary>
    public static string[] V4(int count = 1, UuidFormat? format = null,
        IRandomSource? random = null, Work? work = null)
    {
        CheckCount(count);
        work ??= Work.None;
        var rng = new RandomReader(random);
        var result = new string[count];
        Span<byte> raw = stackalloc byte[16];
        for (var i = 0; i < count; i++)
        {
            // Cancellation and progress are checked once every 1024 items to keep that cost out of
            // the inner loop.
            if (i % 1024 == 0)
            {
                work.Check();
                work.Report(i, count);
            }

            rng.Fill(raw);
            raw[6] = (byte)((raw[6] & 0x0F) | 0x40); // version 4
            raw[8] = (byte)((raw[8] & 0x3F) | 0x80); // variant 1
            result[i] = Format(raw, format);
        }

        work.Report(1.0);
        return result;
    }

    /// <summary>
    /// Make <paramref name="count" /> version 7 UUIDs: 48 bits of Unix milliseconds, then random,
    /// so they sort by when they were made.
    /// </summary>
    /// <remarks>
    /// The 74 bits after the clock field act as a counter: it starts from a random value of 73
    /// bits each new millisecond and counts up while the millisecond stays the same, so
    /// same-millisecond identifiers still sort in the order they were made. If the counter would
    /// overflow, the clock is bumped a millisecond instead. A clock moving backwards is held steady
    /// rather than failing.
    /// </remarks>
    public static string[] V7(int count = 1, UuidFormat? format = null,
        DateTimeOffset? at = null, IRandomSource? random = null, Work? work = null)
    {
        CheckCount(count);
        work ??= Work.None;
        var rng = new RandomReader(random);
        var result = new string[count];
        Span<byte> raw = stackalloc byte[16];
        Span<byte> scratch = stackalloc byte[16];
        // Starts at -1 because `ClockMs` never returns less than 0, so the first identifier always
        // takes the fresh-counter branch.
        var clockMs = -1L;
        var counter = UInt128.Zero;
        // The version 7 counter spans the 12 bits after the version nibble and the 62 bits after
        // the variant bits: 12 + 62 = 74.
        var limit = UInt128.One << 74;
        for (var i = 0; i < count; i++)
        {
            if (i % 1024 == 0)
            {
                work.Check();
                work.Report(i, count);
            }

            var now = ClockMs(at);
            // When `now` is equal to or earlier than the last clock value (the same millisecond, a
            // clock stepping back, or a fixed `at`), the counter increments instead. A fixed `at`
            // therefore yields a run of one millisecond's values counting up.
            if (now > clockMs)
            {
                clockMs = now;
                // Starting from 73 random bits rather than 74 keeps the top bit clear, so at least
                // 2^73 increments fit in one millisecond before the clock has to be bumped.
                counter = Fresh(rng, scratch, 73);
            }
            else if (++counter >= limit)
            {
                // Moving the clock forward keeps the output strictly increasing. Later calls in
                // the same run see `now` no greater than `clockMs` and keep counting from here.
                clockMs++;
                counter = Fresh(rng, scratch, 73);
            }

            // The millisecond count goes into bytes 0 to 5. The shift by 16 pushes the unused
            // bytes to the end, where the following writes overwrite them.
            BinaryPrimitives.WriteUInt64BigEndian(raw, (ulong)clockMs << 16);
            // The top 12 of the 74 counter bits go into the low nibble of byte 6 and all of byte
            // 7, after the version 7 nibble.
            var high = (ulong)(counter >> 62) & 0x0FFF;
            // The low 62 counter bits fill bytes 8 to 15. OR-ing in the top bit sets variant bits
            // 10, because bit 62 is already clear.
            var low = (ulong)counter & 0x3FFFFFFFFFFFFFFF;
            raw[6] = (byte)(0x70 | (high >> 8));
            raw[7] = (byte)high;
            BinaryPrimitives.WriteUInt64BigEndian(raw[8..], low | 0x8000000000000000);
            result[i] = Format(raw, format);
        }

        work.Report(1.0);
        return result;
    }

    private static long ClockMs(DateTimeOffset? at)
    {
        var ms = (at ?? DateTimeOffset.UtcNow).ToUnixTimeMilliseconds();
        // 2^48 milliseconds after 1970 falls in the year 10889, which is the most a 48-bit clock
        // field can hold.
        if (ms is < 0 or >= 1L << 48)
        {
            throw new InputException(
                "The date is outside what these identifiers can hold (1970 to the year 10889).");
        }

        return ms;
    }

    /// <summary>
    /// Fills all 16 scratch bytes and then keeps only the low `bits` bits. A `bits` of 73 or 79
    /// therefore gives a start value of up to half the counter's range, which leaves at least as
    /// many increments before the limit is reached.
    /// </summary>
    private static UInt128 Fresh(RandomReader reader, Span<byte> scratch, int bits)
    {
        reader.Fill(scratch);
        var high = BinaryPrimitives.ReadUInt64BigEndian(scratch);
        var low = BinaryPrimitives.ReadUInt64BigEndian(scratch[8..]);
        return new UInt128(high, low) & ((UInt128.One << bits) - UInt128.One);
    }

    /// <summary>
    /// Make <paramref name="count" /> ULIDs: 48 bits of Unix milliseconds, then 80 random bits, in
    /// the 26-character Crockford alphabet.
    /// </summary>
    /// <remarks>
    /// A ULID is not a UUID - it has no version and no variant bits, so all 128 bits are free. The
    /// first character is limited to 0 to 7: that leaves the millisecond field 48 bits and the
    /// whole identifier 128. The same monotonic counting as <see cref="V7" /> applies.
    /// </remarks>
    public static string[] Ulid(int count = 1, bool lowerCase = false,
        DateTimeOffset? at = null, IRandomSource? random = null, Work? work = null)
    {
        CheckCount(count);
        work ??= Work.None;
        var rng = new RandomReader(random);
        var result = new string[count];
        Span<byte> scratch = stackalloc byte[16];
        Span<char> chars = stackalloc char[26];
        var clockMs = -1L;
        var counter = UInt128.Zero;
        // A ULID has 80 bits after the clock. A fresh value uses 79 of them, which leaves the same
        // headroom for counting as in `V7`.
        var limit = UInt128.One << 80;
        for (var i = 0; i < count; i++)
        {
            if (i % 1024 == 0)
            {
                work.Check();
                work.Report(i, count);
            }

            var now = ClockMs(at);
            if (now > clockMs)
            {
                clockMs = now;
                counter = Fresh(rng, scratch, 79);
            }
            else if (++counter >= limit)
            {
                clockMs++;
                counter = Fresh(rng, scratch, 79);
            }

            // Because `counter` is always below 2^80, the OR cannot spill into the clock bits.
            var value = ((UInt128)(ulong)clockMs << 80) | counter;
            // Writes 26 base-32 digits from the right, 5 bits each. 26 × 5 = 130 bits, so the
            // first character only carries the top 3 bits and is always 0 to 7.
            for (var c = 25; c >= 0; c--)
            {
                chars[c] = Crockford[(int)(value & 0x1Fu)];
                value >>= 5;
            }

            var s = new string(chars);
            // Lower-casing happens after encoding because the alphabet holds only digits and
            // capitals, and a lower-case letter maps back to the same value.
            result[i] = lowerCase ? s.ToLowerInvariant() : s;
        }

        work.Report(1.0);
        return result;
    }

    private static string Format(ReadOnlySpan<byte> bytes, UuidFormat? format)
    {
        var fmt = format ?? UuidFormat.Default;
        var hex = fmt.UpperCase ? "0123456789ABCDEF" : "0123456789abcdef";
        // 38 = 32 hex digits + 4 hyphens + 2 braces, the longest text any format produces.
        Span<char> text = stackalloc char[38];
        var length = 0;
        if (fmt.Braces)
        {
            text[length++] = '{';
        }

        for (var i = 0; i < 16; i++)
        {
            // Hyphens go before bytes 4, 6, 8 and 10, which gives the 8-4-4-4-12 digit groups.
            if (fmt.Hyphens && i is 4 or 6 or 8 or 10)
            {
                text[length++] = '-';
            }

            text[length++] = hex[bytes[i] >> 4];
            text[length++] = hex[bytes[i] & 0x0F];
        }

        if (fmt.Braces)
        {
            text[length++] = '}';
        }

        return new string(text[..length]);
    }

    /// <summary>
    /// Read a UUID or a ULID and report what is in it.
    /// </summary>
    /// <remarks>
    /// A UUID is recognised by its shape (32 hexadecimal digits, with or without hyphens) rather
    /// than by its framing, so <c>urn:uuid:</c>, braces and parentheses are all accepted. A 26
    /// character string without hyphens is read as a ULID. For a version 1 or 6 UUID the time
    /// comes from the 60-bit Gregorian timestamp (15 October 1582 epoch), for version 7 from its
    /// Unix milliseconds; for anything else there is no time.
    /// </remarks>
    public static UuidInfo Inspect(string? text)
    {
        var trimmed = (text ?? "").Trim();
        if (trimmed.Length == 0)
        {
            throw new InputException(
                "There is no identifier to look at. Paste a UUID such as " +
                "123e4567-e89b-42d3-a456-426614174000, or a ULID.");
        }

        if (trimmed.StartsWith("urn:uuid:", StringComparison.OrdinalIgnoreCase))
        {
            trimmed = trimmed[9..];
        }

        if ((trimmed.StartsWith('{') && trimmed.EndsWith('}')) ||
            (trimmed.StartsWith('(') && trimmed.EndsWith(')')))
        {
            trimmed = trimmed[1..^1].Trim();
        }

        // Tried before the hex checks: a 26-character string without hyphens is read as a ULID
        // even when every character happens to be a hex digit.
        if (trimmed.Length == 26 && !trimmed.Contains('-'))
        {
            return InspectUlid(trimmed);
        }

        // Hyphens are removed wherever they appear, so the check is on the digit count and not on
        // the grouping.
        var hex = trimmed.Replace("-", "");
        foreach (var c in hex)
        {
            if (!char.IsAsciiHexDigit(c))
            {
                throw new InputException(
                    $"This is not a UUID: '{c}' is not a hexadecimal digit. A UUID is 32 " +
                    "hexadecimal digits, usually written in five groups with hyphens.");
            }
        }

        if (hex.Length != 32)
        {
            throw new InputException(
                $"This is not a UUID: it has {hex.Length} hexadecimal digits and a UUID has " +
                "exactly 32 (36 characters with its hyphens). A ULID has 26 characters.");
        }

        var bytes = Convert.FromHexString(hex);
        var standard = Format(bytes, UuidFormat.Default);
        if (bytes.All(b => b == 0))
        {
            return new UuidInfo("UUID", standard, null, "Nil", null,
                "The nil UUID: all zeros, used to mean \"no value\".");
        }

        if (bytes.All(b => b == 0xFF))
        {
            return new UuidInfo("UUID", standard, null, "Max", null,
                "The max UUID: all ones, used as an upper bound.");
        }

        string variant;
        // The variant is read from the leading bits of byte 8: 0xx, 10x, 110 and 111.
        if ((bytes[8] & 0x80) == 0)
        {
            variant = "NCS (an old layout from before the standard)";
        }
        else if ((bytes[8] & 0xC0) == 0x80)
        {
            variant = "RFC 9562 (the standard layout)";
        }
        else if ((bytes[8] & 0xE0) == 0xC0)
        {
            variant = "Microsoft (an old GUID layout)";
        }
        else
        {
            variant = "Reserved for future use";
        }

        // Only the 10 variant defines a version nibble, so other layouts get no version or time.
        if ((bytes[8] & 0xC0) != 0x80)
        {
            return new UuidInfo("UUID", standard, null, variant, null,
                "A UUID in a non-standard layout, so it has no version number to read.");
        }

        var version = bytes[6] >> 4;
        DateTimeOffset? at = null;
        var detail = "";
        try
        {
            if (version == 1)
            {
                // Version 1 stores the time low-field first: time_low in bytes 0 to 3, time_mid in
                // bytes 4 and 5, and the 12-bit time_hi after the version nibble. Reassembled,
                // that gives high 12 | mid 16 | low 32 = 60 bits.
                var timestamp = ((long)(BinaryPrimitives.ReadUInt16BigEndian(bytes.AsSpan(6)) & 0x0FFF) << 48)
                              | ((long)BinaryPrimitives.ReadUInt16BigEndian(bytes.AsSpan(4)) << 32)
                              | BinaryPrimitives.ReadUInt32BigEndian(bytes);
                // The UUID timestamp counts 100-nanosecond intervals and a tick is also 100 ns, so
                // the value is added unchanged. Values past 9999 throw, which is caught below.
                at = GregorianStart.AddTicks(timestamp);
            }
            else if (version == 6)
            {
                // Version 6 keeps the same 60 bits in most-significant-first order: 32 + 16 + 12.
                var timestamp = ((long)BinaryPrimitives.ReadUInt32BigEndian(bytes) << 28)
                              | ((long)BinaryPrimitives.ReadUInt16BigEndian(bytes.AsSpan(4)) << 12)
                              | (BinaryPrimitives.ReadUInt16BigEndian(bytes.AsSpan(6)) & 0x0FFF);
                at = GregorianStart.AddTicks(timestamp);
            }
            else if (version == 7)
            {
                var ms = (long)(BinaryPrimitives.ReadUInt64BigEndian(bytes) >> 16);
                // Checked ahead of time because `FromUnixTimeMilliseconds` throws past the year
                // 9999, while a 48-bit field reaches further.
                if (ms <= MaxUnixMs)
                {
                    at = DateTimeOffset.FromUnixTimeMilliseconds(ms);
                }
                else
                {
                    detail = " Its time is beyond the year 9999 and cannot be shown.";
                }
            }
        }
        catch (ArgumentOutOfRangeException)
        {
            // The clock reads past 9999; the version and variant are still reported.
            detail = " Its time is beyond the year 9999 and cannot be shown.";
        }

        var kind = version switch
        {
            1 => "time-based: the time it was made and the network address of the computer that " +
                 "made it",
            2 => "DCE security: a rarely used time-based form",
            3 => "name-based: made from a name with MD5, so the same name always gives the same " +
                 "UUID",
            4 => "random",
            5 => "name-based: made from a name with SHA-1, so the same name always gives the same " +
                 "UUID",
            6 => "time-ordered: version 1 with the time rearranged so that it sorts",
            7 => "time-ordered: Unix time in milliseconds, then random bits",
            8 => "custom: its contents are up to whoever made it",
            _ => "a version number that no standard defines",
        };
        return new UuidInfo(
            "UUID", standard, version, variant, at, $"A version {version} UUID ({kind}).{detail}");
    }

    private static UuidInfo InspectUlid(string t)
    {
        var value = UInt128.Zero;
        var normalised = new char[26];
        for (var i = 0; i < 26; i++)
        {
            // Input is upper-cased first, so both cases are accepted and the normalised text is
            // always in capitals.
            var c = char.ToUpperInvariant(t[i]);
            if (c is 'I' or 'L')
            {
                c = '1'; // I and L read as 1
            }
            else if (c == 'O')
            {
                c = '0'; // and O as 0
            }

            var digit = Crockford.IndexOf(c);
            if (digit < 0)
            {
                throw new InputException(
                    $"This is not a ULID: the character '{t[i]}' at position {i + 1} is not in " +
                    "its alphabet (digits and letters, without I, L, O and U). A UUID would have " +
                    "32 hexadecimal digits.", line: 1, column: i + 1);
            }

            // A first digit above 7 would put bits above bit 127, and the shifts below would lose
            // them silently.
            if (i == 0 && digit > 7)
            {
                throw new InputException(
                    $"This is not a valid ULID: it starts with '{t[0]}', and the first character " +
                    "can be at most 7 (anything more does not fit in 128 bits).", line: 1, column: 1);
            }

            normalised[i] = c;
            // The first digit has already been limited to 3 bits, so 26 shifts of 5 bits never
            // drop set bits from the 128-bit value.
            value = (value << 5) | (uint)digit;
        }

        var ms = (long)(ulong)(value >> 80);
        // Checked against the same limit as version 7 so that a large clock field yields no time
        // instead of an exception.
        DateTimeOffset? at = ms > MaxUnixMs ? null : DateTimeOffset.FromUnixTimeMilliseconds(ms);
        return new UuidInfo(
            "ULID", new string(normalised), null, "", at,
            "A ULID: Unix time in milliseconds, then 80 random bits." +
            (at is null ? " Its time is beyond the year 9999 and cannot be shown." : ""));
    }
}
