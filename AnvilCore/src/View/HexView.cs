using System.Text;

namespace Anvil.Core.View;

/// <summary>
/// One row of the grid: the bytes at a fixed offset, set out ready to draw.
/// </summary>
/// <param name="Offset">Where the first byte of <paramref name="Bytes" /> sits in the file.</param>
/// <param name="Bytes">The bytes themselves.</param>
/// <param name="OffsetText">The offset in hexadecimal, padded to the width of the whole file.</param>
/// <param name="Hex">The bytes in hexadecimal, separated by spaces.</param>
/// <param name="Ascii">
/// The same bytes as printable ASCII text, using '<c>.</c>' for the ones that are not printable, so
/// that putting it next to <paramref name="Hex" /> lets the eye compare them a row at a time.
/// </param>
public sealed record HexRow(long Offset, ReadOnlyMemory<byte> Bytes, string OffsetText, string Hex, string Ascii);

/// <summary>
/// What the search is looking for: some bytes, and whether a capital or a lower case letter in them
/// counts as the same thing.
/// </summary>
public sealed class HexPattern
{
    // The bytes to match, and beside each one whether either case of its ASCII letter matches;
    // null when no byte is folded.
    private readonly byte[] _bytes;
    private readonly bool[]? _fold;

    internal HexPattern(byte[] bytes, bool[]? fold)
    {
        _bytes = bytes;
        // A fold array with nothing marked is dropped, so a case-insensitive text search with no
        // letters in it takes the plain span search instead of the byte-by-byte comparison.
        _fold = fold != null && Array.IndexOf(fold, true) >= 0 ? fold : null;
    }

    /// <summary>The pattern as it is matched, one byte of the file to one byte of the search.</summary>
    public ReadOnlyMemory<byte> Bytes => _bytes;

    public int Length => _bytes.Length;

    /// <summary>
    /// Whether a pattern that is typed as text was put through <c>ignoreAsciiCase</c> and
    /// contains a letter to be found again either in capitals or in lower case.
    /// </summary>
    public bool IgnoresCase => _fold != null;

    internal byte[] Raw => _bytes;
    internal bool[]? Fold => _fold;

    /// <summary>A pattern that matches <paramref name="bytes" /> exactly.</summary>
    public static HexPattern FromBytes(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length == 0)
        {
            throw new InputException("There is nothing to search for.");
        }
        if (bytes.Length > HexText.MaxPatternLength)
        {
            throw new InputException($"The search pattern is too long (the limit is {HexText.MaxPatternLength:N0} bytes).");
        }
        return new HexPattern(bytes.ToArray(), null);
    }
}

/// <summary>
/// Turning text into what a <see cref="HexView" /> reads off a disk, and a byte back into how it is
/// written down.
/// </summary>
public static class HexText
{
    /// <summary>
    /// The longest a text or hexadecimal pattern is allowed to be, in bytes. A megabyte is more
    /// pattern than anyone types by hand, and a pattern that long is the shape a mistake takes.
    /// </summary>
    public const int MaxPatternLength = 1 << 20;

    /// <summary>
    /// The most bytes a row can be.
    /// </summary>
    public const int MaxBytesPerRow = 256;

    // The letters a byte is written with.
    private const string Digits = "0123456789ABCDEF";
    /// <summary>
    /// How many letters the offset in front of every row is padded to, given how many bytes the
    /// file is: eight up to four gibibytes, twelve up to 2^48 bytes and sixteen beyond, so that
    /// hexadecimal offsets line up down the left-hand side.
    /// </summary>
    public static int OffsetDigits(long length)
        => length <= 1L << 32 ? 8 : length <= 1L << 48 ? 12 : 16;

