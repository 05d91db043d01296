using System.Buffers;
using System.Text;

namespace Anvil.Core.Encode;

/// <summary>
/// Takes web addresses apart and renders them properly encoded again.
///
/// The rule of thumb that keeps appearing: <c>%</c> starts an escape, <c>+</c>
/// usually means a space, and after <c>?</c> pieces are joined with <c>&amp;</c>.
/// Those three facts explain nearly every address problem there is, so each is
/// handled exactly once here.
/// </summary>
public static class UrlCodec
{
    /// <summary>RFC 3986's unreserved characters, the ones that never need escaping.</summary>
    private static bool IsUnreserved(char c) =>
        char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_' or '~';

    /// <summary>
    /// Sub-delims are legal inside any of the address's parts, so a whole-address
    /// encode leaves them bare. '%' itself is stepped round separately: a lone
    /// '%' in the input is content that needs turning into '%25', not a part of
    /// an existing escape, and this class never writes an escape it did not mean.
    /// </summary>
    private const string SubDelims = "!$&'()*+,;=";

    /// <summary>Every character ASCII decoding must keep escaped to stay lossless.</summary>
    private const string Reserved = ":/?#[]@" + SubDelims;

    /// <summary>
    /// Encodes every character that is not unreserved, using UTF-8 for the rest.
    /// When a whole address is encoded, an existing "%41"-style escape is left
    /// as it stands, because re-escaping it to "%2541" would never be what
    /// someone pasting a tidied address wanted.
    /// </summary>
    /// <param name="text">The text to encode.</param>
    /// <param name="form">The part of an address the text belongs to.</param>
    /// <param name="spaceAsPlus">
    /// Write a space as "+" instead of "%20". Only safe in a query value, where
    /// "+" means a space to nearly everything that reads it.
    /// </param>
    public static string Encode(string text, UrlForm form = UrlForm.Component, bool spaceAsPlus = false)
    {
        text ??= "";
        return EncodeCore(text, keep: form == UrlForm.WholeUrl ? Reserved : "",
            keepEscapes: form == UrlForm.WholeUrl, spaceAsPlus);
    }

