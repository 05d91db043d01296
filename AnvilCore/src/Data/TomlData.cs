/*
 * Converts TOML text into a DataNode tree and writes a DataNode tree back out as TOML. Read
 * prescans the text for nesting depth and comments, parses and models it with Tomlyn, then
 * converts the model recursively in FromValue, adding a note when comments were lost. Write wraps
 * a root that is not an object, then WriteTable emits each table's plain values before its
 * sub-tables and table arrays, with WriteValue, WriteNumber, Quote and Key formatting the pieces.
 * Lossy conversions are tallied in ref counters and flags and become notes only after all the text
 * is built.
 */
using System.Globalization;
using System.Numerics;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using Tomlyn;
using Tomlyn.Model;
using Tomlyn.Syntax;

namespace Anvil.Core.Data;

// TOML <-> tree. Parsing reports comments that were dropped; writing reports values TOML cannot represent.
internal static class TomlData
{
    // Lists and inline tables nested deeper than this are refused before the parser reads them.
    private const int MaxInlineDepth = 200;

    public static DataNode Read(string text, Notes notes, Work work, out bool hasDates)
    {
        // Prescan runs first so that deep nesting is refused with a line and column. It also
        // counts '#' comments, because the Tomlyn model keeps none of them and the count is needed
        // for the note.
        int comments = Prescan(text);
        work.Check();
        DocumentSyntax doc;
        TomlTable table;
        try
        {
            doc = Toml.Parse(text);
            // Friendly turns only the first error diagnostic into the thrown exception.
            if (doc.HasErrors) throw Friendly(doc.Diagnostics);
            // A failed model conversion reports from its own bag when it has one, otherwise from
            // the parse diagnostics.
            if (!Toml.TryToModel(doc, out table, out DiagnosticsBag? bag) || table == null) throw Friendly((bag ?? doc.Diagnostics)!);
        }
        catch (InsufficientExecutionStackException)
        {
            // Stack exhaustion while parsing or modelling becomes an InputException with no
            // position.
            throw new InputException("The TOML is nested too deeply to be read.");
        }
        work.Check();
        // FromValue switches this on when it converts any TomlDateTime, and the result is passed
        // out through hasDates.
        bool dates = false;
        DataNode root = FromValue(table, ref dates);
        // For example, three comments give "3 comments in the TOML were lost.".
        if (comments > 0) notes.Add(comments == 1 ? "1 comment in the TOML was lost." : $"{comments:N0} comments in the TOML were lost.");
        hasDates = dates;
        return root;
    }

    /// <summary>
    /// Gives TOML's spellings for special values and round-trip text for the rest, adding ".0"
    /// where needed so an integral double is still read back as a float. For example, 2.0 becomes
    /// "2.0", while 1e20 gives "1E+20" and is kept as it is.
    /// </summary>
    internal static string FloatText(double d)
    {
        if (double.IsNaN(d)) return "nan";
        if (double.IsInfinity(d)) return d > 0 ? "inf" : "-inf";
        string s = d.ToString("R", CultureInfo.InvariantCulture);
        return s.Contains('.') || s.Contains('E') ? s : s + ".0";      // "R" of 1.0 is "1"
    }

    /// <summary>
    /// Rebuilds TOML date and time text from the value and its kind.
    /// </summary>
    internal static string DateText(TomlDateTime dt)
    {
        DateTimeOffset v = dt.DateTime;
        string date = v.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        string time = v.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
        // Keeps as many fraction digits as SecondPrecision says, capped at the seven that
        // "fffffff" yields. For example, precision 3 on 12:30:05.1234567 gives "12:30:05.123".
        if (dt.SecondPrecision > 0) time += "." + v.ToString("fffffff", CultureInfo.InvariantCulture).Substring(0, Math.Min(7, dt.SecondPrecision));
        // The last arm covers an explicit offset. The sign is written separately because Duration
        // drops it, so an offset of -05:30 gives "-05:30".
        return dt.Kind switch
        {
            TomlDateTimeKind.LocalDate => date,
            TomlDateTimeKind.LocalTime => time,
            TomlDateTimeKind.LocalDateTime => date + "T" + time,
            TomlDateTimeKind.OffsetDateTimeByZ => date + "T" + time + "Z",
            _ => date + "T" + time + (v.Offset < TimeSpan.Zero ? "-" : "+") + v.Offset.Duration().ToString("hh\\:mm", CultureInfo.InvariantCulture),
        };
    }

