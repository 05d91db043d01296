using System.Text;
using System.Text.Encodings.Web;
using System.Text.Unicode;

namespace Anvil.Core.Text;

/// <summary>A detected encoding: the encoding, its name and code page, how confident the guess is, why, and the BOM length.</summary>
public sealed record EncodingGuess(Encoding Encoding, string Name, int CodePage, double Confidence, string Reason, int BomLength);

/// <summary>An encodable code page (for save/compare/convert pickers): its number, .NET name, and a display label.</summary>
public sealed record EncodingRow(int CodePage, string Name, string DisplayName);

/// <summary>A character that can't be represented in the target encoding — cursor index, the char, its code point.</summary>
public sealed record UnrepresentableChar(long Index, string Character, string CodePoint);

/// <summary>The result of decoding bytes: the text plus how many bytes weren't valid in the chosen encoding.</summary>
public sealed record DecodeResult(string Text, long InvalidSequences, int BomLength);

/// <summary>
/// Encodings by the name a person types, a guess of which encoding a byte buffer is in, and
/// decoding and converting that count what could not be read or written instead of hiding it.
/// </summary>
public static class TextEncodings
{
    /// <summary>Bytes decoded, or characters encoded, per step between cancellation checks.</summary>
    private const int Chunk = 1 << 20;

    /// <summary>At most this many unrepresentable characters are kept as examples; all are counted.</summary>
    private const int Samples = 100;

    // Windows code pages (1252, 1251, Shift-JIS, ...) are not built into .NET without this provider.
    static TextEncodings() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    /// <summary>The encoding with the given name (utf-8, windows-1252, shift_jis, latin1, ...) or code page number.</summary>
    public static Encoding Get(string name)
    {
        var typed = (name ?? "").Trim();
        try
        {
            return int.TryParse(typed, out int codePage) ? Encoding.GetEncoding(codePage) : Encoding.GetEncoding(typed);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException)
        {
            throw new InputException($"\"{typed}\" is not an encoding this knows. Give a name such as utf-8 or windows-1252, or a code page number such as 932.", inner: ex);
        }
    }

    /// <summary>
    /// Guess the encoding of <paramref name="bytes"/>: a byte-order mark settles it; without one,
    /// zero bytes in every other place mean UTF-16, valid UTF-8 is UTF-8, and anything else is
    /// taken as Windows-1252, which reads every byte.
    /// </summary>
    public static EncodingGuess Detect(byte[] bytes)
    {
        ReadOnlySpan<byte> b = bytes ?? [];
        // UTF-32 LE is tested before UTF-16 LE, whose mark it begins with.
        if (b.StartsWith((byte[])[0xEF, 0xBB, 0xBF])) return Guess(new UTF8Encoding(true), "UTF-8", 1.0, "it starts with the UTF-8 byte-order mark", 3);
        if (b.StartsWith((byte[])[0xFF, 0xFE, 0, 0])) return Guess(new UTF32Encoding(false, true), "UTF-32 LE", 1.0, "it starts with the UTF-32 LE byte-order mark", 4);
        if (b.StartsWith((byte[])[0, 0, 0xFE, 0xFF])) return Guess(new UTF32Encoding(true, true), "UTF-32 BE", 1.0, "it starts with the UTF-32 BE byte-order mark", 4);
        if (b.StartsWith((byte[])[0xFF, 0xFE])) return Guess(new UnicodeEncoding(false, true), "UTF-16 LE", 1.0, "it starts with the UTF-16 LE byte-order mark", 2);
        if (b.StartsWith((byte[])[0xFE, 0xFF])) return Guess(new UnicodeEncoding(true, true), "UTF-16 BE", 1.0, "it starts with the UTF-16 BE byte-order mark", 2);
        if (b.IsEmpty) return Guess(new UTF8Encoding(false), "UTF-8", 0.5, "there are no bytes, so UTF-8 is assumed", 0);

        // Latin-script UTF-16 has a zero high byte in most characters: at odd offsets for little
        // endian, at even ones for big endian. The first 64 KB are enough to tell.
        var sample = b[..Math.Min(b.Length, 1 << 16)];
        int evenZeros = 0, oddZeros = 0, pairs = sample.Length / 2;
        for (int i = 0; i < pairs * 2; i++)
            if (sample[i] == 0) { if ((i & 1) == 0) evenZeros++; else oddZeros++; }
        if (pairs > 0 && oddZeros > pairs * 0.3 && evenZeros < pairs * 0.05)
            return Guess(new UnicodeEncoding(false, false), "UTF-16 LE", 0.8, $"no byte-order mark, but {oddZeros * 100 / pairs}% of the second bytes in each pair are zero", 0);
        if (pairs > 0 && evenZeros > pairs * 0.3 && oddZeros < pairs * 0.05)
            return Guess(new UnicodeEncoding(true, false), "UTF-16 BE", 0.8, $"no byte-order mark, but {evenZeros * 100 / pairs}% of the first bytes in each pair are zero", 0);

        if (Utf8.IsValid(b))
            return Ascii.IsValid(b)
                ? Guess(new UTF8Encoding(false), "UTF-8", 0.6, "only ASCII bytes, which read the same in UTF-8 and in most code pages", 0)
                : Guess(new UTF8Encoding(false), "UTF-8", 0.95, "no byte-order mark, and every byte above 127 is part of a valid UTF-8 sequence", 0);
        return Guess(Encoding.GetEncoding(1252), "Windows-1252", 0.4, "not valid UTF-8 and no byte-order mark; Windows-1252, the usual Windows code page, reads every byte", 0);
    }

