/*
 * Parses two JSON texts, walks them side by side to record their differences by path, and writes
 * each as normalised text with object keys sorted and, when array order is ignored, array items
 * sorted too. Compare and Normalise both go through Parse, which turns parser errors into an
 * InputException carrying a line and a UTF-16 column. Both then use the private Comparer, whose
 * comparison walk and Write serialiser share the options, the Work handle and a step counter that
 * calls Work.Check every 1024 steps. The compact canonical text that Write produces doubles as an
 * equality key: unordered arrays match their elements by it, and CanonicalNumber lets numbers
 * compare by value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Anvil.Core;
namespace Anvil.Core.Diff;

public static class JsonCompare
{
    /// <summary>
    /// Nesting limit handed to the parser; Plain also quotes it in the message shown when a
    /// document goes deeper.
    /// </summary>
    const int MaxDepth = 256;

    /// <summary>
    /// Records differences starting at the root path "$", then serialises both roots with the same
    /// options so the two texts line up for display; progress is reported as 0.6 after the walk and
    /// as 1 after writing.
    /// </summary>
    public static JsonCompareResult Compare(string left, string right, JsonCompareOptions? options = null, Work? work = null)
    {
        ArgumentNullException.ThrowIfNull(left);
        ArgumentNullException.ThrowIfNull(right);
        options ??= new();
        // A negative indent would make Write produce compact output, as Canonical and Compact do
        // internally, so callers are held to 0 through 16.
        if (options.Indent is < 0 or > 16)
            throw new ArgumentOutOfRangeException(nameof(options), "Indent must be between 0 and 16.");
        work ??= Work.None;
        work.Check();

        using JsonDocument l = Parse(left, "left");
        work.Check();
        using JsonDocument r = Parse(right, "right");
        var w = new Comparer(options, work);
        try
        {
            w.Compare("$", l.RootElement, r.RootElement);
            work.Report(0.6);
            string leftText = w.Write(l.RootElement);
            string rightText = w.Write(r.RootElement);
            work.Report(1);
            return new(w.Differences, leftText, rightText);
        }
        catch (InvalidOperationException e)
        {
            // The walk or the writer can throw InvalidOperationException while reading a string's
            // value; it is rethrown as an InputException at 0, 0 describing an unpaired surrogate
            // escape.
            throw BrokenText(e);
        }
    }

    /// <summary>
    /// Reformats one document the way Compare writes each side: keys sorted, a repeated key
    /// collapsed to its last value, indentation from the options, and array items sorted when
    /// ArrayOrderMatters is false.
    /// </summary>
    public static string Normalise(string json, JsonCompareOptions? options = null, Work? work = null)
    {
        ArgumentNullException.ThrowIfNull(json);
        options ??= new();
        using JsonDocument d = Parse(json);
        try { return new Comparer(options, work ?? Work.None).Write(d.RootElement); }
        catch (InvalidOperationException e) { throw BrokenText(e); }
    }

    static InputException BrokenText(Exception inner) =>
        new("A string in the JSON holds a \\u escape for half of a character pair (a surrogate without its partner), so its text cannot be read.",
            0, 0, inner);

    #region Parse

    // A leading byte order mark is stripped before parsing.
    static JsonDocument Parse(string json, string? side = null)
    {
        // Names the side in messages, e.g. "The left document is empty."
        string who = side is null ? "This" : $"The {side} document";
        if (json.Length > 0 && json[0] == '\uFEFF')
            json = json[1..];
        // Empty or whitespace-only text, checked after the BOM is removed, is rejected at position
        // 1, 1 before the parser sees it.
        if (string.IsNullOrWhiteSpace(json))
            throw new InputException(who + " is empty. JSON needs at least one value.", 1, 1);

        try
        {
            // Comments and trailing commas are refused, so only strict JSON is accepted.
            return JsonDocument.Parse(json, new() { MaxDepth = MaxDepth, CommentHandling = JsonCommentHandling.Disallow, AllowTrailingCommas = false });
        }
        catch (JsonException e)
        {
            int line = (int)(e.LineNumber ?? 0) + 1;
            int column = Column(json, line, e.BytePositionInLine ?? 0);
            throw new InputException($"{who} is not valid JSON: {Plain(e.Message)}", line, column, e);
        }
    }

    // BytePositionInLine is a UTF-8 byte offset, counted from 0. Column counts UTF-16 units, from 1, so a character
    // outside the BMP is 4 bytes but 2 units.
    static int Column(string json, int line, long bytesInLine)
    {
        int start = 0;
        // Skips line - 1 newlines to find where the reported line starts; if the text has fewer
        // lines, it starts after the last newline found.
        for (int n = 1; n < line; n++)
        {
            int nl = json.IndexOf('\n', start);
            if (nl < 0)
                break;
            start = nl + 1;
        }
        int col = 1;
        long b = 0;
        // Walks until the byte count reaches the reported offset or the line ends. Example: for
        // the line aéb with an error at byte 3, a adds 1 byte and é adds 2, so the walk stops at
        // column 3, on b.
        for (int i = start; i < json.Length && b < bytesInLine && json[i] != '\n'; i++)
        {
            char c = json[i];
            if (char.IsHighSurrogate(c) && i + 1 < json.Length && char.IsLowSurrogate(json[i + 1]))
            {
                b += 4; i++; col += 2;
            }
            else
            {
                // An unpaired surrogate takes the 3-byte branch, since it is at or above 0x800.
                b += c < 0x80 ? 1 : c < 0x800 ? 2 : 3;
                col++;
            }
        }
        return col;
    }

    static string Plain(string message)
    {
        // " LineNumber: 0 | BytePositionInLine: 1." is appended to the message, so strip it.
        int cut = message.IndexOf(" LineNumber:", StringComparison.Ordinal);
        // A marker at position 0 is not cut, so a message that begins with it is kept whole.
        if (cut > 0) message = message[..cut];
        cut = message.IndexOf(" Path:", StringComparison.Ordinal);
        if (cut > 0) message = message[..cut];
        if (message.Contains("maximum configured depth", StringComparison.Ordinal))
            return $"it is nested more than {MaxDepth} levels deep, which is more than this tool reads.";
        message = message.Trim();
        if (message.Length == 0)
            message = "it cannot be read.";
        // Ensures a final full stop, as the text is appended after "is not valid JSON: ".
        return message.EndsWith('.') ? message : message + ".";
    }

    #endregion

    #region Comparison

    /// <summary>
    /// Holds the options and Work for one call. Differences is filled only by Compare, while _steps
    /// is shared by the walk and by every Write, including the canonical keys built for sorting and
    /// matching.
    /// </summary>
    sealed class Comparer(JsonCompareOptions options, Work work)
    {
        readonly JsonCompareOptions _o = options;
        readonly Work _w = work;
        public readonly List<JsonDifference> Differences = [];

        int _steps;

        void Tick()
        {
            // The mask makes Check run on every 1024th step: steps 1024, 2048 and so on.
            if ((++_steps & 1023) == 0)
                _w.Check();
        }

        public void Compare(string path, JsonElement l, JsonElement r)
        {
            Tick();
            string lt = TypeName(l), rt = TypeName(r);
            // A type difference stops the walk at this path: the raw text of both sides is
            // recorded and children are not compared. true against false passes this test, since
            // both are boolean.
            if (lt != rt)
            {
                Differences.Add(new(path, JsonDifferenceKind.TypeChanged, l.GetRawText(), r.GetRawText(), lt, rt));
                return;
            }
            switch (l.ValueKind)
            {
                case JsonValueKind.Object:
                {
                    // Both sides go through Properties, so a repeated name counts once with its
                    // last value. Left names are compared or reported Removed, then right names
                    // not seen on the left are reported Added.
                    var rProps = Properties(r);
                    var seen = new HashSet<string>(StringComparer.Ordinal);
                    foreach ((string name, JsonElement lv) in Properties(l))
                    {
                        seen.Add(name);
                        if (rProps.TryGetValue(name, out JsonElement rv))
                            Compare(Child(path, name), lv, rv);
                        else
                            Differences.Add(new(Child(path, name), JsonDifferenceKind.Removed, Compact(lv), null, TypeName(lv), null));
                    }
                    foreach ((string name, JsonElement rv) in rProps)
                        if (!seen.Contains(name))
                            Differences.Add(new(Child(path, name), JsonDifferenceKind.Added, null, Compact(rv), null, TypeName(rv)));
                    break;
                }
                case JsonValueKind.Array:
                    if (_o.ArrayOrderMatters)
                        OrderedArray(path, l, r);
                    else
                        UnorderedArray(path, l, r);
                    break;
                case JsonValueKind.Number:
                {
                    string lRaw = l.GetRawText(), rRaw = r.GetRawText();
                    // By value, 1.0, 1 and 10E-1 all canonicalise to 1E0 and match; by text, only
                    // identical spellings match.
                    bool same = _o.NumbersEqualByValue
                        ? CanonicalNumber(lRaw) == CanonicalNumber(rRaw)
                        : lRaw == rRaw;
                    if (!same) Differences.Add(new(path, JsonDifferenceKind.ValueChanged, lRaw, rRaw, lt, rt));
                    break;
                }
                case JsonValueKind.String:
                    if (!l.ValueEquals(r.GetString()))
                        Differences.Add(new(path, JsonDifferenceKind.ValueChanged, Compact(l), Compact(r), lt, rt));
                    break;
                default:
                    // Only true, false and null reach here, and because the type names already
                    // match, true against false is the one possible mismatch.
                    if (l.ValueKind != r.ValueKind)
                        Differences.Add(new(path, JsonDifferenceKind.ValueChanged, l.GetRawText(), r.GetRawText(), lt, rt));
                    break;
            }
        }

        /// <summary>
        /// Pairs items by index, and past the shorter array the rest are Removed or Added. Example:
        /// [1,2,3] against [1,3] gives ValueChanged at [1] (2 to 3) and Removed at [2].
        /// </summary>
        void OrderedArray(string path, JsonElement l, JsonElement r)
        {
            int ln = l.GetArrayLength(), rn = r.GetArrayLength();
            var le = l.EnumerateArray().GetEnumerator();
            var re = r.EnumerateArray().GetEnumerator();
            for (int i = 0; i < Math.Max(ln, rn); i++)
            {
                bool hl = le.MoveNext(), hr = re.MoveNext();
                string p = $"{path}[{i}]";
                if (hl && hr) Compare(p, le.Current, re.Current);
                else if (hl) Differences.Add(new(p, JsonDifferenceKind.Removed, Compact(le.Current), null, TypeName(le.Current), null));
                else Differences.Add(new(p, JsonDifferenceKind.Added, null, Compact(re.Current), null, TypeName(re.Current)));
            }
        }

        void UnorderedArray(string path, JsonElement l, JsonElement r)
        {
            // Greedy exact-match, first-come; a changed element is still Removed+Added, never reported as modified.
            var bucket = new Dictionary<string, Queue<int>>(StringComparer.Ordinal);
            int i = 0;
            foreach (var e in r.EnumerateArray())
            {
                // Canonical sorts keys and, since this branch runs only when order is ignored,
                // nested arrays as well, so reordering at any depth still matches.
                string k = Canonical(e);
                if (!bucket.TryGetValue(k, out var q)) bucket[k] = q = [];
                q.Enqueue(i++);
            }
            var matched = new bool[i];
            int j = 0;
            foreach (var e in l.EnumerateArray())
            {
                Tick();
                if (bucket.TryGetValue(Canonical(e), out var q) && q.Count > 0) matched[q.Dequeue()] = true;
                else Differences.Add(new($"{path}[{j}]", JsonDifferenceKind.Removed, Compact(e), null, TypeName(e), null));
                j++;
            }
            i = 0;
            foreach (var e in r.EnumerateArray())
            {
                if (!matched[i]) Differences.Add(new($"{path}[{i}]", JsonDifferenceKind.Added, null, Compact(e), null, TypeName(e)));
                i++;
            }
        }

        static Dictionary<string, JsonElement> Properties(JsonElement obj)
        {
            var d = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
            foreach (var p in obj.EnumerateObject()) d[p.Name] = p.Value; // later duplicate overwrites
            return d;
        }

        // A name that is not a plain identifier is quoted, with its backslashes and single quotes escaped.
        static string Child(string path, string name)
        {
            // A name is joined with a dot only if it is non-empty, does not start with a digit,
            // and has only ASCII letters, digits and underscores. Example: "a b" under $ gives
            // $['a b'], and "" gives $[''].
            bool safe = name.Length > 0 && !char.IsAsciiDigit(name[0]);
            foreach (char c in name)
                if (!char.IsAsciiLetterOrDigit(c) && c is not '_')
                    { safe = false; break; }
            return safe
                ? $"{path}.{name}"
                : $"{path}['{name.Replace("\\", "\\\\").Replace("'", "\\'")}']";
        }

        /// <summary>
        /// Canonical is the matching and sorting key: compact, with keys sorted, and numbers
        /// canonical when NumbersEqualByValue is set. Compact keeps numbers as written and supplies
        /// the texts stored in differences.
        /// </summary>
        string Canonical(JsonElement e) { var sb = new StringBuilder(); Write(sb, e, -1, 0, _o.NumbersEqualByValue); return sb.ToString(); }

        string Compact(JsonElement e) { var sb = new StringBuilder(); Write(sb, e, -1, 0, false); return sb.ToString(); }

        /// <summary>
        /// Indent comes from the options; the -1 passed by the two helpers above means no newlines
        /// and no space after colons.
        /// </summary>
        public string Write(JsonElement e) { var sb = new StringBuilder(); Write(sb, e, _o.Indent, 0, false); return sb.ToString(); }

        void Write(StringBuilder sb, JsonElement e, int indent, int level, bool canonicalNumbers)
        {
            Tick();
            switch (e.ValueKind)
            {
                case JsonValueKind.Object:
                {
                    // Keys are written in ordinal order whatever their order in the source, and a
                    // repeated key keeps its last value.
                    var dict = Properties(e);
                    if (dict.Count == 0) { sb.Append("{}"); return; }
                    string[] keys = dict.Keys.ToArray();
                    Array.Sort(keys, StringComparer.Ordinal);
                    sb.Append('{');
                    for (int i = 0; i < keys.Length; i++)
                    {
                        if (i > 0)
                            sb.Append(',');
                        NewLine(sb, indent, level + 1);
                        Quote(sb, keys[i]);
                        sb.Append(indent < 0 ? ":" : ": ");
                        Write(sb, dict[keys[i]], indent, level + 1, canonicalNumbers);
                    }
                    NewLine(sb, indent, level);
                    sb.Append('}');
                    break;
                }
                case JsonValueKind.Array:
                {
                    if (e.GetArrayLength() == 0) { sb.Append("[]"); return; }
                    JsonElement[] items = e.EnumerateArray().ToArray();
                    // Array.Sort with a key array reorders the items alongside their canonical
                    // texts, so equal multisets print identically. Each key is built by a full
                    // compact write, which also counts toward Tick.
                    if (!_o.ArrayOrderMatters)
                        Array.Sort(items.Select(Canonical).ToArray(), items, StringComparer.Ordinal);
                    sb.Append('[');
                    for (int i = 0; i < items.Length; i++)
                    {
                        if (i > 0)
                            sb.Append(',');
                        NewLine(sb, indent, level + 1);
                        Write(sb, items[i], indent, level + 1, canonicalNumbers);
                    }
                    NewLine(sb, indent, level);
                    sb.Append(']');
                    break;
                }
                case JsonValueKind.String:
                    // GetString can throw InvalidOperationException on a bad surrogate escape;
                    // Compare and Normalise turn that into an InputException.
                    Quote(sb, e.GetString()!);
                    break;
                case JsonValueKind.Number:
                    sb.Append(canonicalNumbers ? CanonicalNumber(e.GetRawText()) : e.GetRawText());
                    break;
                case JsonValueKind.True: sb.Append("true"); break;
                case JsonValueKind.False: sb.Append("false"); break;
                // Any other kind is written as null, matching TypeName.
                default: sb.Append("null"); break;
            }
        }

        static void NewLine(StringBuilder sb, int indent, int level)
        {
            // A negative indent means compact output. Otherwise each item starts a new line with
            // indent × level spaces, e.g. indent 2 at level 3 gives 6 spaces, and indent 0 still
            // breaks lines.
            if (indent < 0) return;
            sb.Append('\n');
            sb.Append(' ', indent * level);
        }

        /// <summary>
        /// The relaxed encoder escapes quotes, backslashes and control characters but leaves
        /// HTML-sensitive characters such as &lt; and most non-ASCII text as they are.
        /// </summary>
        static void Quote(StringBuilder sb, string s) => sb.Append('"')
            .Append(JsonEncodedText.Encode(s, JavaScriptEncoder.UnsafeRelaxedJsonEscaping).ToString()).Append('"');
    }

    /// <summary>
    /// true and false both map to boolean, so changing one to the other is reported as ValueChanged
    /// rather than TypeChanged.
    /// </summary>
    static string TypeName(JsonElement e) => e.ValueKind switch
    {
        JsonValueKind.Object => "object",
        JsonValueKind.Array => "array",
        JsonValueKind.String => "string",
        JsonValueKind.Number => "number",
        JsonValueKind.True or JsonValueKind.False => "boolean",
        _ => "null",
    };

    // 100 and 1e2 are the same value. A JSON number has no fixed bounds, so the canonical form is exact: the
    // significant digits of the mantissa, and the power of ten that restores it.
    internal static string CanonicalNumber(string raw)
    {
        int i = 0;
        // raw is a JSON number token, so it is non-empty and holds an optional minus sign, digits,
        // at most one point and an optional exponent.
        bool negative = raw[0] == '-';
        if (negative) i++;

        var digits = new StringBuilder();
        var exp = new BigInteger(0);
        int fracLen = 0;
        bool frac = false;
        // The point is dropped and each fraction digit lowers the exponent by one. Example: 1.50e2
        // gives digits 150 and exponent 2 - 2 = 0, then stripping the trailing zero leaves 15E1.
        for (; i < raw.Length; i++)
        {
            char c = raw[i];
            if (c == '.') { frac = true; continue; }
            // A BigInteger exponent keeps any number of exponent digits exact.
            if (c is 'E' or 'e') { exp = BigInteger.Parse(raw.AsSpan(i + 1), System.Globalization.NumberStyles.AllowLeadingSign, System.Globalization.CultureInfo.InvariantCulture); break; }
            digits.Append(c);
            if (frac) fracLen++;
        }
        exp -= fracLen;

        int lead = 0; while (lead < digits.Length && digits[lead] == '0') lead++;
        // Every zero value, including -0 and 0.000e5, becomes "0" with no sign.
        if (lead == digits.Length) return "0";
        // The loop always stops at a nonzero digit, since the all-zero case has already returned;
        // each dropped zero raises the exponent, so 100 becomes 1E2.
        int end = digits.Length; while (digits[end - 1] == '0') { end--; exp++; }

        return (negative ? "-" : "") + digits.ToString(lead, end - lead) + "E" + exp.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    #endregion
}