    /// <summary>The shared loop. <paramref name="keepEscapes"/> leaves well-formed existing escapes bare.</summary>
    private static string EncodeCore(string text, string keep, bool keepEscapes, bool spaceAsPlus)
    {
        // The extra 16 leaves some room for escapes, each of which turns one byte into three
        // characters.
        var sb = new StringBuilder(text.Length + 16);
        Span<byte> bytes = stackalloc byte[4];

        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (c < 0x80)
            {
                if (IsUnreserved(c) || keep.Contains(c)) { sb.Append(c); continue; }
                if (c == ' ' && spaceAsPlus) { sb.Append('+'); continue; }
                // A '%' followed by two hex digits is an existing escape and is copied bare. The
                // check needs i + 2 < text.Length, so a '%' that is the last or second-to-last
                // character becomes "%25".
                if (c == '%' && keepEscapes && i + 2 < text.Length
                    && char.IsAsciiHexDigit(text[i + 1]) && char.IsAsciiHexDigit(text[i + 2]))
                { sb.Append(c); continue; }
                AppendEscape(sb, (byte)c);
            }
            else
            {
                // A lone surrogate has no UTF-8 form, so it is reported with its position rather
                // than replaced.
                if (!Rune.TryGetRuneAt(text, i, out Rune r))
                {
                    throw TextBytes.At(text, i,
                        $"The character at position {i + 1} is half of a surrogate pair (U+{(int)c:X4}) and cannot be encoded on its own.");
                }
                int count = r.EncodeToUtf8(bytes);
                for (int k = 0; k < count; k++) AppendEscape(sb, bytes[k]);
                // The loop's own i++ covers one char. This skips the second half of a surrogate
                // pair as well.
                i += r.Utf16SequenceLength - 1;
            }
        }
        return sb.ToString();
    }

    private static void AppendEscape(StringBuilder sb, byte b)
    {
        const string hex = "0123456789ABCDEF";
        sb.Append('%').Append(hex[b >> 4]).Append(hex[b & 0xF]);
    }

    /// <summary>
    /// Decodes percent escapes as UTF-8 and reports rather than substitutes when
    /// an escape cannot honestly become text.
    /// </summary>
    /// <param name="plusAsSpace">
    /// Read an unescaped "+" as a space. True for whole queries and form posts,
    /// false for pieces from inside a query, where "+" is a plus sign.
    /// </param>
    public static string Decode(string text, UrlForm form = UrlForm.Component, bool plusAsSpace = false)
    {
        text ??= "";
        return DecodeRange(text, 0, text.Length, plusAsSpace, keepReserved: form == UrlForm.WholeUrl);
    }

    /// <summary>
    /// The raw bytes beneath a piece of text: percent escapes taken literally,
    /// plain characters as their UTF-8.
    /// </summary>
    public static byte[] DecodeToBytes(string text)
    {
        return DecodeToBytes(text ?? "", 0);
    }

    internal static byte[] DecodeToBytes(string text, int start)
    {
        using var ms = new MemoryStream(text.Length - start);
        Span<byte> bytes = stackalloc byte[4];

        for (int i = start; i < text.Length; i++)
        {
            char c = text[i];
            if (c == '%')
            {
                // HexPair throws for an incomplete escape, so every '%' that reaches the i += 2
                // step has exactly two hex digits after it.
                ms.WriteByte(HexPair(text, i, text.Length));
                i += 2;
            }
            else if (c < 0x80)
            {
                ms.WriteByte((byte)c);
            }
            else
            {
                // Already text: its UTF-8 is copied as it stands.
                if (!Rune.TryGetRuneAt(text, i, out Rune r))
                {
                    throw TextBytes.At(text, i, $"The character at position {i + 1} is half of a surrogate pair and cannot be read.");
                }
                ms.Write(bytes[..r.EncodeToUtf8(bytes)]);
                i += r.Utf16SequenceLength - 1;
            }
        }
        return ms.ToArray();
    }

    private static byte HexPair(string text, int i, int end)
    {
        // The same position check as in EncodeCore, but a malformed escape here is an error, not a
        // literal '%'.
        if (i + 2 < end && char.IsAsciiHexDigit(text[i + 1]) && char.IsAsciiHexDigit(text[i + 2]))
        {
            return (byte)Convert.ToInt32(text.Substring(i + 1, 2), 16);
        }
        // The "followed by" excerpt is cut at end so it never reads past the range being decoded.
        string got = i + 1 >= end ? "it is the last character" : "it is followed by \"" + text[(i + 1)..Math.Min(end, i + 3)] + "\"";
        throw TextBytes.At(text, i, $"The '%' at position {i + 1} is not followed by two hexadecimal digits ({got}). Write a real percent sign as %25.");
    }

    /// <summary>
    /// Decodes one range of <paramref name="text"/>. Bytes that are not valid
    /// UTF-8 are reported as an error that names the escape they came from
    /// rather than turned into U+FFFD: a checker should say "this %E9 is the
    /// problem" and let someone fix it.
    /// </summary>
    /// <param name="keepReserved">
    /// Leave escapes of reserved characters escaped (a percent-encoded "=" must
    /// not start passing as a real one).
    /// </param>
    internal static string DecodeRange(string text, int start, int end, bool plusAsSpace, bool keepReserved)
    {
        var sb = new StringBuilder(end - start);
        var run = new List<byte>();
        int runStart = 0;

        for (int i = start; i < end; i++)
        {
            char c = text[i];
            if (c == '%')
            {
                byte b = HexPair(text, i, end);
                // Bytes of 0x80 and above belong to a multi-byte UTF-8 sequence and are gathered
                // into the run, so they can be decoded together. Smaller bytes are complete ASCII
                // characters.
                if (b >= 0x80)
                {
                    if (run.Count == 0) runStart = i;
                    run.Add(b);
                }
                else
                {
                    // The pending multi-byte run must be turned into text before an ASCII
                    // character is appended, or the characters would come out in the wrong order.
                    FlushRun(text, sb, run, runStart);
                    // Decoding "%3D" to a bare "=" inside a whole address would change how it
                    // splits, so the escape is copied through unchanged. "%25" is kept for the
                    // same reason: it must not start a new escape.
                    if (keepReserved && (b == '%' || Reserved.Contains((char)b)))
                    {
                        sb.Append(text, i, 3);
                    }
                    else
                    {
                        sb.Append((char)b);
                    }
                }
                i += 2;
            }
            else
            {
                FlushRun(text, sb, run, runStart);
                sb.Append(c == '+' && plusAsSpace ? ' ' : c);
            }
        }
        // A run can end at the end of the range with nothing after it to flush it, so it is
        // flushed here.
        FlushRun(text, sb, run, runStart);
        return sb.ToString();
    }

    private static void FlushRun(string text, StringBuilder sb, List<byte> run, int runStart)
    {
        if (run.Count == 0) return;
        var bytes = System.Runtime.InteropServices.CollectionsMarshal.AsSpan(run);
        int p = 0;
        while (p < bytes.Length)
        {
            var status = Rune.DecodeFromUtf8(bytes[p..], out Rune r, out int consumed);
            if (status != OperationStatus.Done)
            {
                // Each escape is three characters ("%E9"), so byte p of the run sits 3*p
                // characters after runStart. With runStart 10 and p 2 the error points at index
                // 16. This holds only because a run is flushed as soon as anything but a high
                // escape appears, so the run's escapes are always back to back.
                int bad = runStart + 3 * p;
                throw TextBytes.At(text, bad, $"The escape {text.Substring(bad, 3)} at position {bad + 1} is not valid UTF-8 text here, so it cannot be turned into a character.");
            }
            sb.Append(r.ToString());
            p += consumed;
        }
        run.Clear();
    }

    // ---------------------------------------------------------------------
    // Queries
    // ---------------------------------------------------------------------

    /// <summary>
    /// Splits a query string into its pairs, in the order they were written.
    /// A leading "?" is skipped.
    /// </summary>
    public static IReadOnlyList<QueryPair> ParseQuery(string query, bool plusAsSpace = true)
    {
        query ??= "";
        // Only one leading '?' is skipped. A second one becomes part of the first key.
        int start = query.StartsWith('?') ? 1 : 0;
        return ParseQueryRange(query, start, query.Length, plusAsSpace);
    }

    private static List<QueryPair> ParseQueryRange(string text, int start, int end, bool plusAsSpace)
    {
        var pairs = new List<QueryPair>();
        int i = start;
        // The loop runs through i == end, so a trailing '&' or an empty range simply ends it.
        // Empty pieces between '&'s, as in "a&&b", are skipped because amp == i.
        while (i <= end)
        {
            int amp = text.IndexOf('&', i, end - i);
            if (amp < 0) amp = end;
            if (amp > i)
            {
                int eq = text.IndexOf('=', i, amp - i);
                // A key with no '=' gets a null value, and "a=" gets an empty one. BuildQuery
                // keeps this difference.
                pairs.Add(eq < 0
                    ? new QueryPair(DecodeRange(text, i, amp, plusAsSpace, false), null)
                    : new QueryPair(DecodeRange(text, i, eq, plusAsSpace, false), DecodeRange(text, eq + 1, amp, plusAsSpace, false)));
            }
            i = amp + 1;
        }
        return pairs;
    }

    /// <summary>
    /// Renders pairs as a query string, encoding each key and value separately.
    /// "?" is not added: <see cref="Build"/> owns the separator so a query can
    /// never end up with two of them.
    /// </summary>
    /// <param name="spaceAsPlus">Write a space as "+" (the form-post convention) rather than "%20".</param>
    public static string BuildQuery(IEnumerable<QueryPair> pairs, bool spaceAsPlus = false)
    {
        ArgumentNullException.ThrowIfNull(pairs);
        var sb = new StringBuilder();
        foreach (QueryPair p in pairs)
        {
            if (sb.Length > 0) sb.Append('&');
            sb.Append(EncodeCore(p.Key ?? "", keep: "", keepEscapes: false, spaceAsPlus));
            if (p.Value is not null)
                sb.Append('=').Append(EncodeCore(p.Value, keep: "", keepEscapes: false, spaceAsPlus));
        }
        return sb.ToString();
    }

    // ---------------------------------------------------------------------
    // Whole addresses
    // ---------------------------------------------------------------------

    /// <summary>
    /// Takes a web address apart. User info, query and fragment come back
    /// decoded. The path stays encoded, because decoding it would merge "a%2Fb"
    /// back into "a/b" and with it two paths that a server is right to treat as
    /// different addresses.
    /// </summary>
    public static UrlParts Parse(string text, bool plusAsSpace = true)
    {
        text ??= "";
        int pos = 0, end = text.Length;
        while (pos < end && char.IsWhiteSpace(text[pos])) pos++;
        while (end > pos && char.IsWhiteSpace(text[end - 1])) end--;
        if (pos == end)
        {
            throw new InputException("There is no address to take apart. Paste a URL such as https://example.com/path?x=1.", 0, 0);
        }

        int i = pos;

        // Scheme: letters, digits, +, -, . followed by ":" before any "/" "?" "#".
        string? scheme = null;
        // A ':' counts as the end of a scheme only if no '/', '?' or '#' comes before it. So
        // "a/b:c" has no scheme.
        int colon = text.IndexOfAny(new[] { ':', '/', '?', '#' }, pos, end - pos);
        if (colon > pos && text[colon] == ':' && IsScheme(text.AsSpan(pos, colon - pos)))
        {
            scheme = text[pos..colon];
            i = colon + 1;
        }

        string? userInfo = null, host = null;
        int? port = null;
        // An authority exists only after "//". Without it, for example "mailto:x", the host and
        // port stay null.
        if (i + 1 < end && text[i] == '/' && text[i + 1] == '/')
        {
            int auth = i + 2;
            int authEnd = text.IndexOfAny(new[] { '/', '?', '#' }, auth, end - auth);
            if (authEnd < 0) authEnd = end;

            // The last '@' of the authority is taken, so an unescaped '@' inside the user info
            // stays with the user info.
            int at = text.LastIndexOf('@', authEnd - 1, authEnd - auth);
            int hostStart = auth;
            if (at >= 0)
            {
                userInfo = DecodeRange(text, auth, at, false, false);
                hostStart = at + 1;
            }

            int hostEnd = authEnd;
            int portStart = -1;
            if (hostStart < authEnd && text[hostStart] == '[')
            {
                int close = text.IndexOf(']', hostStart, authEnd - hostStart);
                if (close < 0) throw TextBytes.At(text, hostStart, $"The '[' at position {hostStart + 1} opens an IPv6 host but there is no closing ']'.");
                hostEnd = close + 1;
                if (hostEnd < authEnd)
                {
                    if (text[hostEnd] != ':') throw TextBytes.At(text, hostEnd, $"After the ']' of the host only a ':' and a port number may follow, but position {hostEnd + 1} has {TextBytes.Show(text, hostEnd)}.");
                    portStart = hostEnd + 1;
                }
            }
            else
            {
                // For a host that is not bracketed, the last ':' in the host separates the port.
                // An empty port, as in "host:", leaves the port null further on.
                int portColon = text.LastIndexOf(':', authEnd - 1, authEnd - hostStart);
                if (portColon >= 0)
                {
                    hostEnd = portColon;
                    portStart = portColon + 1;
                }
            }
            host = text[hostStart..hostEnd];

            if (portStart >= 0 && portStart < authEnd)
            {
                for (int p = portStart; p < authEnd; p++)
                {
                    if (!char.IsAsciiDigit(text[p])) throw TextBytes.At(text, p, $"The port must be a number, but position {p + 1} has {TextBytes.Show(text, p)}.");
                }
                // The length test comes before int.Parse. A long run of digits would overflow int
                // and throw, instead of producing this message with its position.
                if (authEnd - portStart > 5 || int.Parse(text.AsSpan(portStart, authEnd - portStart), System.Globalization.CultureInfo.InvariantCulture) > 65535)
                {
                    throw TextBytes.At(text, portStart, "The port " + text[portStart..authEnd] + " is too large. Ports run from 0 to 65535.");
                }
                port = int.Parse(text.AsSpan(portStart, authEnd - portStart), System.Globalization.CultureInfo.InvariantCulture);
            }
            i = authEnd;
        }

        int pathEnd = text.IndexOfAny(new[] { '?', '#' }, i, end - i);
        if (pathEnd < 0) pathEnd = end;
        string path = text[i..pathEnd];
        // The decoded text is thrown away. The call only checks the escapes, because the path is
        // returned still encoded.
        DecodeRange(text, i, pathEnd, false, false); // raises a pinpointed error for a bad escape

        var query = new List<QueryPair>();
        string? fragment = null;
        i = pathEnd;
        if (i < end && text[i] == '?')
        {
            int qEnd = text.IndexOf('#', i, end - i);
            if (qEnd < 0) qEnd = end;
            query = ParseQueryRange(text, i + 1, qEnd, plusAsSpace);
            i = qEnd;
        }
        if (i < end && text[i] == '#')
        {
            fragment = DecodeRange(text, i + 1, end, false, false);
        }

        return new UrlParts(scheme, userInfo, host, port, path, query, fragment);
    }

    static bool IsScheme(ReadOnlySpan<char> s)
    {
        if (s.Length == 0 || !char.IsAsciiLetter(s[0])) return false;
        foreach (char c in s)
            if (!char.IsAsciiLetterOrDigit(c) && c is not ('+' or '-' or '.')) return false;
        return true;
    }

    /// <summary>
    /// Puts a web address back together from its parts, encoding each one the
    /// right way. A non-ASCII host is converted to its Punycode form.
    /// </summary>
    /// <exception cref="InputException">
    /// The scheme is not a valid scheme, the port is outside 0 to 65535, or a
    /// user name or port is given without a host.
    /// </exception>
    public static string Build(UrlParts parts, bool spaceAsPlus = false)
    {
        ArgumentNullException.ThrowIfNull(parts);
        var sb = new StringBuilder();

        if (!string.IsNullOrEmpty(parts.Scheme))
        {
            if (!IsScheme(parts.Scheme))
            {
                throw new InputException($"\"{parts.Scheme}\" cannot be a scheme. A scheme starts with a letter and holds only letters, digits, '+', '-' and '.' (for example https).", 0, 0);
            }
            sb.Append(parts.Scheme).Append(':');
        }

        string path = parts.Path ?? "";
        if (parts.Host is not null)
        {
            sb.Append("//");
            if (parts.UserInfo is not null) sb.Append(EncodeCore(parts.UserInfo, keep: "!$&'()*+,;=:", keepEscapes: false, spaceAsPlus: false)).Append('@');
            sb.Append(EncodeHost(parts.Host));
            if (parts.Port is { } port)
            {
                if (port is < 0 or > 65535) throw new InputException($"The port {port} is out of range. Ports run from 0 to 65535.", 0, 0);
                sb.Append(':').Append(port.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            // With a host present, a relative path like "x" would join onto the host or port,
            // giving "hostx". A '/' keeps them apart.
            if (path.Length > 0 && path[0] != '/') sb.Append('/');
        }
        else if (parts.UserInfo is not null || parts.Port is not null)
        {
            // Without a host, "user@" or ":443" would read as part of a
            // relative path and the piece would be lost.
            throw new InputException("A user name or a port needs a host. Fill in the host, or clear the user and port.", 0, 0);
        }
        // The path keeps existing escapes, because Parse returns it still encoded. A Parse then
        // Build round trip therefore does not turn "%2F" into "%252F".
        sb.Append(EncodeCore(path, keep: "!$&'()*+,;=:@/", keepEscapes: true, spaceAsPlus: false));

        // An empty query list writes no '?' at all. This makes "?" on its own and no query render
        // the same way.
        if (parts.Query is { Count: > 0 })
        {
            sb.Append('?').Append(BuildQuery(parts.Query, spaceAsPlus));
        }
        if (parts.Fragment is not null)
        {
            sb.Append('#').Append(EncodeCore(parts.Fragment, keep: "!$&'()*+,;=:@/?", keepEscapes: false, spaceAsPlus: false));
        }
        return sb.ToString();
    }

    private static string EncodeHost(string host)
    {
        host = host.Trim();
        // A host already in brackets is passed through unchanged. A bare host containing ':' can
        // only be an IPv6 literal, so it is put in brackets, or its colons would read as a port.
        if (host.StartsWith('[') && host.EndsWith(']')) return host; // bracketed IPv6
        if (host.Contains(':')) return "[" + host + "]";

        // IDN: GetAscii gives "xn--" labels. Failure (an invalid label) falls
        // through to plain encoding so the host is still representable.
        bool hostIsAscii = true;
        foreach (char c in host) if (c >= 0x80) { hostIsAscii = false; break; }
        if (!hostIsAscii)
        {
            try { host = new System.Globalization.IdnMapping().GetAscii(host); }
            catch (ArgumentException) { /* keep the readable form */ }
        }
        // Existing escapes are kept, so a host that is already percent-encoded is not encoded
        // twice.
        return EncodeCore(host, keep: SubDelims, keepEscapes: true, spaceAsPlus: false);
    }
}
