using System.Text.Json;

namespace Anvil.Core.Detect;

public static partial class SmartPaste
{
    // JSON Web Tokens

    private static void Jwt(ReadOnlySpan<char> s, List<Candidate> list)
    {
        // A token's header is a JSON object, and '{"' in Base64url is always "eyJ".
        if (!s.StartsWith("eyJ", StringComparison.Ordinal)) return;

        int parts = 1;
        foreach (var c in s)
        {
            if (c == '.') { parts++; continue; }
            // Base64url without padding, the only form a token is written in.
            if (!(IsAsciiLetter(c) || IsDigit(c) || c is '-' or '_')) return;
        }
        // Three parts are a signed token (JWS), five an encrypted one (JWE).
        if (parts is not (3 or 5)) return;

        int dot = s.IndexOf('.');
        var rest = s[(dot + 1)..];
        var payload = rest[..rest.IndexOf('.')];
        var header = DecodePart(s[..dot]);

        // Every token's header names its algorithm; without "alg" it is not a token.
        string alg;
        try
        {
            using var doc = JsonDocument.Parse(header);
            if (!doc.RootElement.TryGetProperty("alg", out var a) || a.ValueKind != JsonValueKind.String) return;
            // Only a name fit to show goes into the label, never other header text.
            alg = SafeToken(a.GetString()!);
        }
        catch (JsonException) { return; }

        if (parts == 5)
        {
            list.Add(new Candidate(PasteKind.Jwt, "jwt", 0.85, "Encrypted JSON Web Token (JWE)"));
            return;
        }

        // The claims of a JWT are a JSON object. A signed payload of anything else is JWS, not a JWT.
        var claims = DecodePart(payload);
        bool json = claims.Length > 0 && claims[0] == '{' && ValidJson(claims, lenient: false);
        string signed = alg == "none" ? "unsigned"
            : alg.Length > 0 ? "signed with " + alg : "signed";
        list.Add(json
            ? new Candidate(PasteKind.Jwt, "jwt", 0.99, "JSON Web Token (" + signed + ")")
            : new Candidate(PasteKind.Jwt, "jwt", 0.7, "JWS token (" + signed + "; its payload is not JSON)"));
    }

    /// <summary>One unpadded Base64url part of a token, decoded whole.</summary>
    private static byte[] DecodePart(ReadOnlySpan<char> part)
    {
        // Unpadded, L characters hold exactly L * 6 / 8 bytes, so nothing is cut.
        var bytes = new byte[part.Length * 3 / 4];
        int n = DecodeBase64(part, bytes, out _);
        return n < 0 ? Array.Empty<byte>() : bytes[..n];
    }

    // Base64

    private static void Base64(ReadOnlySpan<char> s, ReadOnlySpan<char> head, ReadOnlySpan<char> tail,
        bool small, bool certain, List<Candidate> list)
    {
        long count = 0;
        var shape = new Base64Shape();
        // A small text is scanned end to end; a larger one only at its start and its end.
        bool ok = small
            ? ScanBase64Part(s, true, ref count, ref shape)
            : ScanBase64Part(head, false, ref count, ref shape) && ScanBase64Part(tail, true, ref count, ref shape);
        if (!ok) return;

        // Shorter than eight characters, a word or a name is as likely.
        if (count + shape.pad < 8) return;
        // No encoder mixes the standard alphabet with the URL-safe one.
        if (shape.std && shape.urlSafe) return;
        // One character left over in a group of four holds less than a byte, so no encoder writes
        // it; padding, where there is any, fills the last group exactly.
        if (small && (count % 4 == 1 || shape.pad > 0 && (count + shape.pad) % 4 != 0)) return;

        if (shape.wrapped)
        {
            // Wrapped Base64 breaks every line at one width, a multiple of four; only the last
            // line may be shorter.
            int width = -1, last = 0;
            foreach (var line in head.EnumerateLines())
            {
                if (width < 0) width = line.Length;
                else if (last != width) return;
                last = line.Length;
            }
            if (width % 4 != 0 || last > width) return;
        }

        // The start is decoded: enough for a file's magic bytes and for a fair look at text.
        Span<byte> bytes = stackalloc byte[768];
        int n = DecodeBase64(s, bytes, out bool cut);
        if (n <= 0) return;
        var start = bytes[..n];

        string form = shape.urlSafe ? "URL-safe Base64" : "Base64";
        double confidence;
        string what;
        if (Magic(start) is { } file)
        {
            confidence = 0.95;
            what = form + " of " + file;
        }
        else if (LooksLikeText(start, cut))
        {
            // Bytes that all read as text are rare by chance, and rarer the more of them there are.
            confidence = count >= 16 ? 0.9 : 0.7;
            what = form + " of text";
        }
        else
        {
            // Binary data of no known kind: only a text with the mix of cases and digits that
            // random bytes give, and a whole, padded or wrapped one counts for more.
            if (!(shape.upper && shape.lower && shape.digit) || count < 16) return;
            confidence = shape.pad > 0 || shape.wrapped ? 0.75 : count % 4 == 0 ? 0.6 : 0.45;
            what = form + " of binary data";
        }

        // An earlier check is already sure of the text, so this is only the other reading.
        if (certain) confidence = Math.Min(confidence, 0.5);

        list.Add(new Candidate(PasteKind.Base64, "base64", confidence, small
            ? what + " (" + (count * 3 / 4).ToString("N0", Inv) + " bytes)"
            : what + " (about " + ((long)s.Length * 3 / 4).ToString("N0", Inv) + " bytes)"));
    }