    private static EncodingGuess Guess(Encoding encoding, string name, double confidence, string reason, int bom)
        => new(encoding, name, encoding.CodePage, confidence, reason, bom);

    /// <summary>
    /// Decode <paramref name="bytes"/>, skipping the encoding's own byte-order mark when they start
    /// with it. Invalid byte sequences become U+FFFD and are counted.
    /// </summary>
    public static DecodeResult Decode(byte[] bytes, Encoding encoding, Work? work = null)
    {
        work ??= Work.None;
        bytes ??= [];
        var mark = encoding.GetPreamble();
        int bom = mark.Length > 0 && bytes.AsSpan().StartsWith(mark) ? mark.Length : 0;
        var fallback = new CountingDecoderFallback();
        var clone = (Encoding)encoding.Clone();
        clone.DecoderFallback = fallback;
        var decoder = clone.GetDecoder();
        var chars = new char[clone.GetMaxCharCount(Chunk)];
        var sb = new StringBuilder();
        for (int at = bom; at < bytes.Length; at += Chunk)
        {
            work.Check();
            int len = Math.Min(Chunk, bytes.Length - at);
            sb.Append(chars, 0, decoder.GetChars(bytes, at, len, chars, 0, at + len == bytes.Length));
            work.Report(at + len, bytes.Length);
        }
        return new DecodeResult(sb.ToString(), fallback.Count, bom);
    }

    /// <summary>
    /// Re-encode <paramref name="bytes"/> from one encoding to another, with the target's
    /// byte-order mark when asked. Characters the target cannot hold become "?" and are counted,
    /// with examples; bytes the source could not read are counted too.
    /// </summary>
    public static ConvertResult Convert(byte[] bytes, Encoding from, Encoding to, bool bom, Work? work = null)
    {
        work ??= Work.None;
        var decoded = Decode(bytes, from, work);
        string text = decoded.Text;
        var fallback = new CountingEncoderFallback();
        var clone = (Encoding)to.Clone();
        clone.EncoderFallback = fallback;
        var encoder = clone.GetEncoder();
        var output = new MemoryStream();
        if (bom) output.Write(to.GetPreamble());
        var buffer = new byte[clone.GetMaxByteCount(Chunk)];
        var chars = text.ToCharArray();
        // An empty text still makes one flushing pass, for encoders that close with a sequence.
        int at = 0;
        do
        {
            work.Check();
            int len = Math.Min(Chunk, chars.Length - at);
            fallback.Offset = at;
            output.Write(buffer, 0, encoder.GetBytes(chars, at, len, buffer, 0, at + len == chars.Length));
            at += len;
        }
        while (at < chars.Length);
        return new ConvertResult(output.ToArray(), text.Length, fallback.Count, fallback.Examples, decoded.InvalidSequences);
    }

    /// <summary>
    /// The bytes <paramref name="text"/> takes in <paramref name="encoding"/>, counting a character
    /// the encoding cannot hold as the one "?" that <see cref="Convert"/> writes for it.
    /// </summary>
    public static long CountBytes(string text, Encoding encoding)
    {
        var clone = (Encoding)encoding.Clone();
        clone.EncoderFallback = new CountingEncoderFallback();
        return clone.GetByteCount(text ?? "");
    }

    /// <summary>Reads each invalid byte sequence as one U+FFFD and counts it.</summary>
    private sealed class CountingDecoderFallback : DecoderFallback
    {
        public long Count;

        public override int MaxCharCount => 1;

        public override DecoderFallbackBuffer CreateFallbackBuffer() => new Buffer(this);

        private sealed class Buffer(CountingDecoderFallback owner) : DecoderFallbackBuffer
        {
            private int _left;

            public override int Remaining => _left;

            public override bool Fallback(byte[] bytesUnknown, int index)
            {
                owner.Count++;
                _left = 1;
                return true;
            }

            public override char GetNextChar()
            {
                if (_left == 0) return '\0';
                _left--;
                return '\uFFFD';
            }

            public override bool MovePrevious()
            {
                if (_left > 0) return false;
                _left = 1;
                return true;
            }

            public override void Reset() => _left = 0;
        }
    }

    /// <summary>Writes each character the encoding cannot hold as "?", counting it and keeping the first few.</summary>
    private sealed class CountingEncoderFallback : EncoderFallback
    {
        public long Count;
        public long Offset;
        public readonly List<UnrepresentableChar> Examples = new();

        public override int MaxCharCount => 1;

        public override EncoderFallbackBuffer CreateFallbackBuffer() => new Buffer(this);

        private sealed class Buffer(CountingEncoderFallback owner) : EncoderFallbackBuffer
        {
            private int _left;

            public override int Remaining => _left;

            public override bool Fallback(char charUnknown, int index) => Lost(charUnknown.ToString(), charUnknown, index);

            public override bool Fallback(char charUnknownHigh, char charUnknownLow, int index)
                => Lost(new string([charUnknownHigh, charUnknownLow]), char.ConvertToUtf32(charUnknownHigh, charUnknownLow), index);

            private bool Lost(string character, int codePoint, int index)
            {
                if (owner.Count++ < Samples)
                    owner.Examples.Add(new UnrepresentableChar(owner.Offset + index, character, $"U+{codePoint:X4}"));
                _left = 1;
                return true;
            }

            public override char GetNextChar()
            {
                if (_left == 0) return '\0';
                _left--;
                return '?';
            }

            public override bool MovePrevious()
            {
                if (_left > 0) return false;
                _left = 1;
                return true;
            }

            public override void Reset() => _left = 0;
        }
    }
}
