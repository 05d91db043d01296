using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Anvil.Core.Time;

namespace Anvil.Core.Detect;

/// <summary>
/// Guesses what kind of data a pasted piece of text is: JSON, an encoded value, a
/// certificate, a URL, a cron expression, and so on. The result is candidates sorted by
/// how sure we are, and each one can name a tool that could work on it.
///
/// A guess must be cheap and it must never be wrong in a way that hurts, so the rules are
/// strict, and a text that is already something must never be mistaken for something else.
///
/// Safety rules, which hold for every candidate this produces:
///
///   - It reports nothing about the plain text, only that it could be encoded. Where the
///     decoded bytes are binary, it names the kind of file and never prints a byte or a
///     character of it.
///   - Private key material is reported too, in a form that hides the key itself.
///   - Nothing is kept. The text is read in place.
/// </summary>
public static partial class SmartPaste
{
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>
    /// How much of the start of a text is read. A piece of pasted text can be far larger
    /// than its start already told us, and nothing below this point is worth that cost.
    /// </summary>
    private const int HeadSize = 4096;

    private const int TailSize = 256;

    /// <summary>
    /// Larger than this, no end-to-end check of a text is made. Only its start and its
    /// end are looked at.
    /// </summary>
    private const int SmallLimit = 65536;

    /// <summary>Long enough for the tokens: an encoded value is all on one line, not wrapped.</summary>
    private const int TokenLimit = 512;

    /// <summary>
    /// A text is larger than any read of it, so the cheapest checks look only at how it
    /// begins and how it ends.
    /// </summary>
    private const int EdgeScan = SmallLimit;

    /// <summary>The tags that are HTML, not XML: an XML document almost never uses these.</summary>
    private static readonly string[] HtmlTags =
    {
        "html", "head", "body", "div", "span", "p", "a", "ul", "ol", "li", "table", "tr",
        "td", "th", "thead", "tbody", "h1", "h2", "h3", "h4", "h5", "h6", "img", "br", "hr",
        "form", "input", "button", "select", "textarea", "label", "script", "style", "link",
        "meta", "title", "section", "article", "nav", "header", "footer", "main", "aside",
        "b", "i", "u", "em", "strong", "pre", "code", "blockquote", "iframe", "canvas", "video",
        "audio", "template",
    };

    /// <summary>The guesses that make a text worth looking at more closely.</summary>
    private const double StrongThreshold = 0.85;

    /// <summary>Guesses, best first.</summary>
    public static Detection Detect(string text)
    {
        if (string.IsNullOrEmpty(text)) return Detection.Empty;

        var raw = new List<Candidate>(4);
        try
        {
            Run(text, raw);
        }
        catch (Exception)
        {
            // A tool must not fall over on a paste it could not read.
        }

        if (raw.Count == 0) return Detection.Empty;

        // Keep each kind once, with its strongest evidence; between kinds, best first.
        var byKind = new List<Candidate>(raw.Count);
        foreach (var c in raw)
        {
            // The first candidate of a kind fixes its slot. A later, stronger one replaces it in
            // that slot, and on equal confidence the earlier one stays.
            int at = byKind.FindIndex(b => b.Kind == c.Kind);
            if (at < 0) byKind.Add(c);
            else if (c.Confidence > byKind[at].Confidence) byKind[at] = c;
        }

        // OrderBy is stable, and Order breaks ties explicitly as well. Kinds with equal confidence
        // keep the order in which Run's checks first produced them.
        var ranked = byKind
            .Select((c, i) => (Candidate: c, Order: i))
            .OrderByDescending(p => p.Candidate.Confidence)
            .ThenBy(p => p.Order)
            .Select(p => p.Candidate)
            .ToList();
        return new Detection(ranked);
    }

    private static void Run(string text, List<Candidate> list)
    {
        var all = text.AsSpan();

        int lo = 0, hi = all.Length;
        // Leading white space is skipped only within the first EdgeScan characters. A text whose
        // first 65,536 characters are all white space is dropped, even if something follows.
        int firstScan = Math.Min(hi, EdgeScan);
        while (lo < firstScan && char.IsWhiteSpace(all[lo])) lo++;
        if (lo == firstScan) return; // a text of white space looked at alone
        // The end trim never goes past lo and never looks further back than EdgeScan characters,
        // so both trims together stay bounded however long the text is.
        int edge = Math.Max(lo, hi - EdgeScan);
        while (hi > edge && char.IsWhiteSpace(all[hi - 1])) hi--;

        // The same as all[lo..hi]: the text without its outer white space, with no copy made.
        var s = all[lo..][..(hi - lo)];
        int n = s.Length;
        if (n == 0) return;

        var head = s[..Math.Min(n, HeadSize)];
        var tail = s[Math.Max(0, n - TailSize)..];

        // A text this small can be run through every check in full; a larger one only at
        // its start and its end.
        bool small = n <= SmallLimit;

        // Token-like text has no white space.
        bool oneLine = n <= 16384 && !HasWhiteSpace(s);
        bool token = oneLine && n <= TokenLimit;
        bool quick = n <= TokenLimit && s.IndexOfAny('\n', '\r') < 0;

        Pem(head, list);
        if (oneLine) Jwt(s, list);
        Json(s, head, small, quick, list);
        Markup(head, tail, list);
        if (oneLine || head.StartsWith("data:", StringComparison.OrdinalIgnoreCase)) Url(s, head, list);
        if (token)
        {
            Uuid(s, list);
            Ulid(s, list);
            Timestamp(s, list);
            Number(s, list);
            Ip(s, list);
        }
        if (quick)
        {
            CronLine(s, list);
            HexBytes(s, list);
        }
        Hex(s, head, tail, token, list);
        // Taken before Base64 runs, so Base64 can tell that an earlier check is already sure of
        // the text. Candidates Base64 adds itself do not count here.
        bool certain = Max(list) >= StrongThreshold;
        Base64(s, head, tail, small, certain, list);

        // Recomputed after Base64, so SQL, line formats and the extras run only when nothing so
        // far, Base64 included, reached 0.85.
        if (Max(list) < StrongThreshold)
        {
            Sql(head, list);
            LineFormats(head, n > head.Length, list);
            Extras(head, oneLine, list);
        }
    }

    private static double Max(List<Candidate> list)
    {
        double m = 0;
        foreach (var c in list) if (c.Confidence > m) m = c.Confidence;
        return m;
    }

