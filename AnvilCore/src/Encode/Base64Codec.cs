using System.Text;

namespace Anvil.Core.Encode;

/// <summary>Unknown is the first member, so it is the default: bytes whose format was not recognised.</summary>
public enum ContentKind { Unknown, Image, Vector, AnimatedImage, Icon, Raw, Photoshop, Xcf, Archive }

/// <summary>Base64 both ways, data: addresses, and what decoded bytes are.</summary>
public static class Base64Codec
{
    /// <summary>
    /// The bytes Base64 text holds. Both the standard and the URL-safe alphabets are read, the padding may be left off,
    /// and white space and line breaks are skipped, as in PEM and email.
    /// </summary>
    /// <exception cref="InputException">The text is not Base64; the position of the first bad character is given.</exception>
    public static byte[] Decode(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Capacity is the input length, since characters are only dropped or swapped one for one.
        var sb = new StringBuilder(text.Length);
        int pad = 0;
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (char.IsWhiteSpace(c)) continue;
            // Padding is counted, not kept, and is rebuilt from the length below. The given '='
            // count is only checked to be at most two.
            if (c == '=') { pad++; continue; }
            bool ok = c is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9' or '+' or '/' or '-' or '_';
            // Once any '=' has been seen, a further Base64 character is an error. White space
            // after the padding is still skipped.
            if (!ok || pad > 0)
            {
                var (line, column) = InputException.Locate(text, i);
                throw new InputException(ok ? "Base64 has nothing after its = padding." : $"\"{c}\" is not a Base64 character.", line, column);
            }
            // URL-safe characters become their standard ones so Convert.FromBase64String accepts
            // them, so both alphabets may be mixed in one text.
            sb.Append(c == '-' ? '+' : c == '_' ? '/' : c);
        }
        // A last group of one character holds only six bits, less than a byte, so no padding can
        // fix it. Five characters fail; six give four bytes.
        if (sb.Length % 4 == 1 || pad > 2)
            throw new InputException("This is not Base64: its length does not fit, so a character is missing or extra.");
        // Pads to a multiple of four: 6 characters get two '=', 7 get one, 8 get none.
        sb.Append('=', (4 - sb.Length % 4) % 4);
        return Convert.FromBase64String(sb.ToString());
    }

    /// <summary>The bytes as Base64, written as the options say.</summary>
    public static string Encode(byte[] data, Base64Options? options = null)
    {
        ArgumentNullException.ThrowIfNull(data);
        options ??= Base64Options.Default;
        string text = Convert.ToBase64String(data);
        if (options.UrlSafe) text = text.Replace('+', '-').Replace('/', '_');
        // Padding is trimmed before wrapping, so only data characters count toward the
        // 76-character lines.
        if (!options.Padding) text = text.TrimEnd('=');
        // Lines are 76 characters, as in MIME. Text of exactly 76 characters stays on one line.
        if (!options.WrapLines || text.Length <= 76) return text;
        // Room for one CRLF per whole 76 characters: 200 characters reserve 2 * 2 = 4 more.
        var sb = new StringBuilder(text.Length + text.Length / 76 * 2);
        for (int i = 0; i < text.Length; i += 76)
        {
            // CRLF goes only between lines, never after the last.
            if (i > 0) sb.Append("\r\n");
            sb.Append(text, i, Math.Min(76, text.Length - i));
        }
        return sb.ToString();
    }

    /// <summary>The bytes as a data: address, typed by what they are.</summary>
    public static string ToDataUri(byte[] data)
        => "data:" + (Detect(data).MediaType ?? "application/octet-stream") + ";base64," + Convert.ToBase64String(data);

    /// <summary>What the bytes most likely are, from the bytes their format starts with.</summary>
    public static DetectedContent Detect(byte[] data)
    {
        ArgumentNullException.ThrowIfNull(data);
        ReadOnlySpan<byte> b = data;
        // Entries are tried in table order, and the first match wins.
        foreach (var (magic, offset, content) in Signatures)
            if (b.Length >= offset + magic.Length && b.Slice(offset, magic.Length).SequenceEqual(magic)) return content;
        // WebP is a RIFF container. Bytes 4 to 7 hold a size and are skipped, so only "RIFF" and
        // "WEBP" are compared.
        if (b.Length >= 12 && b[..4].SequenceEqual("RIFF"u8) && b.Slice(8, 4).SequenceEqual("WEBP"u8))
            return new DetectedContent(ContentKind.Image, "image/webp", "webp", "WebP image");
        // Any data with "ftyp" at offset 4 is reported as MP4, whatever brand follows.
        if (b.Length >= 12 && b.Slice(4, 4).SequenceEqual("ftyp"u8))
            return new DetectedContent(ContentKind.Unknown, "video/mp4", "mp4", "MP4 video");
        // Only the first 512 bytes are read here. Invalid UTF-8 becomes replacement characters
        // instead of throwing, and a byte order mark and leading white space are dropped.
        string head = Encoding.UTF8.GetString(b[..Math.Min(b.Length, 512)]).TrimStart('\uFEFF', ' ', '\t', '\r', '\n');
        // An XML file counts as SVG only if "<svg" appears within those 512 bytes.
        if (head.StartsWith("<svg", StringComparison.OrdinalIgnoreCase)
            || head.StartsWith("<?xml", StringComparison.Ordinal) && head.Contains("<svg", StringComparison.OrdinalIgnoreCase))
            return new DetectedContent(ContentKind.Vector, "image/svg+xml", "svg", "SVG image");
        // Unlike the SVG test, this reads the whole input. Empty input passes it and is reported
        // as text.
        if (IsText(b)) return new DetectedContent(ContentKind.Unknown, "text/plain", "txt", "text");
        return new DetectedContent(ContentKind.Unknown, null, "bin", "binary data");
    }

    /// <summary>
    /// Order matters: a signature that is a prefix of another must come after it, or the longer one
    /// is never reached.
    /// </summary>
    private static readonly (byte[] Magic, int Offset, DetectedContent Content)[] Signatures =
    [
        ([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A], 0, new(ContentKind.Image, "image/png", "png", "PNG image")),
        ([0xFF, 0xD8, 0xFF], 0, new(ContentKind.Image, "image/jpeg", "jpg", "JPEG image")),
        ("GIF8"u8.ToArray(), 0, new(ContentKind.AnimatedImage, "image/gif", "gif", "GIF image")),
        ("BM"u8.ToArray(), 0, new(ContentKind.Image, "image/bmp", "bmp", "BMP image")),
        ([0x00, 0x00, 0x01, 0x00], 0, new(ContentKind.Icon, "image/x-icon", "ico", "Windows icon")),
        ("II*\0"u8.ToArray(), 0, new(ContentKind.Image, "image/tiff", "tif", "TIFF image")),
        ("MM\0*"u8.ToArray(), 0, new(ContentKind.Image, "image/tiff", "tif", "TIFF image")),
        ("8BPS"u8.ToArray(), 0, new(ContentKind.Photoshop, "image/vnd.adobe.photoshop", "psd", "Photoshop image")),
        ("gimp xcf"u8.ToArray(), 0, new(ContentKind.Xcf, "image/x-xcf", "xcf", "GIMP image")),
        ("%PDF-"u8.ToArray(), 0, new(ContentKind.Unknown, "application/pdf", "pdf", "PDF document")),
        ([0x50, 0x4B, 0x03, 0x04], 0, new(ContentKind.Archive, "application/zip", "zip", "ZIP archive")),
        ([0x1F, 0x8B], 0, new(ContentKind.Archive, "application/gzip", "gz", "gzip data")),
        ([0x37, 0x7A, 0xBC, 0xAF, 0x27, 0x1C], 0, new(ContentKind.Archive, "application/x-7z-compressed", "7z", "7-Zip archive")),
        ("Rar!"u8.ToArray(), 0, new(ContentKind.Archive, "application/vnd.rar", "rar", "RAR archive")),
        ("ID3"u8.ToArray(), 0, new(ContentKind.Unknown, "audio/mpeg", "mp3", "MP3 audio")),
        ("OggS"u8.ToArray(), 0, new(ContentKind.Unknown, "audio/ogg", "ogg", "Ogg audio")),
        ("fLaC"u8.ToArray(), 0, new(ContentKind.Unknown, "audio/flac", "flac", "FLAC audio")),
        ("wOFF"u8.ToArray(), 0, new(ContentKind.Unknown, "font/woff", "woff", "WOFF font")),
        ("wOF2"u8.ToArray(), 0, new(ContentKind.Unknown, "font/woff2", "woff2", "WOFF2 font")),
    ];

    /// <summary>
    /// A control byte other than tab, LF or CR, or a DEL byte, marks the data as binary. The rest
    /// must also be valid UTF-8.
    /// </summary>
    private static bool IsText(ReadOnlySpan<byte> b)
    {
        foreach (byte c in b)
            if (c < 0x20 && c is not (0x09 or 0x0A or 0x0D) || c == 0x7F) return false;
        return System.Text.Unicode.Utf8.IsValid(b);
    }
}