    /// <summary>
    /// Walks the text once, tracking line and line start for error positions. It skips comments and
    /// quoted strings, so that '#', '[' or '{' inside them are not counted. Table headers such as
    /// [a] also count, but they close again straight away.
    /// </summary>
    private static int Prescan(string s)
    {
        int comments = 0;
        int depth = 0;
        int line = 1;
        int lineStart = 0;

        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            if (c == '\n')
            {
                line++;
                lineStart = i + 1;
                continue;
            }

            // The loop leaves i just before the newline, so the newline branch still counts the
            // line.
            if (c == '#')
            {
                comments++;
                while (i + 1 < s.Length && s[i + 1] != '\n') i++;
                continue;
            }

            if (c == '"' || c == '\'')
            {
                // Three quote marks in a row open a multi-line string.
                bool multiline = i + 2 < s.Length && s[i + 1] == c && s[i + 2] == c;
                int j = i + (multiline ? 3 : 1);
                while (j < s.Length)
                {
                    // Only basic (double-quoted) strings have escapes, so a backslash skips the
                    // next character there but not in literal strings.
                    if (s[j] == '\\' && c == '"') { j += 2; continue; }
                    if (s[j] == '\n')
                    {
                        if (!multiline) break;
                        line++;
                        lineStart = j + 1;
                    }
                    if (s[j] == c)
                    {
                        // A multi-line string closes on three quote marks. Any further quote marks
                        // straight after them belong to the content and are absorbed, so j ends on
                        // the last one.
                        if (!multiline || (j + 2 < s.Length && s[j + 1] == c && s[j + 2] == c))
                        {
                            if (!multiline) break;
                            j += 2;
                            while (j + 1 < s.Length && s[j + 1] == c) j++;
                            break;
                        }
                    }
                    j++;
                }
                // An unterminated string runs to the end, and Math.Min keeps i inside the text.
                i = Math.Min(j, s.Length - 1);
                continue;
            }

            if (c == '[' || c == '{')
            {
                // Line and column are one-based. For example, a '[' at index 10 on a line starting
                // at index 7 is reported at column 4.
                if (++depth > MaxInlineDepth)
                    throw new InputException($"The TOML has lists or inline tables nested more than {MaxInlineDepth} levels deep, which is more than this tool can handle.", line, i - lineStart + 1);
            }
            else if (c == ']' || c == '}')
            {
                // Depth is clamped at zero, so stray closers cannot earn extra nesting allowance
                // later.
                if (depth > 0) depth--;
            }
        }
        return comments;
    }

    /// <summary>
    /// Builds an exception from the first error-kind diagnostic and ignores warnings. If there is
    /// no error, a generic message is used.
    /// </summary>
    private static InputException Friendly(DiagnosticsBag bag)
    {
        foreach (DiagnosticMessage m in bag)
        {
            if (m.Kind != DiagnosticMessageKind.Error) continue;
            string msg = (m.Message ?? "").Trim();
            // Tomlyn's messages quote found tokens in backticks and show the end of a line as a
            // symbol, which reads as if it were the character. Send both in plain words.
            msg = Regex.Replace(msg, @"\s*\(token: `[^`]*`\)", "")
                .Replace("found `␤`", "found the end of the line")
                .Replace("`<eof>`", "(the end of the text)")
                .Replace("end-of-line", "(the end of the line)")
                .Replace('`', '"');
            // This guards against a message left empty, so msg[0] below always exists.
            if (msg.Length == 0) msg = "The TOML is not valid.";
            msg = char.ToUpperInvariant(msg[0]) + msg[1..];
            if (!msg.EndsWith('.')) msg += ".";
            // The positions given are one greater than the span's, as a one-based line and column.
            return new InputException(msg, m.Span.Start.Line + 1, m.Span.Start.Column + 1);
        }
        return new InputException("The TOML is not valid.");
    }

    /// <summary>
    /// Converts a Tomlyn model value recursively. EnsureSufficientExecutionStack throws before deep
    /// recursion can overflow the stack. TomlTableArray is tested before TomlArray, and an
    /// unrecognised type falls back to its invariant string text.
    /// </summary>
    private static DataNode FromValue(object? value, ref bool dates)
    {
        RuntimeHelpers.EnsureSufficientExecutionStack();
        if (value is TomlTable table)
        {
            DataNode obj = DataNode.Obj();
            foreach (var kv in table) obj.Add(kv.Key, FromValue(kv.Value, ref dates));
            return obj;
        }
        if (value is TomlTableArray arr)
        {
            DataNode list = DataNode.Arr();
            foreach (TomlTable t in arr) list.Items.Add(FromValue(t, ref dates));
            return list;
        }
        if (value is TomlArray col)
        {
            DataNode list = DataNode.Arr();
            foreach (object? item in col) list.Items.Add(FromValue(item, ref dates));
            return list;
        }
        if (value is string s) return DataNode.Str(s);
        if (value is bool b) return DataNode.Bool(b);
        if (value is long l) return DataNode.Num(l.ToString(CultureInfo.InvariantCulture));
        if (value is int i) return DataNode.Num(i.ToString(CultureInfo.InvariantCulture));
        if (value is double d) return DataNode.Num(FloatText(d));
        if (value is float f) return DataNode.Num(FloatText(f));
        if (value is TomlDateTime dt)
        {
            dates = true;
            // A date stays a string flagged IsDate and holding TOML text, so WriteValue can write
            // it back unquoted.
            return new DataNode { Kind = DataKind.String, Text = DateText(dt), IsDate = true };
        }
        if (value == null) return new DataNode { Kind = DataKind.Null };
        return DataNode.Str(Convert.ToString(value, CultureInfo.InvariantCulture) ?? "");
    }

    internal static bool IsTable(DataNode n) => n.Kind == DataKind.Object;

    /// <summary>
    /// An empty array is not a table array: it would produce no [[...]] headers and vanish, so it
    /// is written inline as [] instead.
    /// </summary>
    internal static bool IsTableArray(DataNode n)
    {
        if (n.Kind != DataKind.Array || n.Items.Count == 0) return false;
        foreach (DataNode i in n.Items) if (i.Kind != DataKind.Object) return false;
        return true;
    }

    /// <summary>
    /// TOML needs a table at the top. For example, an array root becomes items = [...], and a
    /// number root becomes value = ....
    /// </summary>
    public static string Write(DataNode root, Notes notes, Work work)
    {
        if (root.Kind != DataKind.Object)
        {
            string key = root.Kind == DataKind.Array ? "items" : "value";
            notes.Add($"TOML needs named values at the top. The {(root.Kind == DataKind.Array ? "list" : "value")} was put under the name \"{key}\".");
            DataNode wrapped = DataNode.Obj();
            wrapped.Add(key, root);
            root = wrapped;
        }

        StringBuilder sb = new StringBuilder();
        int nulls = 0;
        long n = 0;
        bool reordered = false;
        bool bigInts = false;
        bool hugeFloats = false;
        bool preciseFloats = false;
        bool badChars = false;

        try
        {
            // The counters and flags are shared by reference across the whole recursive write and
            // are read once it finishes.
            WriteTable(root, "", ref sb, ref nulls, ref work, ref n, ref reordered, ref bigInts, ref hugeFloats, ref preciseFloats, ref badChars);
        }
        catch (InsufficientExecutionStackException)
        {
            throw new InputException("The data is nested too deeply to be written as TOML.");
        }

        if (nulls > 0) notes.Add(nulls == 1 ? "TOML has no null. 1 null value was left out." : $"TOML has no null. {nulls:N0} null values were left out.");
        if (reordered) notes.Add("The order of names changed: in TOML the simple values of a table must come before its sub-tables.");
        if (bigInts) notes.Add("A whole number too large for TOML (beyond 64 bits) was written as a decimal number, which loses digits.");
        if (hugeFloats) notes.Add("A number is beyond the range TOML readers can hold. They will read it as infinity or zero.");
        if (preciseFloats) notes.Add("A number has more digits than TOML readers keep (about 17). They will round it.");
        if (badChars) notes.Add("A broken character (half of a surrogate pair) cannot be written in TOML and was replaced by �.");

        return sb.ToString();
    }

    /// <summary>
    /// Looks only at the mantissa. For example, "0.0e-999" gives false and "1e-400" gives true.
    /// </summary>
    private static bool HasNonZeroDigit(string text)
    {
        int e = text.IndexOfAny(new[] { 'e', 'E' });
        string mantissa = e < 0 ? text : text.Substring(0, e);
        foreach (char c in mantissa) if (c >= '1' && c <= '9') return true;
        return false;
    }

    /// <summary>
    /// For example, "-0.00123400e5" has mantissa "-0.00123400", then "-000123400" once the dot is
    /// removed, then "123400" once the sign and leading zeros go, and finally "1234": four digits.
    /// </summary>
    private static int SignificantDigits(string text)
    {
        int e = text.IndexOfAny(new[] { 'e', 'E' });
        string mantissa = e < 0 ? text : text.Substring(0, e);
        return mantissa.Replace(".", "").TrimStart('-').TrimStart('0').TrimEnd('0').Length;
    }

    /// <summary>
    /// Works in two passes over the members. The first writes plain key = value lines, skipping
    /// nulls and sub-structures. The second writes sub-tables and table arrays under dotted header
    /// paths. n counts members across the whole write, and work is checked every 1,024 of them.
    /// </summary>
    private static void WriteTable(DataNode table, string path, ref StringBuilder sb, ref int nulls, ref Work work, ref long n, ref bool reordered, ref bool bigInts, ref bool hugeFloats, ref bool preciseFloats, ref bool badChars)
    {
        RuntimeHelpers.EnsureSufficientExecutionStack();
        bool sawSub = false;
        foreach (DataMember m in table.Members)
        {
            if ((++n & 0x3FF) == 0) work.Check();
            DataNode v = m.Value;
            if (IsTable(v) || IsTableArray(v)) { sawSub = true; continue; }
            if (v.Kind == DataKind.Null) { nulls++; continue; }
            // A plain value that comes after a sub-table in member order has to be moved up, so
            // the reordering is reported.
            if (sawSub) reordered = true;
            // Key may use sb as scratch space, but it restores its length before returning.
            sb.Append(Key(m.Name, ref sb)).Append(" = ");
            WriteValue(v, ref sb, ref nulls, ref bigInts, ref hugeFloats, ref preciseFloats, ref badChars);
            sb.Append('\n');
        }
        foreach (DataMember m in table.Members)
        {
            DataNode v = m.Value;
            // Each segment of the path is quoted separately where needed, so a dotted name stays
            // one level.
            string sub = path.Length == 0 ? Key(m.Name, ref sb) : path + "." + Key(m.Name, ref sb);
            if (IsTable(v))
            {
                // Without a header, a table holding only sub-tables is still reached, because its
                // children's headers carry the full dotted path.
                if (NeedsHeader(v)) { if (sb.Length > 0) sb.Append('\n'); sb.Append('[').Append(sub).Append("]\n"); }
                WriteTable(v, sub, ref sb, ref nulls, ref work, ref n, ref reordered, ref bigInts, ref hugeFloats, ref preciseFloats, ref badChars);
            }
            else if (IsTableArray(v))
            {
                // Each item gets its own [[path]] header. IsTableArray has already ensured every
                // item is an object.
                foreach (DataNode item in v.Items)
                {
                    if (sb.Length > 0) sb.Append('\n');
                    sb.Append("[[").Append(sub).Append("]]\n");
                    WriteTable(item, sub, ref sb, ref nulls, ref work, ref n, ref reordered, ref bigInts, ref hugeFloats, ref preciseFloats, ref badChars);
                }
            }
        }
    }

    // An empty table is only representable as its own header. A table that has only sub-tables needs no
    // header of its own.
    private static bool NeedsHeader(DataNode table)
    {
        if (table.Members.Count == 0) return true;
        foreach (DataMember m in table.Members) if (m.Value.Kind != DataKind.Null && !IsTable(m.Value) && !IsTableArray(m.Value)) return true;
        return false;
    }

    /// <summary>
    /// Writes a value inline. Arrays that are not table arrays, such as mixed ones, and objects
    /// found inside them become [a, b] and { k = v }. Nulls inside are skipped and counted.
    /// </summary>
    private static void WriteValue(DataNode v, ref StringBuilder sb, ref int nulls, ref bool bigInts, ref bool hugeFloats, ref bool preciseFloats, ref bool badChars)
    {
        RuntimeHelpers.EnsureSufficientExecutionStack();
        if (v.Kind == DataKind.String)
        {
            if (v.IsDate) sb.Append(v.Text);
            else Quote(v.Text, ref sb, ref badChars);
        }
        else if (v.Kind == DataKind.Bool) sb.Append(v.Text);
        else if (v.Kind == DataKind.Number) WriteNumber(v.Text, ref sb, ref bigInts, ref hugeFloats, ref preciseFloats);
        else if (v.Kind == DataKind.Array)
        {
            sb.Append('[');
            bool first = true;
            foreach (DataNode item in v.Items)
            {
                if (item.Kind == DataKind.Null) { nulls++; continue; }
                if (!first) sb.Append(", ");
                first = false;
                WriteValue(item, ref sb, ref nulls, ref bigInts, ref hugeFloats, ref preciseFloats, ref badChars);
            }
            sb.Append(']');
        }
        else if (v.Kind == DataKind.Object)
        {
            sb.Append('{');
            bool first = true;
            foreach (DataMember m in v.Members)
            {
                if (m.Value.Kind == DataKind.Null) { nulls++; continue; }
                sb.Append(first ? " " : ", ");
                first = false;
                sb.Append(Key(m.Name, ref sb)).Append(" = ");
                WriteValue(m.Value, ref sb, ref nulls, ref bigInts, ref hugeFloats, ref preciseFloats, ref badChars);
            }
            // An empty inline table comes out as "{}", and one with members as "{ a = 1 }".
            sb.Append(first ? "}" : " }");
        }
    }

    /// <summary>
    /// Writes numbers that are not integers as given and only flags them. An integer beyond the
    /// range of long is converted to a double: "18446744073709551616" becomes
    /// "1.8446744073709552E+19" and sets bigInts.
    /// </summary>
    private static void WriteNumber(string text, ref StringBuilder sb, ref bool bigInts, ref bool hugeFloats, ref bool preciseFloats)
    {
        if (text == "inf" || text == "-inf" || text == "nan") { sb.Append(text); return; }
        if (text.IndexOfAny(new[] { '.', 'e', 'E' }) < 0)   // no fraction and no exponent: an integer
        {
            if (long.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out _)) sb.Append(text);
            else
            {
                bigInts = true;
                sb.Append(FloatText((double)BigInteger.Parse(text, CultureInfo.InvariantCulture)));
            }
            return;
        }
        double val = double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
        int significant = SignificantDigits(text);
        // A value that parses to infinity, or to zero from non-zero digits, is outside the double range.
        if (double.IsInfinity(val) || (val == 0.0 && HasNonZeroDigit(text))) hugeFloats = true;
        else if (significant > 17) preciseFloats = true;
        sb.Append(text);
    }

    private static void Quote(string s, ref StringBuilder sb, ref bool badChars)
    {
        sb.Append('"');
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            switch (c)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\b': sb.Append("\\b"); break;
                case '\t': sb.Append("\\t"); break;
                case '\n': sb.Append("\\n"); break;
                case '\f': sb.Append("\\f"); break;
                case '\r': sb.Append("\\r"); break;
                default:
                    if (c < 0x20 || c == 0x7F) sb.Append("\\u").Append(((int)c).ToString("X4", CultureInfo.InvariantCulture));
                    else if (char.IsHighSurrogate(c) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1])) sb.Append(c).Append(s[++i]);
                    else if (char.IsSurrogate(c)) { badChars = true; sb.Append('\uFFFD'); }
                    else sb.Append(c);
                    break;
            }
        }
        sb.Append('"');
    }

    /// <summary>
    /// A non-empty name made only of ASCII letters, digits, '_' and '-' is a bare key, and any
    /// other name is quoted. Quote writes into sb, the quoted text is copied out, and then sb is
    /// cut back, so the builder is unchanged on return. An empty name becomes "".
    /// </summary>
    private static string Key(string name, ref StringBuilder sb)
    {
        bool bare = name.Length > 0;
        foreach (char c in name) if (!char.IsAsciiLetterOrDigit(c) && c != '_' && c != '-') { bare = false; break; }
        if (bare) return name;
        int at = sb.Length;
        bool ignored = false;
        Quote(name, ref sb, ref ignored);
        string quoted = sb.ToString(at, sb.Length - at);
        sb.Length = at;
        return quoted;
    }
}