    private static bool HasWhiteSpace(ReadOnlySpan<char> s)
    {
        foreach (var c in s) if (char.IsWhiteSpace(c)) return true;
        return false;
    }

    private static bool IsHex(char c) =>
        c is (>= '0' and <= '9') or (>= 'a' and <= 'f') or (>= 'A' and <= 'F');

    private static bool IsDigit(char c) => c is >= '0' and <= '9';

    private static bool IsAsciiLetter(char c) => char.IsAsciiLetter(c);

    // Certificates, keys, and public keys

    private static void Pem(ReadOnlySpan<char> head, List<Candidate> list)
    {
        if (!head.StartsWith("-----BEGIN ", StringComparison.Ordinal)) return;

        // Searched across the whole head, not just the first label. A certificate followed by a
        // private key in the same paste gives both candidates, and the certificate drops to 0.97.
        bool privateKey = head.Contains("PRIVATE KEY-----", StringComparison.Ordinal);
        var label = head["-----BEGIN ".Length..];
        int end = label.IndexOf("-----", StringComparison.Ordinal);
        // An empty label (end == 0) or one longer than 60 characters is not treated as PEM.
        if (end <= 0 || end > 60) return;
        string kind = Safe(label[..end]);

        double confidence = privateKey ? 0.97 : 0.99;

        if (!kind.EndsWith("PRIVATE KEY", StringComparison.Ordinal))
        {
            if (kind is "CERTIFICATE" or "X509 CERTIFICATE" or "TRUSTED CERTIFICATE")
                list.Add(new Candidate(PasteKind.PemCertificate, "cert",
                    confidence, "PEM certificate"));
            else if (kind.EndsWith("CERTIFICATE REQUEST", StringComparison.Ordinal))
                list.Add(new Candidate(PasteKind.PemBlock, "cert", 0.9, "PEM certificate signing request"));
            else if (kind.EndsWith("PUBLIC KEY", StringComparison.Ordinal))
                list.Add(new Candidate(PasteKind.PemBlock, "cert", 0.8, "PEM public key"));
            else if (kind == "X509 CRL")
                list.Add(new Candidate(PasteKind.PemBlock, "cert", 0.8, "PEM certificate revocation list"));
            else
                list.Add(new Candidate(PasteKind.PemBlock, "base64", 0.7, "PEM block (" + kind + ")"));
        }

        if (privateKey)
        {
            // Reported in a form that cannot leak the key itself: only its label goes back.
            int marker = head.IndexOf("PRIVATE KEY-----", StringComparison.Ordinal);
            // Looks back from the first "PRIVATE KEY-----" to its own BEGIN marker. The slice ends
            // 11 characters past the marker, the length of "PRIVATE KEY". So "-----BEGIN RSA
            // PRIVATE KEY-----" yields "RSA PRIVATE KEY".
            int before = head[..marker].LastIndexOf("-----BEGIN ", StringComparison.Ordinal);
            string keyLabel = before < 0 ? "PRIVATE KEY"
                : Safe(head[(before + "-----BEGIN ".Length)..(marker + 11)]);
            list.Add(new Candidate(PasteKind.PrivateKey, "", 0.99,
                "Private key in PEM form (" + keyLabel + "); keep it secret"));
        }
    }

    /// <summary>What may be echoed back from a piece of pasted text: never the text itself.</summary>
    private static string Safe(ReadOnlySpan<char> s)
    {
        var sb = new StringBuilder();
        foreach (char c in s)
        {
            // At most 40 characters are echoed, whatever the label's length.
            if (sb.Length >= 40) break;
            // Only upper-case letters, digits and spaces get through. Anything else in the span is
            // dropped rather than echoed.
            if (c is (>= 'A' and <= 'Z') or (>= '0' and <= '9') or ' ') sb.Append(c);
        }
        return sb.ToString().Trim();
    }

    /// <summary>
    /// A name or a code taken from pasted text, kept to letters, digits and the safe
    /// punctuation of identifiers: a language name, an extension, a dialect.
    /// </summary>
    private static string SafeToken(string s)
    {
        // An empty result means "nothing fit to show"; callers test its length instead of null.
        if (string.IsNullOrEmpty(s) || s.Length > 20) return "";
        foreach (char c in s)
            if (!(IsAsciiLetter(c) || IsDigit(c) || c is '-' or '_' or '+')) return "";
        return s;
    }

    // JSON

    private static void Json(ReadOnlySpan<char> s, ReadOnlySpan<char> head, bool small, bool oneLine, List<Candidate> list)
    {
        // s is never empty here, because Run returns on an empty trimmed text.
        char first = s[0], last = s[^1];
        bool obj = first == '{' && last == '}';
        bool arr = first == '[' && last == ']';

        if (obj || arr)
        {
            string what = obj ? "JSON object" : "JSON array";
            bool jsonLike = PlausibleJsonStart(head);
            if (!small)
            {
                // Only the ends can be read; a structure that big means the guess is there.
                if (jsonLike)
                    list.Add(new Candidate(PasteKind.Json, "json", 0.85, what + " (large; only its start and end were checked)"));
                // A large text is never parsed. It is reported only if its start looks like JSON,
                // and never as invalid.
                return;
            }

            // The reader takes UTF-8, so the text is encoded once into a rented buffer
            // that the checks below share.
            var shared = System.Buffers.ArrayPool<byte>.Shared;
            // GetMaxByteCount is an upper bound, and Rent may hand back a larger array. Only the
            // first written bytes hold the text, which is why every check gets the utf8 slice and
            // never buf.
            byte[] buf = shared.Rent(System.Text.Encoding.UTF8.GetMaxByteCount(s.Length));
            try
            {
                int written = System.Text.Encoding.UTF8.GetBytes(s, buf);
                var utf8 = buf.AsSpan(0, written);
                // Order matters: strict JSON first, then JSON Lines (object-shaped text only),
                // then the lenient reader. A text several lines of objects long fails the strict
                // reader yet passes as JSON Lines before the lenient one can claim it.
                if (ValidJson(utf8, lenient: false))
                {
                    list.Add(new Candidate(PasteKind.Json, "json", 0.97, what));
                }
                else if (obj && JsonLines(utf8))
                {
                    list.Add(new Candidate(PasteKind.Json, "json", 0.85, "JSON Lines (one JSON object per line)"));
                }
                else if (ValidJson(utf8, lenient: true))
                {
                    list.Add(new Candidate(PasteKind.Json, "json", 0.80, what + " with comments or trailing commas"));
                }
                else if (jsonLike)
                {
                    list.Add(new Candidate(PasteKind.Json, "json", 0.4, "Looks like JSON, but it has a mistake in it"));
                }
            }
            finally { shared.Return(buf); }
        }
        else if (first is '"' && last == '"' && oneLine && s.Length >= 2)
        {
            // Json is called with quick as its oneLine flag, so this branch sees at most 512
            // characters on a single line. UTF-8 needs at most 3 bytes per UTF-16 char (a
            // surrogate pair is 2 chars for 4 bytes), so 512 * 3 = 1536 bytes always fits.
            Span<byte> utf8 = stackalloc byte[1536];
            int written = System.Text.Encoding.UTF8.GetBytes(s, utf8);
            if (ValidJson(utf8[..written], lenient: false))
                list.Add(new Candidate(PasteKind.Json, "json", 0.5, "JSON string (text in double quotes)"));
        }
    }