    /// <summary>
    /// An offset written the way the grid shows them, padded to at least <paramref name="digits" />
    /// letters so that a table of rows lines up.
    /// </summary>
    public static string FormatOffset(long offset, int digits = 8)
    {
        if (offset < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(offset));
        }
        // The "X" format writes a negative number's low bits, so an offset that is not an offset
        // would print as a very large one.
        return offset.ToString("X" + Math.Clamp(digits, 1, 16));
    }

    /// <summary>
    /// The bytes written out in two hexadecimal letters each with a space between them.
    /// </summary>
    public static string FormatHex(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length == 0)
        {
            return "";
        }
        // The text is 3 characters for each byte minus the last separator. For example, 4 bytes
        // give 11 characters, as in "DE AD BE EF". The span is copied to an array because a span
        // cannot be captured by the lambda.
        return string.Create(bytes.Length * 3 - 1, bytes.ToArray(), static (span, data) =>
        {
            for (int i = 0; i < data.Length; i++)
            {
                if (i > 0)
                {
                    span[i * 3 - 1] = ' ';
                }
                span[i * 3] = Digits[data[i] >> 4];
                span[i * 3 + 1] = Digits[data[i] & 0xF];
            }
        });
    }

    /// <summary>
    /// The bytes as printable ASCII text, with '<c>.</c>' in place of the ones that are not
    /// printable, set beside <see cref="FormatHex" /> so a row can be read either way.
    /// </summary>
    public static string FormatAscii(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length == 0)
        {
            return "";
        }
        return string.Create(bytes.Length, bytes.ToArray(), static (span, data) =>
        {
            for (int i = 0; i < data.Length; i++)
            {
                // Only 32 to 126 are shown as they are. Control bytes and anything at 128 or above
                // become '.'.
                span[i] = data[i] is >= 32 and <= 126 ? (char)data[i] : '.';
            }
        });
    }

    /// <summary>
    /// Which of the rows, counting from zero, the byte at this offset is in.
    /// </summary>
    public static long RowOfOffset(long offset, int bytesPerRow = 16)
    {
        CheckBytesPerRow(bytesPerRow);
        if (offset < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(offset));
        }
        return offset / bytesPerRow;
    }

    /// <summary>How many rows a file of <paramref name="length" /> bytes is.</summary>
    public static long RowCount(long length, int bytesPerRow = 16)
    {
        CheckBytesPerRow(bytesPerRow);
        // This is rounding up. For example, 17 bytes at 16 per row make 2 rows, and length 0 makes
        // 0.
        return length <= 0 ? 0 : (length - 1) / bytesPerRow + 1;
    }

    /// <summary>The same check <see cref="HexView" /> uses, so that the two do not disagree.</summary>
    internal static void CheckBytesPerRow(int bytesPerRow)
    {
        if (bytesPerRow is < 1 or > MaxBytesPerRow)
        {
            throw new InputException($"The number of bytes per row must be between 1 and {MaxBytesPerRow}.");
        }
    }

    /// <summary>
    /// Where a typed offset is, as an offset and not a row: a number of bytes into the file, asked
    /// for in decimal, hexadecimal or relative to where the cursor is.
    /// </summary>
    /// <remarks>
    /// A leading <c>+</c> or <c>-</c> moves from the cursor rather than from the start of the
    /// file. Hexadecimal is written as <c>0x400</c> or <c>400h</c>, the way the grid shows it.
    /// </remarks>
    public static long ParseOffset(string? text, long length, long current = 0)
    {
        // A null or blank text is refused here, which is what makes the text! and s[0] below safe.
        switch (text?.Trim() ?? "")
        {
            case { Length: 0 }:
                throw new InputException("Type an offset to go to, for example 1024, 0x400 or 400h.");
        }
        string s = text!.Trim();
        int sign = 0;
        if (s[0] is '+' or '-')
        {
            sign = s[0] == '+' ? 1 : -1;
            // After a sign, the rest may be empty. It then falls through to the digits == 0
            // refusal.
            s = s[1..].TrimStart();
        }
        bool hex = false;
        if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
        {
            hex = true;
            s = s[2..];
        }
        else if (s.EndsWith('h') || s.EndsWith('H'))
        {
            hex = true;
            s = s[..^1];
        }
        ulong magnitude = 0;
        int digits = 0;
        bool saturated = false;
        foreach (char c in s)
        {
            switch (c)
            {
                // Digit-group separators such as spaces, apostrophes, commas, underscores and
                // no-break spaces are skipped without counting as digits, so "1,024" reads as
                // 1024.
                case ' ' or '\t' or '\'' or ',' or '_' or '\u00A0':
                    continue;
            }
            int d = c is >= '0' and <= '9'
                ? c - '0'
                : c is >= 'a' and <= 'f'
                    ? c - 'a' + 10
                    : c is >= 'A' and <= 'F'
                        ? c - 'A' + 10
                        : -1;
            if (d < 0)
            {
                throw new InputException($"\"{text.Trim()}\" is not an offset. Use a decimal number such as 1024, or hexadecimal written as 0x400 or 400h.");
            }
            if (d > 9 && !hex)
            {
                throw new InputException($"\"{text.Trim()}\" has letters in it but is not marked as hexadecimal. Write it as 0x{s.Trim()} or {s.Trim()}h.");
            }
            digits++;
            // Checked before multiplying, so that the magnitude never passes long.MaxValue; a
            // number that would is marked as saturated instead.
            ulong b = (ulong)(hex ? 16 : 10);
            // The bound uses long.MaxValue rather than ulong.MaxValue, so the cast to long below
            // can never overflow. For example, in decimal a magnitude above (9223372036854775807 -
            // d) / 10 saturates.
            if (magnitude > (ulong)(long.MaxValue - d) / b)
            {
                // After saturating, the loop still goes on checking the remaining characters, so
                // bad letters are reported before the range error.
                saturated = true;
            }
            else
            {
                magnitude = magnitude * b + (ulong)d;
            }
        }
        if (digits == 0)
        {
            throw new InputException($"\"{text.Trim()}\" is not an offset. Use a decimal number such as 1024, or hexadecimal written as 0x400 or 400h.");
        }
        // Where the last byte of the file is, which is also how a refusal is explained.
        long ceiling = Math.Max(length, 1) - 1;
        if (saturated)
        {
            if (sign < 0)
            {
                throw new InputException("That offset is before the start of the file.");
            }
            throw new InputException($"That offset is beyond the end of the file (the last byte is at {ceiling:N0}, 0x{ceiling:X}).");
        }
        // The magnitude fits in a long: anything larger saturated above.
        long magnitudeInBytes = (long)magnitude;
        return sign switch
        {
            0 => magnitudeInBytes,
            > 0 when magnitudeInBytes <= long.MaxValue - Math.Max(current, 0) => current + magnitudeInBytes,
            > 0 => throw new InputException($"That offset is beyond the end of the file (the last byte is at {ceiling:N0}, 0x{ceiling:X})."),
            _ => current - magnitudeInBytes,
        } switch
        {
            < 0 => throw new InputException("That offset is before the start of the file."),
            > 0 and var o when o > ceiling => throw new InputException($"That offset is beyond the end of the file (the last byte is at {ceiling:N0}, 0x{ceiling:X})."),
            var o => o,
        };
    }

    /// <summary>
    /// What a box of spaced, commaed or <c>0x</c> prefixed bytes means as the bytes it stands for,
    /// with a pointer to what is wrong instead of a guess at what was meant by what there is of
    /// it.
    /// </summary>
    /// <remarks>
    /// Groups of digits may be separated by white space, commas, dashes, colons or semicolons,
    /// and the hexadecimal letters may be written in either case.
    /// </remarks>
    public static HexPattern PatternFromHex(string? text)
    {
        string s = text ?? "";
        List<byte> bytes = new();
        for (int i = 0; i < s.Length;)
        {
            char c = s[i];
            if (char.IsWhiteSpace(c) || c is ',' or '-' or ':' or ';')
            {
                i++;
                continue;
            }
            // An optional 0x in front of a group of digits.
            int start = i;
            // "0x" is only taken as a prefix when it is immediately followed by the x. A bare "0"
            // on its own has an odd number of digits and is refused below.
            if (c == '0' && i + 1 < s.Length && (s[i + 1] is 'X' or 'x'))
            {
                i += 2;
            }
            int digitsStart = i;
            while (i < s.Length && Uri.IsHexDigit(s[i]))
            {
                i++;
            }
            // Anything other than a hex digit or a separator stops the group. The reported column
            // counts from one, which is why it is i + 1.
            if (i < s.Length && !char.IsWhiteSpace(s[i]) && s[i] is not (',' or '-' or ':' or ';'))
            {
                throw new InputException($"'{s[i]}' is not a hexadecimal digit. Use 0 to 9 and A to F, for example DE AD BE EF.", 1, i + 1);
            }
            int end = i;
            // Reaching this point with no digits can only happen after "0x". Any other character
            // that starts a group would have been a digit or been refused above.
            if (i - digitsStart == 0)
            {
                throw new InputException("There are no digits after \"0x\".", 1, start + 1);
            }
            if ((i - digitsStart) % 2 != 0)
            {
                throw new InputException($"\"{s[start..end]}\" has an odd number of hexadecimal digits. Each byte needs two, for example 0A rather than A.", 1, start + 1);
            }
            for (int j = digitsStart; j < i; j += 2)
            {
                bytes.Add((byte)(Hex(s[j]) << 4 | Hex(s[j + 1])));
            }
            // This is checked after each group, so an over-long pattern is refused part way
            // through, before the whole text is turned into bytes.
            if (bytes.Count > MaxPatternLength)
            {
                throw new InputException($"The search pattern is too long (the limit is {MaxPatternLength:N0} bytes).");
            }
        }
        if (bytes.Count == 0)
        {
            throw new InputException("There is nothing to search for. Type some bytes as hexadecimal, for example DE AD BE EF.");
        }
        return new HexPattern(bytes.ToArray(), null);
    }

    // c is a hexadecimal digit: or-ing in the case bit maps 'A'..'F' onto 'a'..'f', so there is
    // one sum for both cases.
    private static int Hex(char c) => c > '9' ? (c | 32) - 'a' + 10 : c - '0';

    /// <summary>The windows code page's own characters for 0x80 to 0x9F, with '\uFFFF' for the holes.</summary>
    private static readonly char[] Cp1252High =
    {
        '€', '\uFFFF', '‚', 'ƒ', '„', '…', '†', '‡', 'ˆ', '‰', 'Š', '‹', 'Œ', '\uFFFF', 'Ž', '\uFFFF',
        '\uFFFF', '‘', '’', '“', '”', '•', '–', '—', '˜', '™', 'š', '›', 'œ', '\uFFFF', 'ž', 'Ÿ',
    };

    /// <summary>
    /// What a box of text means as the bytes it is encoded as.
    /// </summary>
    /// <remarks>
    /// Saying which encoding, because each writes something different for the same word and a
    /// search for one of them finds nothing in a file made of another.
    /// <para>
    /// <c>ignoreAsciiCase</c> marks each byte that carries an ASCII letter so that it matches
    /// either case of that letter; every other byte still has to match exactly.
    /// </para>
    /// </remarks>
    public static HexPattern PatternFromText(string? text, HexTextEncoding encoding, bool ignoreAsciiCase = false)
    {
        string s = text ?? "";
        if (s.Length == 0)
        {
            throw new InputException("There is nothing to search for.");
        }
        List<byte> bytes = new(s.Length * 2);
        List<bool> fold = new(s.Length * 2);
        Span<byte> utf8 = stackalloc byte[4];
        for (int i = 0; i < s.Length; i++)
        {
            // Where this character's bytes start, so that whatever has been written for it can be
            // put through the fold below without disturbing what the others among them said.
            int start = bytes.Count;
            char c = s[i];
            switch (encoding)
            {
                case HexTextEncoding.Utf16LE:
                    // Each UTF-16 code unit goes in as it stands, so surrogate pairs are written
                    // out as two units with no validation.
                    bytes.Add((byte)c);
                    bytes.Add((byte)(c >> 8));
                    break;
                case HexTextEncoding.Utf16BE:
                    bytes.Add((byte)(c >> 8));
                    bytes.Add((byte)c);
                    break;
                case HexTextEncoding.Utf8:
                    // TryGetRuneAt fails on a lone surrogate, including a trailing low surrogate
                    // that has no high surrogate in front of it.
                    if (!Rune.TryGetRuneAt(s, i, out Rune rune))
                    {
                        throw new InputException("The text has half of a character pair (a lone surrogate), which UTF-8 cannot write.", 1, i + 1);
                    }
                    int n = rune.EncodeToUtf8(utf8);
                    for (int j = 0; j < n; j++)
                    {
                        bytes.Add(utf8[j]);
                    }
                    // A character off the Basic Multilingual Plane is two surrogates in s and one
                    // code point, so the second of the pair is skipped over rather than encoded on
                    // its own.
                    if (rune.Utf16SequenceLength == 2)
                    {
                        // The low surrogate is consumed here. Its fold entries come from the bytes
                        // of the whole rune, which are written at start.
                        i++;
                    }
                    break;
                case HexTextEncoding.Latin1:
                    if (c > 255)
                    {
                        throw CannotWrite(s, i, "Latin-1");
                    }
                    bytes.Add((byte)c);
                    break;
                case HexTextEncoding.Windows1252:
                {
                    // Below 0x80 and from 0xA0 up the code page is the same as Latin-1; in between
                    // it has its own characters, and its holes are not matched by anything.
                    int b = c is < (char)128 or >= (char)160 and <= (char)255
                        ? c
                        : c == '\uFFFF' ? -1
                        : Array.IndexOf(Cp1252High, c) is >= 0 and int k ? 128 + k : -1;
                    if (b < 0)
                    {
                        throw CannotWrite(s, i, "Windows-1252");
                    }
                    bytes.Add((byte)b);
                    break;
                }
                default:
                    throw new ArgumentOutOfRangeException(nameof(encoding));
            }
            bool foldLetter = ignoreAsciiCase && char.IsAsciiLetter(c);
            for (int j = start; j < bytes.Count; j++)
            {
                // Only a byte equal to the ASCII letter itself is marked. In UTF-16 the letter 'a'
                // gives 0x61 and 0x00, and only the 0x61 folds, so a zero byte is never matched
                // against 0x20.
                fold.Add(foldLetter && bytes[j] == c);
            }
            if (bytes.Count > MaxPatternLength)
            {
                throw new InputException($"The search text is too long (the limit is {MaxPatternLength:N0} bytes).");
            }
        }
        // When ignoreAsciiCase is set, the fold array goes in as it is. The constructor drops it
        // again if it marks no byte.
        return new HexPattern(bytes.ToArray(), ignoreAsciiCase ? fold.ToArray() : null);
    }

    private static InputException CannotWrite(string s, int i, string name)
    {
        // The character is quoted whole when it is a surrogate pair, so the message shows the real
        // symbol instead of half of it.
        string letter = char.IsSurrogate(s[i]) && i + 1 < s.Length && char.IsSurrogatePair(s[i], s[i + 1])
            ? s.Substring(i, 2)
            : s[i].ToString();
        return new InputException($"The character \"{letter}\" cannot be written in {name}. Choose UTF-8 or UTF-16 to search for it.", 1, i + 1);
    }
}