    // SQL

    /// <summary>The words a statement begins with, each with the words one of which it cannot do without.</summary>
    private static readonly (string Start, string[] Needs)[] SqlStatements =
    {
        ("SELECT", new[] { "FROM" }),
        ("INSERT", new[] { "INTO" }),
        ("UPDATE", new[] { "SET" }),
        ("DELETE", new[] { "FROM" }),
        ("WITH", new[] { "SELECT", "INSERT", "UPDATE", "DELETE" }),
        ("MERGE", new[] { "USING" }),
        ("CREATE", new[] { "TABLE", "VIEW", "INDEX", "PROCEDURE", "FUNCTION", "TRIGGER", "SCHEMA", "DATABASE" }),
        ("ALTER", new[] { "TABLE", "VIEW", "INDEX", "PROCEDURE", "FUNCTION", "SCHEMA", "DATABASE" }),
        ("DROP", new[] { "TABLE", "VIEW", "INDEX", "PROCEDURE", "FUNCTION", "TRIGGER", "SCHEMA", "DATABASE" }),
        ("TRUNCATE", new[] { "TABLE" }),
    };

    /// <summary>Clauses that only a statement has.</summary>
    private static readonly string[] SqlClauses =
        { "WHERE", "JOIN", "GROUP", "ORDER", "HAVING", "VALUES", "LIMIT", "UNION", "RETURNING", "PRIMARY" };

    private static void Sql(ReadOnlySpan<char> head, List<Candidate> list)
    {
        // Comments before the statement are skipped: "--" lines and "/* */" blocks.
        var t = head;
        while (true)
        {
            t = t.TrimStart();
            int skip = t.StartsWith("--", StringComparison.Ordinal) ? t.IndexOf('\n')
                : t.StartsWith("/*", StringComparison.Ordinal) ? t.IndexOf("*/", StringComparison.Ordinal) + 1
                : 0;
            if (skip <= 0) break;
            t = t[(skip + 1)..];
        }

        int w = 0;
        while (w < t.Length && IsAsciiLetter(t[w])) w++;
        var first = t[..w];
        foreach (var (start, needs) in SqlStatements)
        {
            if (!first.Equals(start, StringComparison.OrdinalIgnoreCase)) continue;
            if (!HasAnyWord(t[w..], needs)) return;
            // A sentence ends with a full stop, a statement never does.
            if (t.TrimEnd()[^1] is '.' or '!' or '?') return;

            // Keywords in capitals are how SQL is written and how prose never is; a further clause
            // or a closing ';' adds to it.
            bool upper = first.SequenceEqual(start);
            double confidence = (upper ? 0.8 : 0.6) + (HasAnyWord(t, SqlClauses) || t.Contains(';') ? 0.1 : 0);
            list.Add(new Candidate(PasteKind.Sql, "sql", confidence, "SQL statement (" + start + ")"));
            return;
        }
    }

    // YAML, TOML and INI, and CSV: the formats read line by line