    private static bool PlausibleJsonStart(ReadOnlySpan<char> head)
    {
        // Starts at 1 to skip the opening bracket. An object must go on with a key or close at
        // once; an array may begin any JSON value.
        int i = 1;
        while (i < head.Length && char.IsWhiteSpace(head[i])) i++;
        if (i >= head.Length) return false;
        char c = head[i];
        if (head[0] == '{') return c == '"' || c == '}';
        return c is '"' or '{' or '[' or ']' or '-' or 't' or 'f' or 'n' || IsDigit(c);
    }

    private static bool ValidJson(ReadOnlySpan<byte> utf8, bool lenient)
    {
        var options = new JsonReaderOptions
        {
            AllowTrailingCommas = lenient,
            CommentHandling = lenient ? JsonCommentHandling.Skip : JsonCommentHandling.Disallow,
            MaxDepth = TokenLimit,
        };
        var reader = new Utf8JsonReader(utf8, options);
        try
        {
            // The reader treats its input as the final block, so text that stops mid-value, or
            // that has a second top-level value after the first, throws and counts as invalid.
            while (reader.Read()) { }
            return true;
        }
        catch (JsonException) { return false; }
    }

    /// <summary>
    /// JSON Lines: one JSON object per line, with blank lines allowed between them. Two
    /// lines is what tells it apart from an ordinary object that happens to span lines.
    /// </summary>
    private static bool JsonLines(ReadOnlySpan<byte> utf8)
    {
        int items = 0;
        while (!utf8.IsEmpty)
        {
            int nl = utf8.IndexOf((byte)'\n');
            // Only spaces and a trailing CR are trimmed. A line that is blank after trimming is
            // skipped and not counted.
            var line = (nl < 0 ? utf8 : utf8[..nl]).Trim((byte)' ').TrimEnd((byte)'\r');
            utf8 = nl < 0 ? default : utf8[(nl + 1)..];
            if (line.IsEmpty) continue;
            if (line[0] != '{' || !ValidJson(line, false)) return false;
            items++;
        }
        // A single object on one line is an ordinary object, not JSON Lines.
        return items >= 2;
    }

    // Markup

    private static void Markup(ReadOnlySpan<char> head, ReadOnlySpan<char> tail, List<Candidate> list)
    {
        // The text must begin with '<' and end with '>'. head and tail are both non-empty here
        // because Run returns on n == 0.
        if (head[0] != '<' || tail[^1] != '>' || head.Length < 3) return;

        if (head.StartsWith("<?xml", StringComparison.OrdinalIgnoreCase))
        {
            bool svg = head.Contains("<svg", StringComparison.OrdinalIgnoreCase);
            list.Add(new Candidate(PasteKind.Xml, "xml", 0.97,
                svg ? "XML document (an SVG image)" : "XML document"));
            return;
        }
        if (head.StartsWith("<!doctype html", StringComparison.OrdinalIgnoreCase)
            || head.StartsWith("<html", StringComparison.OrdinalIgnoreCase))
        {
            list.Add(new Candidate(PasteKind.Html, "web", 0.95, "HTML page"));
            list.Add(new Candidate(PasteKind.Xml, "xml", 0.3, "XML (only if the HTML is strictly well formed)"));
            return;
        }
        if (head.StartsWith("<!--", StringComparison.Ordinal)
            || head.StartsWith("<!DOCTYPE", StringComparison.OrdinalIgnoreCase))
        {
            list.Add(new Candidate(PasteKind.Xml, "xml", 0.7, "XML document"));
            list.Add(new Candidate(PasteKind.Html, "web", 0.5, "HTML"));
            return;
        }

        // Any other root element: how it begins and how it ends settle which it is.
        int i = 1;
        // head[1] exists because head.Length is at least 3. A root name must start with a letter
        // or an underscore.
        if (!(IsAsciiLetter(head[1]) || head[1] == '_')) return;
        while (i < head.Length && (char.IsLetterOrDigit(head[i]) || head[i] is '-' or '.' or ':' or '_')) i++;
        // The name has to end in white space, '/' or '>'. "<a=" and a name running to the end of
        // the head are not elements.
        if (i >= head.Length || !(char.IsWhiteSpace(head[i]) || head[i] is '/' or '>')) return;

        var name = head[1..i];
        bool known = false;
        foreach (var t in HtmlTags) if (name.Equals(t, StringComparison.OrdinalIgnoreCase)) { known = true; break; }

        // An XML document ends with its own root's closing tag.
        bool closed = tail.EndsWith("/>", StringComparison.Ordinal)
            || (tail.Length >= name.Length + 3 && tail[^1] == '>'
                && tail[..^1].EndsWith(name, StringComparison.Ordinal)
                && tail[..^(1 + name.Length)].EndsWith("</", StringComparison.Ordinal));

        if (known)
        {
            list.Add(new Candidate(PasteKind.Html, "web", 0.9, "HTML"));
            list.Add(new Candidate(PasteKind.Xml, "xml", 0.5, "XML (only if the HTML is strictly well formed)"));
        }
        else
        {
            bool svg = name.Equals("svg", StringComparison.OrdinalIgnoreCase);
            list.Add(new Candidate(PasteKind.Xml, "xml", closed ? 0.92 : 0.7,
                svg ? "XML (an SVG image)" : "XML document"));
            list.Add(new Candidate(PasteKind.Html, "web", 0.3, "HTML (a lesser guess)"));
        }
    }

    // URLs

