using System;
using System.Text;

namespace Anvil.Core.Encode;

/// <summary>
/// Turning text into bytes and bytes back into text.
///
/// <para>
/// Anvil works in UTF‑8 by default, and accepts other encodings for the things
/// that genuinely use them — files found on Windows, protocols that mandate a
/// code page.
/// </para>
///
/// <para>
/// <b>"Strict" matters.</b> The framework's defaults
/// (<c>Encoding.UTF8</c>, <c>Encoding.GetString</c>, …) silently turn any
/// invalid byte into U+FFFD, the "replacement character", handing
/// back a string the caller cannot tell from a legitimate one. Anvil does the
/// opposite: invalid bytes, and characters the encoding cannot represent, are
/// an error, named at the exact position.
/// </para>
/// </summary>
internal static class TextBytes
{
    /// <summary>
    /// Without BOM emission and with throwing on invalid bytes, this is the single UTF-8 instance
    /// handed out for every UTF-8 request, so callers never get a preamble or silent U+FFFD.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    /// <summary>
    /// Return a copy of <paramref name="encoding"/> set to throw on unmappable
    /// characters / invalid bytes rather than substitute U+FFFD.
    /// </summary>
    public static Encoding Strict(Encoding encoding)
    {
        // A null encoding means UTF-8, and any UTF-8 instance, with or without a byte-order mark,
        // is replaced by the strict one rather than cloned.
        if (encoding == null || encoding.CodePage == 65001) // UTF-8, regardless of byte-order mark
        {
            return StrictUtf8;
        }
        // The clone keeps the caller's Encoding untouched; setting fallbacks on a shared read-only
        // instance such as Encoding.ASCII would throw.
        var strict = (Encoding)encoding.Clone();
        strict.EncoderFallback = EncoderFallback.ExceptionFallback;
        strict.DecoderFallback = DecoderFallback.ExceptionFallback;
        return strict;
    }

    /// <summary>Encode text, naming the first character the encoding cannot represent.</summary>
    public static byte[] ToBytes(string text, Encoding encoding)
    {
        Encoding strict = Strict(encoding);
        try
        {
            return strict.GetBytes(text);
        }
        catch (EncoderFallbackException ex)
        {
            // The encoder's index can fall outside the text, so it is clamped to a real character;
            // for "abc" an index of 5 becomes 2, and empty text gives 0.
            int index = Math.Clamp(ex.Index, 0, Math.Max(0, text.Length - 1));
            (int line, int column) = InputException.Locate(text, index);
            throw new InputException(
                $"The character {Show(text, index)} at position {index + 1} cannot be written in {Name(strict)}.",
                line, column, ex);
        }
    }

    /// <summary>Decode bytes, naming the byte the encoding does not accept.</summary>
    public static string ToText(ReadOnlySpan<byte> bytes, Encoding encoding)
    {
        Encoding strict = Strict(encoding);
        try
        {
            return strict.GetString(bytes);
        }
        catch (DecoderFallbackException ex)
        {
            // A negative index means the decoder gave no position, so the message leaves the byte
            // out instead of printing "byte 0".
            string where = ex.Index >= 0 ? $" (the problem is at byte {ex.Index + 1})" : "";
            // Bytes have no line or column, so 0, 0 is passed.
            throw new InputException($"The bytes are not valid {Name(strict)} text{where}. View them as hexadecimal or Base64 instead.", 0, 0, ex);
        }
    }

    private static string Name(Encoding e) => e.CodePage == 65001 ? "UTF-8" : e.WebName.ToUpperInvariant();

    /// <summary>How to show one character in a message, literally: printable characters as themselves, and the rest as <c>U+…</c>.</summary>
    public static string Show(string text, int index)
    {
        if (index < 0 || index >= text.Length)
        {
            return "(end of text)";
        }
        if (Rune.TryGetRuneAt(text, index, out Rune rune))
        {
            return Show(rune.Value);
        }
        return $"U+{(int)text[index]:X4}";
    }

    /// <summary>How to show a character given as its code number.</summary>
    public static string Show(int codePoint)
    {
        // Only visible ASCII is quoted as is; 32 (space) falls through to the names below, and 127
        // and control characters to the U+ form.
        if (codePoint is > 32 and < 127)
        {
            return $"'{(char)codePoint}'";
        }
        string named = codePoint switch
        {
            ' '  => "space",
            '\t' => "tab",
            '\n' or '\r' => "line break",
            _ => null,
        };
        if (named != null)
        {
            return named;
        }
        // From just above the no-break space up to 10FFFF, surrogates excluded, the character is
        // shown along with its number, e.g. é becomes 'é' (U+00E9); the bounds keep
        // ConvertFromUtf32 from throwing.
        if (codePoint > 0xA0 && codePoint <= 0x10FFFF && !(codePoint >= 0xD800 && codePoint <= 0xDFFF))
        {
            return $"'{char.ConvertFromUtf32(codePoint)}' (U+{codePoint:X4})";
        }
        return $"U+{codePoint:X4}";
    }

    /// <summary>An error at a specific position in some text.</summary>
    public static InputException At(string text, int offset, string message, Exception inner = null)
    {
        (int line, int column) = InputException.Locate(text, offset);
        return new InputException(message, line, column, inner);
    }
}