    private static void LineFormats(ReadOnlySpan<char> head, bool truncated, List<Candidate> list)
    {
        // The head of a longer text may end inside a line, so that line is left out.
        if (truncated)
        {
            int nl = head.LastIndexOf('\n');
            if (nl < 0) return;
            head = head[..nl];
        }

        int lines = 0, yamlKeys = 0, yamlItems = 0, tomlKeys = 0, tomlValues = 0, sections = 0;
        bool documentStart = false, tabs = false;
        foreach (var raw in head.EnumerateLines())
        {
            var line = raw.TrimEnd();
            var body = line.TrimStart();
            // Blank lines and comments count for no format.
            if (body.IsEmpty || body[0] is '#' or ';') continue;
            if (lines == 0 && body.SequenceEqual("---")) { documentStart = true; continue; }
            lines++;
            // YAML never indents with tabs.
            if (line[0] == '\t') tabs = true;

            if (body[0] == '-' && (body.Length == 1 || body[1] == ' ')) yamlItems++;
            else if (KeyLength(body, ':') > 0) yamlKeys++;

            if (body[0] == '[' && body[^1] == ']') sections++;
            else if (KeyLength(body, '=') is int key and > 0)
            {
                tomlKeys++;
                if (TomlValue(body[(key + body[key..].IndexOf('=') + 1)..].TrimStart())) tomlValues++;
            }
        }

        // Nearly every line must be of the format: the rest are wrapped values and block text.
        int yaml = yamlKeys + yamlItems;
        if (!tabs && yamlKeys > 0 && (documentStart || lines >= 2) && yaml * 5 >= lines * 4)
        {
            list.Add(new Candidate(PasteKind.Yaml, "convert",
                documentStart || yaml == lines ? 0.9 : 0.7, "YAML document"));
        }

        if (tomlKeys > 0 && (sections > 0 || tomlKeys >= 2) && (tomlKeys + sections) * 5 >= lines * 4)
        {
            // INI has the same shape; only TOML writes every value as a string, number, date,
            // boolean, array or table.
            list.Add(tomlValues == tomlKeys
                ? new Candidate(PasteKind.Toml, "convert", 0.9, "TOML document")
                : new Candidate(PasteKind.Toml, "convert", 0.6, "INI-style settings (key = value), or TOML"));
        }

        Csv(head, list);
    }

    private static bool TomlValue(ReadOnlySpan<char> v) =>
        v.Length > 0 && (v[0] is '"' or '\'' or '[' or '{' or '+' or '-' || IsDigit(v[0])
            || v.StartsWith("true", StringComparison.Ordinal) || v.StartsWith("false", StringComparison.Ordinal)
            || v.StartsWith("inf", StringComparison.Ordinal) || v.StartsWith("nan", StringComparison.Ordinal));

    private static void Csv(ReadOnlySpan<char> head, List<Candidate> list)
    {
        // The delimiters the CSV reader knows, in the order it prefers them.
        foreach (char d in ",;\t")
        {
            // Every row has the same number of delimiters, at least one, and there are two rows at
            // the least.
            int rows = 0, delimiters = -1;
            bool header = false;
            foreach (var line in head.EnumerateLines())
            {
                if (line.IsWhiteSpace()) continue;
                int count = CsvCells(line, d, out bool names);
                if (delimiters < 0) { delimiters = count; header = names; }
                else if (count != delimiters) { rows = 0; break; }
                rows++;
            }
            if (delimiters < 1 || rows < 2) continue;

            string what = d == '\t' ? "Tab-separated values" : d == ';' ? "CSV (semicolon-separated)" : "CSV";
            list.Add(new Candidate(PasteKind.Csv, "convert", rows >= 3 ? 0.9 : 0.6,
                what + (header ? " with a header row" : "")));
            return;
        }
    }

    /// <summary>
    /// How many delimiters a row holds outside quotes, or -1 where a cell is a sentence (four words
    /// or more, unquoted), which is prose and not a row; <paramref name="header"/> is whether every
    /// cell is a name, neither empty nor a number, as the cells of a header row are.
    /// </summary>
    private static int CsvCells(ReadOnlySpan<char> line, char d, out bool header)
    {
        int delimiters = 0, start = 0;
        bool quoted = false;
        header = true;
        for (int i = 0; i <= line.Length; i++)
        {
            bool end = i == line.Length;
            if (!end && line[i] == '"') quoted = !quoted;
            if (!end && (quoted || line[i] != d)) continue;
            if (!end) delimiters++;
            var cell = line[start..i].Trim();
            if (cell.Count(' ') >= 3 && cell[0] != '"') return -1;
            cell = cell.Trim('"');
            if (cell.IsEmpty || IsAllDigits(cell)) header = false;
            start = i + 1;
        }
        return delimiters;
    }
}