    private static void Url(ReadOnlySpan<char> s, ReadOnlySpan<char> head, List<Candidate> list)
    {
        if (head.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
        {
            int comma = head.IndexOf(',');
            // comma == 5 means "data:," with an empty media type, and it is still accepted. A
            // comma past 200 characters is taken as not a data URL.
            if (comma < 5 || comma > 200) return;
            var meta = head[5..comma];
            bool base64 = meta.EndsWith(";base64", StringComparison.OrdinalIgnoreCase);
            int semi = meta.IndexOf(';');
            // SafeMime returns "" for anything unusual, so no text from the paste's metadata is
            // shown beyond a plain media type.
            string mediaType = SafeMime(semi < 0 ? meta : meta[..semi]);
            list.Add(new Candidate(PasteKind.DataUrl, base64 ? "base64" : "url", 0.95,
                "Data URL" + (mediaType.Length > 0 ? " (" + mediaType + (base64 ? ", Base64)" : ")") : base64 ? " (Base64)" : "")));
            return;
        }

        int colon = head.IndexOf(':');
        // A scheme is a letter followed by letters, digits, '+', '-' or '.', at most 20 characters
        // before the colon.
        if (colon > 0 && colon <= 20 && IsAsciiLetter(head[0]))
        {
            bool scheme = true;
            for (int i = 1; i < colon; i++)
            {
                if (!(IsAsciiLetter(head[i]) || IsDigit(head[i]) || head[i] is '+' or '-' or '.')) { scheme = false; break; }
            }
            if (scheme)
            {
                string name = head[..colon].ToString().ToLowerInvariant();
                var rest = head[(colon + 1)..];
                if (rest.StartsWith("//", StringComparison.Ordinal) && rest.Length > 2 && s.Length > colon + 3)
                {
                    list.Add(new Candidate(PasteKind.Url, "url", 0.97, "URL (" + name + ")"));
                    return;
                }
                if ((name is "mailto" or "tel" or "urn" or "magnet") && rest.Length > 0
                    && !(name == "urn" && rest.StartsWith("uuid:", StringComparison.OrdinalIgnoreCase)))
                {
                    list.Add(new Candidate(PasteKind.Url, "url", 0.8, "URL (" + name + ")"));
                    return;
                }
            }
        }

        // A bare web address, the kind that is pasted in text all the time.
        if (head.StartsWith("www.", StringComparison.OrdinalIgnoreCase) && head.Length > 6
            && head[4..].Contains('.'))
        {
            list.Add(new Candidate(PasteKind.Url, "url", 0.7, "Web address (without http://)"));
        }
    }

    private static string SafeMime(ReadOnlySpan<char> s)
    {
        if (s.Length == 0 || s.Length > 60) return "";
        foreach (char c in s)
            if (!(IsAsciiLetter(c) || IsDigit(c) || c is '+' or '-' or '.' or '/')) return "";
        return s.ToString().ToLowerInvariant();
    }

    // UUIDs and ULIDs

    private static void Uuid(ReadOnlySpan<char> s, List<Candidate> list)
    {
        if (s.StartsWith("urn:uuid:", StringComparison.OrdinalIgnoreCase)) s = s[9..];
        // The braced form is 38 characters; without the braces it must be the 36-character dashed
        // form.
        if (s.Length == 38 && s[0] == '{' && s[^1] == '}') s = s[1..^1];
        if (s.Length != 36) return;

        bool nil = true;
        for (int i = 0; i < 36; i++)
        {
            char c = s[i];
            bool dash = i is 8 or 13 or 18 or 23;
            if (dash) { if (c != '-') return; continue; }
            if (!IsHex(c)) return;
            if (c != '0') nil = false;
        }

        string version = nil ? "nil, all zeros"
            : s[14] switch { '1' => "version 1, time-based", '2' => "version 2", '3' => "version 3, name-based",
                '4' => "version 4, random", '5' => "version 5, name-based", '6' => "version 6, time-ordered",
                '7' => "version 7, time-ordered", '8' => "version 8, custom", _ => "" };
        list.Add(new Candidate(PasteKind.Uuid, "uuid", 0.99,
            version.Length > 0 ? "UUID (" + version + ")" : "UUID"));
    }

    private static void Ulid(ReadOnlySpan<char> s, List<Candidate> list)
    {
        if (s.Length != 26 || s[0] > '7') return; // 26 Crockford characters whose time part fits in 48 bits

        const string alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
        bool upper = false, lower = false, extended = false;
        long ms = 0;
        for (int i = 0; i < 26; i++)
        {
            char c = s[i];
            if (c is >= 'a' and <= 'z') lower = true;
            else if (c is >= 'A' and <= 'Z') upper = true;
            int v = alphabet.IndexOf(char.ToUpperInvariant(c));
            if (v < 0) return;
            if (v > 9) extended = true;
            // Only the first 10 characters hold the time: 10 * 5 = 50 bits, with the first
            // character at most '7' so the value stays within 48 bits.
            if (i < 10) ms = ms << 5 | v;
        }
        if (upper && lower) return; // the format never allows both cases in one

        bool plausible = ms is >= 1_420_070_400_000 and <= 4_102_444_800_000; // 2015 to 2100
        // A text of 26 digits with an implausible date is dropped, since it is more likely a
        // number.
        if (!plausible && !extended) return;

        if (plausible)
        {
            var when = DateTimeOffset.FromUnixTimeMilliseconds(ms);
            list.Add(new Candidate(PasteKind.Ulid, "uuid", 0.9,
                "ULID (created " + when.ToString("d MMM yyyy", Inv) + ")"));
        }
        else if (upper)
        {
            // Its date part makes no sense, so an upper-case text is only a weak guess.
            list.Add(new Candidate(PasteKind.Ulid, "uuid", 0.4, "ULID (its date part is outside 2015 to 2100)"));
        }
    }

    // Dates as numbers

    private static void Timestamp(ReadOnlySpan<char> s, List<Candidate> list)
    {
        // A known scale, or it is left as a number.
        int dot = s.IndexOf('.');
        var intPart = dot < 0 ? s : s[..dot];
        int digits = intPart.Length;
        // 19 digits is the longest count a long can hold. Nine digits is the smallest seconds
        // value named, 100,000,000, which falls in 1973.
        if (digits < 9 || digits > 19) return; // below about 1973 there is nothing to name

        foreach (var c in intPart) if (!IsDigit(c)) return;
        if (dot >= 0)
        {
            var fraction = s[(dot + 1)..];
            int frac = fraction.Length;
            if (frac > 9 || frac == 0) return;
            foreach (var c in fraction) if (!IsDigit(c)) return;
        }

        // Fails on 19-digit values above long.MaxValue, which are then not a timestamp.
        if (!long.TryParse(intPart, NumberStyles.None, Inv, out long n)) return;

        string scale;
        long seconds;
        double confidence;
        // Seconds up to 4,102,444,800, the start of 2100. Nine-digit values, before 2001, score
        // lower at 0.6.
        if (n >= 100_000_000 && n <= 4_102_444_800)
        {
            scale = "seconds";
            seconds = n;
            confidence = n >= 1_000_000_000 ? 0.9 : 0.6;
        }
        else if (dot < 0)
        {
            // Example: 1,700,000,000,000 is taken as milliseconds, giving 1,700,000,000 seconds.
            // Values between the scale ranges, such as 10-digit numbers past 2100, are not named.
            if (n >= 100_000_000_000 && n <= 4_102_444_800_000) { scale = "milliseconds"; seconds = n / 1000; confidence = n >= 1_000_000_000_000 ? 0.9 : 0.6; }
            else if (n >= 1_000_000_000_000_000 && n <= 4_102_444_800_000_000) { scale = "microseconds"; seconds = n / 1_000_000; confidence = 0.85; }
            else if (n >= 1_000_000_000_000_000_000 && n <= 4_102_444_800_000_000_000) { scale = "nanoseconds"; seconds = n / 1_000_000_000; confidence = 0.85; }
            else return;
        }
        else
        {
            return; // a fraction is only ever meaningful in seconds; other sizes are odd
        }

        // A fractional value can only reach this line on the seconds scale.
        if (dot >= 0) confidence = Math.Min(confidence, 0.85); // a fraction is a guess about scale
        var when = DateTimeOffset.FromUnixTimeSeconds(seconds);
        list.Add(new Candidate(PasteKind.UnixTimestamp, "time", confidence,
            "Unix timestamp in " + scale + ": " + when.ToString("d MMM yyyy", Inv)));
    }

    // Numbers written in other bases, and plain numbers

    private static void Number(ReadOnlySpan<char> s, List<Candidate> list)
    {
        // A prefix needs at least one character after it, so "0x" alone is not a number.
        bool based = s.Length > 2 && s[0] == '0' && s[1] is 'x' or 'X' or 'b' or 'B' or 'o' or 'O';
        if (based)
        {
            char baseChar = char.ToLowerInvariant(s[1]);
            var rest = s[2..];
            foreach (var c in rest)
            {
                if (c == '_') continue;
                bool ok = baseChar == 'x' ? IsHex(c)
                    : baseChar == 'b' ? c is '0' or '1'
                    : c is >= '0' and <= '7';
                if (!ok) return;
            }
            list.Add(new Candidate(PasteKind.Number, "numbers", baseChar == 'x' ? 0.9 : 0.92,
                baseChar == 'x' ? "Hexadecimal number" : baseChar == 'b' ? "Binary number" : "Octal number"));
            // A 0x value with an even number of digits, at least 4 and no underscores, is also
            // offered as bytes. "0xdeadbeef" gives 4 bytes.
            if (baseChar == 'x' && rest.Length >= 4 && rest.Length % 2 == 0 && rest.IndexOf('_') < 0)
                list.Add(new Candidate(PasteKind.Hex, "hex", 0.6, $"Hex string ({rest.Length / 2} bytes)"));
            return;
        }

        // Decimal: digits, an optional sign, and separators between digits.
        char lead = s[0];
        bool signed = lead is '+' or '-';
        var body = signed ? s[1..] : s;
        if (body.Length == 0 || !IsDigit(body[0]) || !IsDigit(body[^1])) return;

        bool onlyBits = true;
        bool separated = false;
        int digits = 0;
        for (int i = 0; i < body.Length; i++)
        {
            char c = body[i];
            if (c is ',' or '_')
            {
                separated = true;
                // body[0] is a digit, so i - 1 is always valid. Two separators in a row are
                // rejected.
                if (!IsDigit(body[i - 1])) return;
            }
            else
            {
                if (!IsDigit(c)) return;
                if (c > '1') onlyBits = false;
                digits++;
            }
        }

        if (separated && body.IndexOf(',') >= 0)
        {
            // Numbers are grouped by threes; anything else is not a number.
            int run = 0;
            // Counting from the right, every comma must close a group of exactly three, and the
            // leading group holds one to three. "1,234,567" passes, "12,34" does not.
            for (int i = body.Length - 1; i >= 0; i--)
            {
                if (body[i] == ',') { if (run != 3) return; run = 0; }
                else run++;
            }
            if (run > 3 || run == 0) return;
        }

        // Only an unsigned run of at least 8 zeros and ones, with no separators, gets the binary
        // reading. Whole bytes (a multiple of 8 digits) score a little higher.
        if (onlyBits && digits >= 8 && !separated && s.Length == body.Length)
        {
            // A long run of 0s and 1s is far more likely a pasted binary value than a
            // number someone typed, so it offers both readings.
            list.Add(new Candidate(PasteKind.Number, "numbers", digits % 8 == 0 ? 0.6 : 0.55,
                "Binary number (only 0s and 1s), or a decimal number"));
        }
        else
        {
            list.Add(new Candidate(PasteKind.Number, "numbers", 0.5, "Decimal number"));
        }
    }

    // IP addresses and subnets

    private static void Ip(ReadOnlySpan<char> s, List<Candidate> list)
    {
        int slash = s.IndexOf('/');
        var address = slash < 0 ? s : s[..slash];
        int prefix = -1;
        if (slash >= 0)
        {
            var rest = s[(slash + 1)..];
            // A prefix is one to three digits; "/" with nothing after it ends the check.
            if (rest.Length is > 3 or 0 || !int.TryParse(rest, NumberStyles.None, Inv, out prefix)) return;
        }

        if (address.IndexOf(':') >= 0)
        {
            if (address.Length > 45 || prefix > 128) return;

            // Groups of exactly two characters each look more like a network card address
            // than like IPv6, so such a text is only a weak guess.
            int colons = 0, groupRun = 0;
            bool twoCharGroups = true;
            foreach (var c in address)
            {
                // twoCharGroups stays true only when every group is exactly two characters, as in
                // "00:1a:2b:3c:4d:5e".
                if (c == ':') { colons++; if (groupRun != 2) twoCharGroups = false; groupRun = 0; }
                else if (IsHex(c) || c == '.') groupRun++;
                else return;
            }
            if (groupRun != 2) twoCharGroups = false;
            // At least two colons are needed, and IPAddress.TryParse has the final say on IPv6.
            if (colons < 2) return;
            if (!System.Net.IPAddress.TryParse(address, out var ip6)
                || ip6.AddressFamily != System.Net.Sockets.AddressFamily.InterNetworkV6) return;
            list.Add(new Candidate(PasteKind.IpAddress, "subnet", twoCharGroups ? 0.45 : 0.9,
                prefix >= 0 ? "IPv6 subnet (CIDR)" : "IPv6 address"));
            return;
        }

        if (prefix > 32) return;
        int octets = 0, value = 0, digits = 0;
        foreach (var c in address)
        {
            // Each octet is 1 to 3 digits and at most 255. Three dots make four octets, and an
            // empty octet ends the check.
            if (c == '.') { if (digits == 0) return; octets++; value = 0; digits = 0; }
            else if (IsDigit(c)) { value = value * 10 + (c - '0'); if (++digits > 3 || value > 255) return; }
            else return;
        }
        if (octets != 3 || digits == 0) return;
        list.Add(new Candidate(PasteKind.IpAddress, "subnet", 0.95,
            prefix >= 0 ? "IPv4 subnet (CIDR)" : "IPv4 address"));
    }

    // Cron

    private static void CronLine(ReadOnlySpan<char> s, List<Candidate> list)
    {
        // A cron line is five or six short fields, or one special word. Anything else
        // (plain prose, for instance) is not one just because it has spaces in it.
        int fields = 0;
        bool inField = false, anyDigitOrWord = false;
        bool plainFieldsOnly = true;

        foreach (var c in s)
        {
            if (c is '\t' or ' ') { inField = false; continue; }
            // Fields are counted at each switch from white space to text, so repeated spaces do
            // not add empty fields.
            if (!inField) { fields++; inField = true; }

            if (c is '*' or '/' or '?' or '@') { anyDigitOrWord = true; plainFieldsOnly = false; continue; }
            if (IsDigit(c)) { anyDigitOrWord = true; continue; }
            if (c is ',' or '-') { plainFieldsOnly = false; continue; }
            if (IsAsciiLetter(c)) continue; // a day or month name, or a cron letter
            return;
        }

        if (!anyDigitOrWord) return;
        // An '@' line must be a single word, such as "@daily". Any other line needs five or six
        // fields.
        if (s[0] == '@' ? fields != 1 : fields is not (5 or 6)) return;

        if (!Cron.TryParse(s.ToString(), out var expr) || expr == null) return;

        string note = "Cron expression";
        try
        {
            string naturalLanguage = Cron.Explain(expr);
            // The explanation is added only if it is at most 90 characters. If Explain throws
            // InputException, the bare note is kept.
            if (naturalLanguage.Length <= 90) note += ": " + naturalLanguage;
        }
        catch (InputException) { }

        // Plain numbers and names alone could be many things, so such a line is only a
        // weak guess; any cron punctuation makes it a firm one.
        list.Add(new Candidate(PasteKind.Cron, "cron", plainFieldsOnly ? 0.5 : 0.92, note));
    }

    // Hex text

    private static string HashHint(int bytes) => bytes switch
    {
        16 => ", the length of an MD5 hash",
        20 => ", the length of a SHA-1 hash",
        32 => ", the length of a SHA-256 hash",
        48 => ", the length of a SHA-384 hash",
        64 => ", the length of a SHA-512 hash",
        _ => "",
    };

    private static void Hex(ReadOnlySpan<char> s, ReadOnlySpan<char> head, ReadOnlySpan<char> tail,
        bool token, List<Candidate> list)
    {
        if (token)
        {
            // Token-like text must be one even run of hex digits with at least one letter;
            // digits alone are more likely a number.
            if (s.Length < 4 || s.Length % 2 != 0) return;
            // Lower-case hex letters are above 'F'.
            bool hasLetter = false, hasDigit = false, hasUpper = false, hasLower = false;
            foreach (var c in s)
            {
                if (!IsHex(c)) return;
                if (IsDigit(c)) hasDigit = true;
                else { hasLetter = true; if (c <= 'F') hasUpper = true; else hasLower = true; }
            }
            if (!hasLetter) return;
            // For example, "deadbeef" (no digits, 8 long) scores 0.55, and 32 characters with
            // digits score 0.85.
            double confidence = !hasDigit ? (s.Length < 8 ? 0.35 : s.Length == 8 ? 0.55 : 0.7)
                : s.Length >= 16 ? 0.85 : 0.75;
            if (hasUpper && hasLower) confidence -= 0.2; // Case mixed within hex; bytes are usually one case.
            int bytes = s.Length / 2;
            list.Add(new Candidate(PasteKind.Hex, "hex", confidence,
                $"Hex string ({bytes} bytes{HashHint(bytes)})"));
            // 32 hex digits is also the length of a UUID written without its dashes.
            if (s.Length == 32)
                list.Add(new Candidate(PasteKind.Uuid, "uuid", 0.4, "UUID written without dashes"));
            return;
        }

        // Longer hex text: its start and its end hold only hex digits and white space.
        if (s.Length <= TokenLimit) return;
        bool digit = false;
        int run = 0;
        foreach (var c in head)
        {
            if (IsHex(c)) { run++; if (!IsDigit(c)) digit = true; }
            else if (!char.IsWhiteSpace(c)) return;
        }
        foreach (var c in tail) if (!IsHex(c) && !char.IsWhiteSpace(c)) return;
        // The head must hold at least 64 hex characters and at least one hex letter. Only head and
        // tail are checked, never the middle.
        if (!digit || run < 64) return;

        list.Add(new Candidate(PasteKind.Hex, "hex", 0.8,
            "Hex string (about " + (s.Length / 2).ToString("N0", Inv) + " bytes)"));
    }

    // Hex bytes with separators, and C-style hex literals

    private static void HexBytes(ReadOnlySpan<char> s, List<Candidate> list)
    {
        int bytes = 0, i = 0;
        bool aLetter = false, customary = false;
        char separator = '\0';
        while (i < s.Length)
        {
            // An optional prefix that customarily marks hex bytes: 0x, 0X.
            bool mark = i + 1 < s.Length && s[i] == '0' && s[i + 1] is 'X' or 'x';
            if (mark) { customary = true; i += 2; }

            // Every byte is exactly two hex digits. An odd digit left at the end ends the check.
            if (i + 1 >= s.Length || !IsHex(s[i]) || !IsHex(s[i + 1])) return;
            if (!IsDigit(s[i]) || !IsDigit(s[i + 1])) aLetter = true;
            i += 2;
            bytes++;
            if (i == s.Length) break;

            char sep = s[i];
            if (sep is not (' ' or ',' or '-' or ':')) return;
            if (separator == 0) separator = sep;
            else if (separator != sep) return;
            i++;
            while (i < s.Length && s[i] == ' ' && sep == ',') i++; // a comma may be followed by spaces
            // A separator at the very end is not allowed.
            if (i == s.Length) return;
        }

        if (bytes < 2 || separator == 0) return;
        if (!aLetter && !customary && bytes < 8) return; // a short run of digit pairs is more likely something else

        // Six bytes joined by '-' or ':' have the form of a network card address, so that reading
        // scores lower.
        bool mac = bytes == 6 && separator is '-' or ':';
        list.Add(new Candidate(PasteKind.Hex, "hex",
            mac ? 0.8 : 0.9,
            mac ? "Hex bytes (6 bytes, the form of a network card address)"
                : $"Hex bytes ({bytes} bytes)"));
    }

    // Base64, URL-safe Base64, and the wrapped forms of both

    private static int B64Value(char c) => c switch
    {
        >= 'A' and <= 'Z' => c - 'A',
        >= 'a' and <= 'z' => c - 'a' + 26,
        >= '0' and <= '9' => c - '0' + 52,
        '+' or '-' => 62,
        '/' or '_' => 63,
        _ => -1,
    };

    /// <summary>
    /// Decodes standard Base64 (and its URL-safe form) while skipping wrapping. Not
    /// necessarily all of it: <paramref name="cut"/> records when the destination was full
    /// first, which by itself says nothing about whether the text was Base64.
    /// </summary>
    private static int DecodeBase64(ReadOnlySpan<char> s, Span<byte> dest, out bool cut)
    {
        cut = false;
        int acc = 0, bits = 0, written = 0;
        foreach (char c in s)
        {
            if (c is '\n' or '\r') continue;
            // Decoding stops at the first '='. Anything after it is not read.
            if (c == '=') break;
            int v = B64Value(c);
            if (v < 0) return -1;
            // At most 7 leftover bits plus 6 new ones are held, so acc never overflows.
            acc = acc << 6 | v;
            bits += 6;
            if (bits < 8) continue;
            bits -= 8;
            // When dest is full, the bytes so far are returned with cut set, not an error.
            if (written == dest.Length) { cut = true; break; }
            dest[written++] = (byte)(acc >> bits);
            // Only the bits not yet written are kept.
            acc &= (1 << bits) - 1;
        }
        return written;
    }

    /// <summary>
    /// The kind of file decoded bytes are, by the bytes its format starts with.
    /// </summary>
    private static string? Magic(ReadOnlySpan<byte> b)
    {
        if (b.Length >= 4 && b[0] == 0x89 && b[1] == 0x50 && b[2] == 0x4E && b[3] == 0x47) return "an image (PNG)";
        if (b.Length >= 3 && b[0] == 0xFF && b[1] == 0xD8 && b[2] == 0xFF) return "an image (JPEG)";
        if (b.Length >= 4 && b[0] == 0x47 && b[1] == 0x49 && b[2] == 0x46 && b[3] == 0x38) return "an image (GIF)";
        if (b.Length >= 12 && b[0] == 0x52 && b[1] == 0x49 && b[2] == 0x46 && b[3] == 0x46
            && b[8] == 0x57 && b[9] == 0x45 && b[10] == 0x42 && b[11] == 0x50) return "an image (WebP)";
        if (b.Length >= 3 && b[0] == 0x1F && b[1] == 0x8B && b[2] == 0x08) return "gzip-compressed data";
        if (b.Length >= 4 && b[0] == 0x50 && b[1] == 0x4B && b[2] == 0x03 && b[3] == 0x04) return "a ZIP archive";
        if (b.Length >= 5 && b[0] == 0x25 && b[1] == 0x50 && b[2] == 0x44 && b[3] == 0x46 && b[4] == 0x2D) return "a PDF document";
        return null;
    }

    /// <summary>True if the bytes are printable text: no control bytes, and valid UTF-8.</summary>
    private static bool LooksLikeText(ReadOnlySpan<byte> b, bool cut)
    {
        int i = 0;
        while (i < b.Length)
        {
            byte c = b[i];
            if (c < 0x80)
            {
                // Tab, LF and CR are allowed. Other control bytes and DEL mean binary data.
                if (c < 0x20 && c is not (0x09 or 0x0A or 0x0D) || c == 0x7F) return false;
                i++;
                continue;
            }

            var status = System.Text.Rune.DecodeFromUtf8(b[i..], out _, out int n);
            if (status == System.Buffers.OperationStatus.Done) { i += n; continue; }

            // A multi-byte character cut off by the character limit is not broken.
            return status == System.Buffers.OperationStatus.NeedMoreData && cut && b.Length - i < 4;
        }
        return true;
    }

    private static bool HasWord(ReadOnlySpan<char> text, string word)
    {
        for (int at = 0; ;)
        {
            int i = text[at..].IndexOf(word, StringComparison.OrdinalIgnoreCase);
            if (i < 0) return false;
            i += at;
            // A word boundary is anything that is not a letter, a digit or '_'. A match inside a
            // longer word is skipped, and the search goes on from the next character.
            bool boundaryBefore = i == 0 || !(char.IsLetterOrDigit(text[i - 1]) || text[i - 1] == '_');
            int j = i + word.Length;
            bool boundaryAfter = j == text.Length || !(char.IsLetterOrDigit(text[j]) || text[j] == '_');
            if (boundaryBefore && boundaryAfter) return true;
            at = i + 1;
        }
    }

    private static bool IsAllDigits(ReadOnlySpan<char> s)
    {
        foreach (var c in s) if (!IsDigit(c)) return false;
        return s.Length > 0;
    }

    private static int KeyLength(ReadOnlySpan<char> line, char separator)
    {
        int start = 0;
        if (line.Length > 0 && (line[0] == '"' || line[0] == '\''))
        {
            int close = line[1..].IndexOf(line[0]);
            if (close < 0) return 0;
            // A quoted key's length includes both quotes. For "a b": 1 it is 5.
            start = close + 2;
        }
        else
        {
            while (start < line.Length
                && (char.IsLetterOrDigit(line[start]) || line[start] is '-' or '.' or '_'))
                start++;
        }
        if (start == 0) return 0;
        int length = start;
        while (start < line.Length && line[start] == ' ') start++;
        if (start >= line.Length || line[start] != separator) return 0;
        if (separator == ':')
        {
            // A colon must be followed by a space or end the line, so "a:b" is not a key.
            if (start + 1 != line.Length && line[start + 1] != ' ') return 0;
        }
        else
        {
            // '=' must be followed by something other than a second '=', so "a == b" is not an
            // assignment.
            if (start + 1 >= line.Length || line[start + 1] == '=') return 0;
        }
        return length;
    }

    // The data notations and the odds and ends

    private static void Extras(ReadOnlySpan<char> head, bool noSpace, List<Candidate> list)
    {
        // Judged from the candidates already found, which is why Extras runs last.
        bool markup = false, escaped = false;
        foreach (var c in list)
        {
            if (c.Kind is PasteKind.Xml or PasteKind.Html)
            {
                markup = true;
            }
            if (c.Kind is PasteKind.Url or PasteKind.DataUrl)
            {
                escaped = true;
            }
        }

        if (!markup)
        {
            int refs = 0;
            // An entity is '&', an optional "#" or "#x", 2 to 10 letters or digits, then ';'. Both
            // "&amp;" and "&#39;" count.
            for (int i = 0; i + 3 < head.Length; i++)
            {
                if (head[i] != '&') continue;
                int q = i + 1;
                if (head[q] == '#')
                {
                    q++;
                    if (q < head.Length && head[q] is 'X' or 'x') q++;
                }
                int start = q;
                while (q < head.Length && q - start < 10 && (IsAsciiLetter(head[q]) || IsDigit(head[q]))) q++;
                if (q < head.Length && head[q] == ';' && q - start >= 2)
                {
                    refs++;
                    i = q;
                }
            }

            bool tag = false;
            for (int i = 0; i + 3 < head.Length && !tag; i++)
            {
                // Only closing tags such as "</b>" are looked for, with a name of at most 11
                // letters or digits.
                if (head[i] != '<' || head[i + 1] != '/' || !IsAsciiLetter(head[i + 2])) continue;
                int q = i + 3;
                while (q < head.Length && q - i < 14 && (IsAsciiLetter(head[q]) || IsDigit(head[q]))) q++;
                tag = q < head.Length && head[q] == '>';
            }

            if (tag)
                list.Add(new Candidate(PasteKind.Html, "web", 0.55, "Text containing HTML tags"));
            if (refs > 0)
                list.Add(new Candidate(PasteKind.HtmlEntities, "html-entities",
                    refs >= 2 ? 0.6 : 0.5, "Text with HTML entities (such as &amp;)"));
        }

        // Percent escapes and query strings are looked for only in text without white space that
        // no URL check has already claimed.
        if (!escaped && noSpace)
        {
            int percentEscapes = 0;
            for (int i = 0; i + 2 < head.Length; i++)
            {
                if (head[i] != '%' || !IsHex(head[i + 1]) || !IsHex(head[i + 2])) continue;
                percentEscapes++;
                i += 2;
            }
            if (percentEscapes > 0)
            {
                list.Add(new Candidate(PasteKind.UrlEncoded, "url",
                    percentEscapes >= 3 ? 0.7 : 0.55, "URL-encoded text (with %XX escapes)"));
            }
            else if (head.IndexOf('=') > 0 && head.IndexOf('&') > 0 && QueryString(head))
            {
                list.Add(new Candidate(PasteKind.UrlEncoded, "url", 0.5, "URL query string (name=value pairs)"));
            }
        }
    }

    /// <summary>Only a text with two names and at least one joining '&amp;', so plain prose never counts.</summary>
    private static bool QueryString(ReadOnlySpan<char> s)
    {
        // A leading '?' is dropped. A trailing '&' leaves an empty part, and that fails the pair
        // rule.
        if (s[0] == '?') s = s[1..];
        int pairs = 0;
        while (!s.IsEmpty)
        {
            int amp = s.IndexOf('&');
            var part = amp < 0 ? s : s[..amp];
            s = amp < 0 ? default : s[(amp + 1)..];
            int eq = part.IndexOf('=');
            if (eq <= 0) return false;
            foreach (var c in part[..eq])
                if (!(char.IsLetterOrDigit(c) || c is '-' or '.' or '_' or '[' or ']')) return false;
            pairs++;
        }
        return pairs >= 2;
    }

    /// <summary>What a Base64-looking text is made of, tallied while it is scanned.</summary>
    [StructLayout(LayoutKind.Auto)]
    private struct Base64Shape { public bool wrapped; public int pad; public bool upper, lower, digit, std, urlSafe; }

    internal static bool HasAnyWord(ReadOnlySpan<char> t, string[] words)
    {
        foreach (var w in words) if (HasWord(t, w)) return true;
        return false;
    }

    // Scans one part of a Base64-looking text, counting its characters and noting which
    // alphabet they belong to. Padding is allowed only at the end, and at most two.
    private static bool ScanBase64Part(ReadOnlySpan<char> part, bool isEnd, ref long count, ref Base64Shape shape)
    {
        for (int i = 0; i < part.Length; i++)
        {
            char c = part[i];
            if (c is '\n' or '\r') { shape.wrapped = true; continue; }
            if (c == '=')
            {
                // '=' is padding only in the last part; anywhere else the text is not Base64.
                if (!isEnd) return false;
                for (int j = i; j < part.Length; j++)
                {
                    if (part[j] != '=') return false;
                    shape.pad++;
                }
                // The padding count adds up across parts, and more than two is rejected.
                return shape.pad <= 2;
            }
            if (c is >= 'A' and <= 'Z') shape.upper = true;
            else if (c is >= 'a' and <= 'z') shape.lower = true;
            else if (IsDigit(c)) shape.digit = true;
            else if (c is '+' or '/') shape.std = true;
            else if (c is '-' or '_') shape.urlSafe = true;
            else return false;
            // The count leaves out line breaks and padding.
            count++;
        }
        return true;
    }
}