/// <summary>A read-only view of bytes on a stream, sixteen to a row, for showing in a grid.</summary>
public sealed class HexView : IDisposable
{
    /// <summary>
    /// How many bytes one read from disk is asked for at a time during a search, unless the
    /// caller says otherwise.
    /// </summary>
    public const int DefaultBufferSize = 1 << 20;

    /// <summary>
    /// The most rows a single <see cref="ReadRows" /> call is asked to build: one screen's worth
    /// many times over, and small enough that building them allocates what a frame of the grid can
    /// afford.
    /// </summary>
    public const int MaxRowsPerRead = 1 << 16;

    private readonly Stream _stream;
    private readonly bool _leaveOpen;
    private bool _disposed;
    private readonly object _gate = new();

    /// <summary>
    /// The file at <paramref name="path" />, without locking it (another program may be saving to
    /// it while it is being looked at), with every way of failing to open it turned into a
    /// message for the user.
    /// </summary>
    public static HexView Open(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new InputException("Choose a file to view.");
        }
        try
        {
            // RandomAccess because the grid is jumped around in; it is only a hint to the system.
            return new HexView(new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete,
                bufferSize: 1,
                FileOptions.RandomAccess));
        }
        catch (FileNotFoundException e)
        {
            throw new InputException("That file was not found. It may have been moved, renamed or deleted.", inner: e);
        }
        catch (DirectoryNotFoundException e)
        {
            throw new InputException("That folder was not found. It may have been moved, renamed or deleted.", inner: e);
        }
        catch (UnauthorizedAccessException e)
        {
            // Opening a directory raises UnauthorizedAccessException, so that case is told apart
            // here.
            throw new InputException(Directory.Exists(path)
                ? "That is a folder, not a file."
                : "Windows will not allow this file to be read. You may not have permission to open it.", inner: e);
        }
        catch (PathTooLongException e)
        {
            throw new InputException("That file name is too long to open.", inner: e);
        }
        catch (IOException e)
        {
            throw new InputException("That file could not be opened. Another program may have it locked.", inner: e);
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or System.Security.SecurityException)
        {
            throw new InputException("That is not a file name that can be opened.", inner: e);
        }
    }

    /// <summary>
    /// A view of a stream: <paramref name="leaveOpen" /> decides whether <see cref="Dispose" />
    /// closes it.
    /// </summary>
    public HexView(Stream stream, bool leaveOpen = false)
    {
        ArgumentNullException.ThrowIfNull(stream);
        // Read sets Position and Length is asked for again and again, so a stream that cannot seek
        // cannot be used.
        if (!stream.CanSeek || !stream.CanRead)
        {
            throw new ArgumentException("The stream must be readable and seekable.", nameof(stream));
        }
        _stream = stream;
        _leaveOpen = leaveOpen;
    }

    /// <summary>How many bytes the file is, <em>now</em>, which is not when it was opened.</summary>
    /// <remarks>
    /// Read at the time of the question and not remembered: the file is looked at by other
    /// programs while it is open here.
    /// </remarks>
    public long Length
    {
        get
        {
            lock (_gate)
            {
                CheckOpen();
                try
                {
                    // A negative length coming from the stream is shown as an empty file.
                    return Math.Max(0, _stream.Length);
                }
                catch (Exception e) when (IsReadFailure(e))
                {
                    // The file went away (or a network drive disconnected) between being opened
                    // and being asked how big it is.
                    throw ReadFailed(e);
                }
            }
        }
    }

    /// <summary>How many rows the file takes up, at the width given: <see cref="HexText.RowCount" />.</summary>
    public long RowCount(int bytesPerRow = 16) => HexText.RowCount(Length, bytesPerRow);

    /// <summary>
    /// Up to <c>buffer.Length</c> bytes from an offset, without ever asking for one more than the
    /// file has: returns how many there were, which is fewer only at the end of the file, where
    /// <see cref="Stream.Read(Span{byte})" /> is allowed to come back with fewer before the end too.
    /// </summary>
    public int Read(long offset, Span<byte> buffer)
    {
        if (offset < 0)
        {
            // Checked before the lock: a negative offset is never valid.
            throw new ArgumentOutOfRangeException(nameof(offset));
        }
        lock (_gate)
        {
            CheckOpen();
            try
            {
                // An offset at or past the end gives back 0 instead of setting Position beyond the
                // stream.
                if (buffer.Length == 0 || offset >= _stream.Length)
                {
                    return 0;
                }
                // Position is set and then read under the same lock, so two threads reading
                // together cannot move the stream under each other.
                _stream.Position = offset;
                // Read is allowed to hand back fewer bytes than were asked for anywhere short of
                // the end of the stream, so it is asked again until the buffer is full or the
                // stream is at its end.
                int got = 0;
                while (got < buffer.Length)
                {
                    int n = _stream.Read(buffer[got..]);
                    if (n <= 0)
                    {
                        break;
                    }
                    got += n;
                }
                return got;
            }
            catch (Exception e) when (IsReadFailure(e))
            {
                throw ReadFailed(e);
            }
        }
    }

    /// <summary>
    /// The file's rows from where the <paramref name="firstRow" />th one starts, up to
    /// <paramref name="rowCount" /> of them, ready to be drawn: each row is
    /// <paramref name="bytesPerRow" /> bytes, except the last one of the file, which may be
    /// shorter.
    /// </summary>
    /// <param name="bytesPerRow">How many bytes across a row is.</param>
    public IReadOnlyList<HexRow> ReadRows(long firstRow, int rowCount, int bytesPerRow = 16)
    {
        HexText.CheckBytesPerRow(bytesPerRow);
        if (firstRow < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(firstRow));
        }
        if (rowCount is < 0 or > MaxRowsPerRead)
        {
            throw new ArgumentOutOfRangeException(nameof(rowCount));
        }
        long length = Length;
        // A first row so far out that its offset would not fit in a long is past the end of any
        // file.
        if (rowCount == 0 || firstRow > (long.MaxValue - bytesPerRow) / bytesPerRow)
        {
            return Array.Empty<HexRow>();
        }
        long first = firstRow * bytesPerRow;
        if (first >= length)
        {
            return Array.Empty<HexRow>();
        }
        // The array is never larger than MaxRowsPerRead * MaxBytesPerRow, which is 16 MiB, so the
        // cast to int always fits.
        byte[] bytes = new byte[(int)Math.Min((long)rowCount * bytesPerRow, length - first)];
        int got = Read(first, bytes);
        // The offset width comes from the file's current length, so every row in one call is
        // padded the same.
        int digits = HexText.OffsetDigits(length);
        // This counts rows from got, not the size asked for, because the file may have shrunk
        // since Length was read.
        List<HexRow> rows = new((got + bytesPerRow - 1) / bytesPerRow);
        for (int at = 0; at < got; at += bytesPerRow)
        {
            ReadOnlyMemory<byte> slice = new(bytes, at, Math.Min(bytesPerRow, got - at));
            long offset = first + at;
            rows.Add(new HexRow(
                offset,
                slice,
                HexText.FormatOffset(offset, digits),
                HexText.FormatHex(slice.Span),
                HexText.FormatAscii(slice.Span)));
        }
        return rows;
    }

    /// <summary>
    /// <see cref="HexText.ParseOffset" />, against this file's length, which is the whole point of
    /// this being a method here rather than something done to <see cref="Length" /> by the caller.
    /// </summary>
    public long ParseOffset(string? text, long current = 0) => HexText.ParseOffset(text, Length, current);

    /// <summary>
    /// Where <paramref name="pattern" /> next starts from <paramref name="from" />, searching in
    /// <paramref name="direction" /> and, if <paramref name="wrap" /> is set, going on round the
    /// other side of the file; or <c>-1</c> if it is not there.
    /// </summary>
    /// <remarks>
    /// The file is read a buffer at a time, keeping back the length of the pattern minus one at
    /// the edge of each so that a match that straddles the boundary between two reads is still
    /// found. The buffer is always at least twice as long as the pattern.
    /// </remarks>
    public long Find(HexPattern pattern, long from = 0, HexDirection direction = HexDirection.Forward, bool wrap = false, Work? work = null, int bufferSize = DefaultBufferSize)
    {
        ArgumentNullException.ThrowIfNull(pattern);
        if (from < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(from));
        }
        if (bufferSize < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(bufferSize));
        }
        work ??= Work.None;
        work.Check();
        work.Report(0);
        long length = Length;
        int n = pattern.Length;
        // A pattern longer than the file cannot match. This also keeps last from going negative.
        if (length < n)
        {
            work.Report(1);
            return -1;
        }
        // The last offset a match could start at.
        long last = length - n;
        // At least 2n bytes, so each read brings in at least n + 1 new bytes after the n - 1 kept
        // back, and the search always moves forward. The upper cap of 2^30 keeps the array size
        // within int.
        byte[] buffer = new byte[(int)Math.Max(Math.Min(bufferSize, 1L << 30), (long)2 * n)];
        Scan scan = new(this, pattern, buffer, work);
        long index = -1;
        if (direction == HexDirection.Forward)
        {
            // A start past the last possible match finds nothing before wrapping.
            long start = Math.Min(from, last + 1);
            // The offsets to be tried: those from the start on, then, when wrapping, the ones
            // before it.
            scan.Total = last + 1 - start + (wrap ? start : 0);
            index = scan.Forward(start, last);
            if (index < 0 && wrap && start > 0)
            {
                index = scan.Forward(0, start - 1);
            }
        }
        else
        {
            // Backward starts at most at last, because a match cannot start later than that. The
            // wrapped half then covers start + 1 through last.
            long start = Math.Min(from, last);
            scan.Total = start + 1 + (wrap ? last - start : 0);
            index = scan.Backward(0, start);
            if (index < 0 && wrap && start < last)
            {
                index = scan.Backward(start + 1, last);
            }
        }
        work.Report(1);
        return index;
    }

    /// <summary>
    /// One search through the file, counting how far it has got so that progress is reported
    /// across both halves of a wrapped search.
    /// </summary>
    private sealed class Scan(HexView view, HexPattern pattern, byte[] buffer, Work work)
    {
        private readonly HexView _view = view;
        private readonly HexPattern _pattern = pattern;
        private readonly byte[] _buffer = buffer;
        private readonly Work _work = work;

        /// <summary>How many starting offsets the whole search tries, for reporting progress.</summary>
        public long Total;
        private long _done;

        public long Forward(long first, long last)
        {
            if (first > last)
            {
                return -1;
            }
            int n = _pattern.Length;
            // Reading stops at the end of a match that starts at last.
            long end = last + n;
            long at = first;
            long windowStart = first;
            int used = 0;
            while (true)
            {
                _work.Check();
                // Fill what is left of the buffer after the bytes kept back from the last read.
                int want = (int)Math.Min(_buffer.Length - used, end - at);
                int got = _view.Read(at, _buffer.AsSpan(used, want));
                used += got;
                at += got;
                int i = IndexOf(_buffer.AsSpan(0, used), _pattern);
                if (i >= 0)
                {
                    return windowStart + i;
                }
                _done += got;
                // Progress is held below Total so that only Find's final Report(1) shows the
                // search as finished.
                _work.Report(Math.Min(_done, Total - 1), Total);
                // A short read means the file ended, because it shrank since Length was taken.
                // Either that or reaching end finishes this half.
                if (got < want || at >= end)
                {
                    return -1;
                }
                // Keep the last n - 1 bytes (or fewer, if fewer were read) so that a match across
                // the edge of two reads is still found.
                int keep = Math.Min(n - 1, used);
                // The tail is moved to the front of the buffer. The buffer is at least 2n long, so
                // there is always room after it for new bytes.
                _buffer.AsSpan(used - keep, keep).CopyTo(_buffer);
                windowStart += used - keep;
                used = keep;
            }
        }

        public long Backward(long first, long last)
        {
            if (first > last)
            {
                return -1;
            }
            int n = _pattern.Length;
            // Read a buffer at a time from the end back towards first, each read overlapping the
            // one after it by n - 1 bytes so that no match at the edge of a buffer is missed.
            long end = last + n;
            while (true)
            {
                _work.Check();
                // The window never reaches back past first. If the buffer is larger than the rest
                // of the range, this read is the last one.
                long windowStart = Math.Max(first, end - _buffer.Length);
                int read = (int)(end - windowStart);
                int got = _view.Read(windowStart, _buffer.AsSpan(0, read));
                int i = LastIndexOf(_buffer.AsSpan(0, got), _pattern);
                if (i >= 0)
                {
                    return windowStart + i;
                }
                // Each read but the last overlaps the next by n - 1 bytes, so those bytes are left
                // out of the count. That way the total comes to roughly the number of starting
                // offsets tried.
                _done += read - (n - 1);
                _work.Report(Math.Min(_done, Total - 1), Total);
                if (windowStart <= first)
                {
                    return -1;
                }
                // The next window ends n - 1 bytes into this one, so a match that starts just
                // before windowStart and runs across it is still seen whole.
                end = windowStart + n - 1;
            }
        }
    }

    // Whether the pattern's bytes are at hay[at..], where a byte marked in fold also matches the
    // other case of its ASCII letter.
    private static bool MatchesAt(ReadOnlySpan<byte> hay, int at, byte[] raw, bool[] fold)
    {
        for (int j = 0; j < raw.Length; j++)
        {
            byte a = hay[at + j];
            byte b = raw[j];
            // Or-ing 32 into both sides compares letters regardless of case, and this only runs
            // for bytes marked in fold, which are ASCII letters. For 'A' (0x41) and 'a' (0x61),
            // both give 0x61.
            if (a != b && (!fold[j] || (a | 32) != (b | 32)))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>The first index of <paramref name="pattern" /> in <paramref name="hay" />, or <c>-1</c>.</summary>
    internal static int IndexOf(ReadOnlySpan<byte> hay, HexPattern pattern)
    {
        byte[] raw = pattern.Raw;
        bool[]? fold = pattern.Fold;
        if (fold == null)
        {
            return hay.IndexOf((ReadOnlySpan<byte>)raw);
        }
        int last = hay.Length - raw.Length;
        // first is the lower-case form and other the upper-case form of raw[0]. Together they
        // cover both cases only when fold[0] is set, which means raw[0] is a letter.
        byte first = (byte)(raw[0] | 32);
        byte other = (byte)(raw[0] & ~0x20);
        for (int i = 0; i <= last; i++)
        {
            // Jump to the next place the first byte could match, then compare the rest there.
            ReadOnlySpan<byte> rest = hay.Slice(i, last + 1 - i);
            int j = fold[0] ? rest.IndexOfAny(first, other) : rest.IndexOf(raw[0]);
            if (j < 0)
            {
                return -1;
            }
            // Moving i onto the candidate lets the loop's own i++ step past it when the match
            // fails, so no offset is tried twice.
            i += j;
            if (MatchesAt(hay, i, raw, fold))
            {
                return i;
            }
        }
        return -1;
    }

    /// <summary>The last index of <paramref name="pattern" /> in <paramref name="hay" />, or <c>-1</c>.</summary>
    internal static int LastIndexOf(ReadOnlySpan<byte> hay, HexPattern pattern)
    {
        byte[] raw = pattern.Raw;
        bool[]? fold = pattern.Fold;
        if (fold == null)
        {
            return hay.LastIndexOf((ReadOnlySpan<byte>)raw);
        }
        byte first = (byte)(raw[0] | 32);
        byte other = (byte)(raw[0] & ~0x20);
        // Every place the first byte could match is tried in turn, back to front.
        for (int end = hay.Length - raw.Length + 1; end > 0;)
        {
            ReadOnlySpan<byte> head = hay.Slice(0, end);
            int j = fold[0] ? head.LastIndexOfAny(first, other) : head.LastIndexOf(raw[0]);
            if (j < 0)
            {
                return -1;
            }
            if (MatchesAt(hay, j, raw, fold))
            {
                return j;
            }
            end = j;
        }
        return -1;
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }
            // Dispose can be called more than once. Taking the lock means it cannot close the
            // stream while a Read is using it.
            _disposed = true;
            if (!_leaveOpen)
            {
                _stream.Dispose();
            }
        }
    }

    private void CheckOpen()
    {
        if (_disposed)
        {
            throw new InputException("This file has been closed.");
        }
    }

    // The failures a stream read is allowed to have: what the operating system is expected to
    // give back on a file that has been removed under it, or one on a drive that has stopped
    // answering, and what the stream itself throws once it has been disposed.
    private static bool IsReadFailure(Exception e) => e is
        IOException or UnauthorizedAccessException or NotSupportedException or ObjectDisposedException
        // A position outside what the stream can say.
        or ArgumentException;

    private static InputException ReadFailed(Exception e) => new(e is ObjectDisposedException
        ? "This file has been closed."
        : "The file could not be read. It may have been removed, or the drive it is on may have gone away.", inner: e);
}
