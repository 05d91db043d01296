using System.Globalization;
using System.Text;

namespace Anvil.Core.Encode;

public static class QuotedStrings
{
    // ------- make -------

    /// <summary>Writes text as a quoted string literal in the source language:
    /// escaped and wrapped in quotes, so it can be pasted into code, a config file
    /// or a query.</summary>
    public static string Escape(string text, QuoteLanguage language)
    {
        text ??= "";
        if (language is not (QuoteLanguage.Json or QuoteLanguage.JavaScript or QuoteLanguage.CSharp or QuoteLanguage.Java or QuoteLanguage.Python))
            // A lone half of a surrogate pair cannot say one character. JSON,
            // JavaScript, C#, Java and Python write such a half as \u; the
            // rest require whole characters.
            for (int i = 0; i < text.Length; i++)
                if (char.IsSurrogate(text[i]))
                    if (Rune.TryGetRuneAt(text, i, out _)) i++;
                    else throw TextBytes.At(text, i,
                        $"The character at position {i + 1} is half of a surrogate pair (U+{(int)text[i]:X4}) with no partner, which a {Name(language)} string cannot hold.");

        if (language == QuoteLanguage.Sql) return "'" + text.Replace("'", "''") + "'";
        if (language == QuoteLanguage.PowerShell)
        {
            var quoted = new StringBuilder(text.Length + 2).Append('\'');
            foreach (char c in text)
            {
                quoted.Append(c);
                // PowerShell treats the typographic single quotes as quote marks too, so each one
                // is doubled just like '. For example, it’s becomes 'it’’s'.
                if (IsPsSingleQuote(c)) quoted.Append(c);
            }
            return quoted.Append('\'').ToString();
        }
        if (language == QuoteLanguage.Bash) return EscapeBash(text);

        var result = new StringBuilder(text.Length + 8).Append('"');
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (c == '"') { result.Append(@"\"""); continue; }
            if (c == '\\') { result.Append(@"\\"); continue; }
            var named = Named(c, language);
            if (named is not null) { result.Append(named); continue; }
            if (c < ' ' || c == 0x7F)
            {
                // JSON allows a raw DEL inside a string, so it is copied. Other controls must be
                // escaped.
                if (c == 0x7F && language == QuoteLanguage.Json) { result.Append(c); continue; }
                result.Append(language switch
                {
                    QuoteLanguage.Json => @"\u" + ((int)c).ToString("x4", CultureInfo.InvariantCulture),
                    QuoteLanguage.JavaScript => @"\x" + ((int)c).ToString("X2", CultureInfo.InvariantCulture),
                    QuoteLanguage.Python or QuoteLanguage.Go => @"\x" + ((int)c).ToString("x2", CultureInfo.InvariantCulture),
                    QuoteLanguage.C => @"\" + Convert.ToString((int)c, 8).PadLeft(3, '0'),
                    _ => @"\u" + ((int)c).ToString("X4", CultureInfo.InvariantCulture),
                });
                continue;
            }
            if ((c is (char)0x2028 or (char)0x2029 && language is QuoteLanguage.JavaScript or QuoteLanguage.CSharp)
                || (c == (char)0x85 && language == QuoteLanguage.CSharp))
            {
                // Line and paragraph separators would break the line in the source.
                result.Append(@"\u").Append(((int)c).ToString("X4", CultureInfo.InvariantCulture));
                continue;
            }
            if (char.IsSurrogate(c))
            {
                // A whole pair is copied as it is; a lone half, which only the
                // languages let through above can hold, is written as \u.
                if (Rune.TryGetRuneAt(text, i, out _)) { result.Append(c).Append(text[++i]); continue; }
                result.Append(@"\u").Append(((int)c).ToString(language is QuoteLanguage.Json or QuoteLanguage.Python ? "x4" : "X4", CultureInfo.InvariantCulture));
                continue;
            }
            result.Append(c);
        }
        return result.Append('"').ToString();
    }

    // Line feed, carriage return, tab, backspace and form feed have a short
    // form in every language here; \v, \a and \0 only where the language
    // knows them.
    private static string? Named(char c, QuoteLanguage language) => c switch
    {
        '\n' => @"\n",
        '\r' => @"\r",
        '\t' => @"\t",
        '\b' => @"\b",
        '\f' => @"\f",
        '\v' when language is not (QuoteLanguage.Json or QuoteLanguage.Java) => @"\v",
        '\a' when language is QuoteLanguage.CSharp or QuoteLanguage.Python or QuoteLanguage.Go or QuoteLanguage.C => @"\a",
        '\0' when language == QuoteLanguage.CSharp => @"\0",
        _ => null,
    };

    private static string EscapeBash(string text)
    {
        // $'...' holds any char but NUL, so it is used whenever a raw control
        // or DEL is present; otherwise plain single quotes.
        bool ansi = false;
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (c == 0) throw TextBytes.At(text, i,
                $"The text has a NUL character at position {i + 1}, which a Bash string cannot hold.");
            // Newline and tab can sit inside plain single quotes. Only other controls and DEL need
            // the $'...' form.
            if ((c < ' ' && c != '\n' && c != '\t') || c == 0x7F) ansi = true;
        }
        // A single quote cannot appear inside single quotes, so each one closes the string, adds
        // \', and reopens it: it's → 'it'\''s'.
        if (!ansi) return "'" + text.Replace("'", @"'\''") + "'";

        var result = new StringBuilder(text.Length + 8).Append("$'");
        foreach (char c in text)
            switch (c)
            {
                case '\\': result.Append(@"\\"); break;
                case '\'': result.Append(@"\'"); break;
                case '\a': result.Append(@"\a"); break;
                case '\b': result.Append(@"\b"); break;
                // ESC has the short form \e inside $'...'.
                case '\x1B': result.Append(@"\e"); break;
                case '\f': result.Append(@"\f"); break;
                case '\n': result.Append(@"\n"); break;
                case '\r': result.Append(@"\r"); break;
                case '\t': result.Append(@"\t"); break;
                case '\v': result.Append(@"\v"); break;
                default:
                    // Other controls and DEL as \xHH.
                    if (c < ' ' || c == 0x7F) result.Append(@"\x").Append(((int)c).ToString("X2", CultureInfo.InvariantCulture));
                    else result.Append(c);
                    break;
            }
        return result.Append('\'').ToString();
    }

    private static bool IsPsSingleQuote(char c) => c is '\'' or '‘' or '’' or '‚' or '‛';
    private static bool IsPsDoubleQuote(char c) => c is '"' or '“' or '”' or '„';

    private static string Name(QuoteLanguage l) => l switch
    {
        QuoteLanguage.Json => "JSON",
        QuoteLanguage.CSharp => "C#",
        QuoteLanguage.Sql => "SQL",
        _ => l.ToString(),
    };

    // ------- read -------

    /// <summary>Takes apart text that holds a string literal in the source
    /// language. With no marks it reads to the end. Computed text has no value
    /// and says so rather than guessing.</summary>
    public static string Unescape(string literal, QuoteLanguage language)
    {
        literal ??= "";
        var scan = new Scanner(literal);

        // Space around the literal is allowed and skipped. Nothing else inside
        // the marks is skipped: a newline there is part of the text.
        int start = 0, end = literal.Length;
        while (start < end && char.IsWhiteSpace(literal[start])) start++;
        while (end > start && char.IsWhiteSpace(literal[end - 1])) end--;

        if (language == QuoteLanguage.Bash)
        {
            // A shell word may mix quoted and bare parts, so it is read whole.
            scan.Pos = start;
            scan.End = end;
            ReadBash(scan);
            return scan.Result();
        }

        int at = start;
        bool raw = false;
        string? open = null; // null: no marks, so read to the end

        switch (language)
        {
            case QuoteLanguage.Json:
                if (At(literal, at, end, '"')) open = "\"";
                break;

            case QuoteLanguage.JavaScript:
                if (at < end && literal[at] is '"' or '\'' or '`') open = literal[at].ToString();
                break;

            case QuoteLanguage.CSharp:
                // $", $@ and @$ all start an interpolated string, so they are refused before the
                // verbatim check below can match @.
                if ((At(literal, at, end, '$') && (At(literal, at + 1, end, '"') || At(literal, at + 1, end, '@')))
                 || (At(literal, at, end, '@') && At(literal, at + 1, end, '$')))
                    throw scan.Fail(at, $"The '$' at position {at + 1} makes this an interpolated string, which holds code and cannot be read back. Remove the $ and any {{ }} parts.");
                // In a verbatim string backslashes are plain text and "" stands for one quote.
                if (At(literal, at, end, '@') && At(literal, at + 1, end, '"')) { at++; raw = true; open = "\""; }
                else if (At(literal, at, end, '"')) open = "\"";
                break;

            case QuoteLanguage.Java:
                if (At(literal, at, end, '"')) open = "\"";
                break;

            case QuoteLanguage.Python:
                // Prefix letters only end where the next character starts the
                // quotes, so a word that is just letters (e.g. "abc") is not
                // mistaken for a prefix.
                int k = at;
                while (k < end && k - at < 2 && char.IsAsciiLetter(literal[k])) k++;
                // Python prefixes are case-insensitive, so R"..." is read as raw.
                string prefix = literal[at..k].ToLowerInvariant();
                if (k < end && literal[k] is '"' or '\'' && prefix is "" or "r" or "u" or "b" or "f" or "br" or "rb" or "rf" or "fr")
                {
                    // A bytes or formatted prefix is refused even when combined with r.
                    if (prefix.Contains('b') || prefix.Contains('f'))
                        throw scan.Fail(at, $"The prefix \"{literal[at..k]}\" at position {at + 1} makes this a bytes or formatted string, which is not supported. Only plain, u and r strings are read.");
                    raw = prefix == "r";
                    at = k;
                    string q = literal[at].ToString();
                    // Three quotes open a triple-quoted string only when at least six characters
                    // remain from the mark, enough to open and close it. So "" (length 2) is read
                    // as an empty single-quoted string and not as an unclosed triple, while """"""
                    // (length 6) is an empty triple-quoted string.
                    open = at + 2 < end && literal[at + 1] == literal[at] && literal[at + 2] == literal[at] && end - at >= 6
                        ? q + q + q : q;
                }
                break;

            case QuoteLanguage.Go:
                if (At(literal, at, end, '`')) { raw = true; open = "`"; }
                else if (At(literal, at, end, '"')) open = "\"";
                break;

            case QuoteLanguage.C:
                int p = at;
                // u8 is tested before the single-letter prefixes because it also starts with u.
                if (literal.AsSpan(at, end - at).StartsWith("u8", StringComparison.Ordinal)) p += 2;
                else if (p < end && literal[p] is 'u' or 'U' or 'L') p++;
                if (At(literal, p, end, '"')) { at = p; open = "\""; }
                break;

            case QuoteLanguage.Sql:
                // An N or n just before the quote marks a national string. The prefix is skipped
                // and the text read as usual.
                if (at + 1 < end && literal[at] is 'N' or 'n' && literal[at + 1] == '\'') // N'text'
                    at++;
                if (At(literal, at, end, '\'')) open = "'";
                break;

            case QuoteLanguage.PowerShell:
                // Single, typographic single, double or typographic double mark.
                if (at < end && IsPsSingleQuote(literal[at])) open = "'";
                else if (at < end && IsPsDoubleQuote(literal[at])) open = "\"";
                break;
        }

        // With no marks, reading starts at 0 and runs to the full length, so surrounding space is
        // kept as part of the text and is not trimmed.
        if (open is null) { scan.Pos = 0; scan.End = literal.Length; } // no marks: read all of it
        else { scan.Pos = at + open.Length; scan.End = end; }

        int literalStart = at;
        while (true)
        {
            bool closed = ReadBody(scan, language, open, raw);
            if (open is null) break; // no marks: read to the end
            if (!closed)
                throw scan.Fail(literalStart, $"The string that opens at position {literalStart + 1} is never closed. It needs a closing {open} at the end.");
            // Only C joins adjacent literals. For every other language the loop stops after one
            // string.
            if (language != QuoteLanguage.C) break;

            // C joins literals that follow one another, with only space
            // between, into one.
            int t = scan.Pos;
            while (t < end && char.IsWhiteSpace(literal[t])) t++;
            // A run of literals ends at the first non-space character that is not a quote. Any
            // such text is then reported as trailing.
            if (!At(literal, t, end, '"')) break;
            literalStart = t;
            scan.Pos = t + 1;
        }

        // After the closing mark only trimmed trailing space may remain. Anything else usually
        // means an inner quote closed the string early.
        if (scan.Pos < end)
            throw scan.Fail(scan.Pos, $"The string ends at position {scan.Pos}, but more text follows it. A quote inside the string needs escaping.");
        return scan.Result();
    }

    private static bool At(string s, int i, int end, char c) => i < end && s[i] == c;

    /// <summary>Reads one quoted part, with the opening mark already past, up
    /// to and past its closing mark. Returns true if it was found; false only
    /// when there was no closing mark at all.</summary>
    private static bool ReadBody(Scanner s, QuoteLanguage language, string? open, bool raw)
    {
        while (!s.AtEnd)
        {
            char c = s.Text[s.Pos];

            // PowerShell is left out here because its marks include typographic quotes that an
            // exact match would miss. It is handled in its own branch below.
            if (open is not null && language is not QuoteLanguage.PowerShell && s.StartsWith(open))
            {
                // SQL and verbatim C# (@"") write the mark twice to mean one;
                // elsewhere the mark ends the string.
                if ((language == QuoteLanguage.Sql || (language == QuoteLanguage.CSharp && raw)) && s.Pos + 1 < s.End && s.Text[s.Pos + 1] == c)
                { s.Char(c); s.Pos += 2; }
                else { s.Pos += open.Length; return true; }
                continue;
            }

            if (language == QuoteLanguage.PowerShell)
            {
                // In single marks only a doubled mark is special; in double
                // marks ` escapes and $ would be replaced.
                if (open == "'" || (open is null && IsPsSingleQuote(c)))
                {
                    if (IsPsSingleQuote(c))
                    {
                        // Any two single-quote-like marks in a row stand for one character, the
                        // second of the pair. Mixed pairs such as ’' count as well.
                        if (s.Pos + 1 < s.End && IsPsSingleQuote(s.Text[s.Pos + 1]))
                        { s.Char(s.Text[s.Pos + 1]); s.Pos += 2; }
                        else if (open is null) { s.Char(c); s.Pos++; }
                        else { s.Pos++; return true; }
                    }
                    else { s.Char(c); s.Pos++; }
                    continue;
                }
                if (open == "\"")
                {
                    if (IsPsDoubleQuote(c))
                    {
                        if (s.Pos + 1 < s.End && IsPsDoubleQuote(s.Text[s.Pos + 1]))
                        { s.Char(s.Text[s.Pos + 1]); s.Pos += 2; continue; }
                        s.Pos++;
                        return true;
                    }
                    if (c == '`') { PowerShellEscape(s); continue; }
                    // $ is only refused when a variable name or expression could follow. A $
                    // before a space or at the end is kept as text.
                    if (c == '$' && s.Pos + 1 < s.End &&
                        (char.IsLetter(s.Text[s.Pos + 1]) || s.Text[s.Pos + 1] is '(' or '{' or '_'))
                        throw s.Fail(s.Pos, $"The '$' at position {s.Pos + 1} starts a variable or expression, which PowerShell would replace when it runs. Write `$ for a real dollar sign.");
                }
                s.Char(c);
                s.Pos++;
                continue;
            }

            // From here the mark is not at the cursor.
            if (c == '$' && language == QuoteLanguage.JavaScript && open == "`" && s.Pos + 1 < s.End && s.Text[s.Pos + 1] == '{')
                throw s.Fail(s.Pos, $"The \"${{\" at position {s.Pos + 1} starts a placeholder, which holds code and cannot be read back.");
            if (c == '\r' && language == QuoteLanguage.Go && raw)
            { s.Pos++; continue; } // back-quoted Go drops the carriage returns
            if (c == '\\' && !raw && language is not (QuoteLanguage.Sql))
            { Backslash(s, language); continue; }
            // In a raw Python string the backslash and the next character are both kept. This
            // means r"a\"b" reads as a\"b and the escaped quote does not close the string.
            if (c == '\\' && raw && language == QuoteLanguage.Python && s.Pos + 1 < s.End)
            { s.Char(c); s.Char(s.Text[s.Pos + 1]); s.Pos += 2; continue; }
            s.Char(c);
            s.Pos++;
        }
        return false;
    }

    private static void Backslash(Scanner s, QuoteLanguage lang)
    {
        int at = s.Pos;
        if (at + 1 >= s.End)
            throw s.Fail(at, $"The backslash at position {at + 1} is the last character. An escape needs a character after the backslash; write \\\\ for a real backslash.");
        // Escapes shared by every language are handled first. Each language then adds its own, and
        // anything left over ends in the single error below.
        char c = s.Text[at + 1];
        s.Pos = at + 2;

        switch (c)
        {
            case '\\': s.Char('\\'); return;
            case '"': s.Char('"'); return;
            case 'n': s.Char('\n'); return;
            case 'r': s.Char('\r'); return;
            case 't': s.Char('\t'); return;
            case 'b': s.Char('\b'); return;
            case 'f': s.Char('\f'); return;
            // A backslash before a line break joins the lines. CRLF counts as a single break here.
            case '\n' or '\r'
                when lang is QuoteLanguage.JavaScript or QuoteLanguage.Java or QuoteLanguage.Python or QuoteLanguage.C:
                if (c == '\r' && s.Pos < s.End && s.Text[s.Pos] == '\n') s.Pos++;
                return;
        }

        switch (lang)
        {
            case QuoteLanguage.Json:
                if (c == '/') { s.Char('/'); return; }
                if (c == 'u') { s.Utf16Unit(s.Hex(4, 4, at, "\\u", "exactly four")); return; }
                break;

            case QuoteLanguage.JavaScript:
                switch (c)
                {
                    case 'v': s.Char('\v'); return;
                    case '\'': s.Char('\''); return;
                    case '`': s.Char('`'); return;
                    // \0 is the NUL character only when no digit follows. \01 and the like fall
                    // through to the octal refusal below.
                    case '0' when s.Pos >= s.End || !char.IsAsciiDigit(s.Text[s.Pos]): s.Char('\0'); return;
                    case 'x': s.Char((char)s.Hex(2, 2, at, "\\x", "exactly two")); return;
                    case 'u':
                        if (s.Pos < s.End && s.Text[s.Pos] == '{') { s.Braced(at, "\\u{"); return; }
                        s.Utf16Unit(s.Hex(4, 4, at, "\\u", "exactly four"));
                        return;
                }
                if (char.IsAsciiDigit(c))
                    throw s.Fail(at, $"The escape \\{c} at position {at + 1} is an old octal escape, which modern JavaScript does not allow. Use \\x or \\u instead.");
                // \ before anything else is just that character.
                s.Pos = at + 1;
                s.CopyRune();
                return;

            case QuoteLanguage.CSharp:
                switch (c)
                {
                    case '\'': s.Char('\''); return;
                    case '0': s.Char('\0'); return;
                    case 'a': s.Char('\a'); return;
                    case 'v': s.Char('\v'); return;
                    case 'e': s.Char('\x1B'); return;
                    case 'u': s.Utf16Unit(s.Hex(4, 4, at, "\\u", "exactly four")); return;
                    case 'U': s.CodePoint(s.Hex(8, 8, at, "\\U", "exactly eight"), at); return;
                    // C# \x takes one to four hex digits as a single UTF-16 unit.
                    case 'x': s.Utf16Unit(s.Hex(1, 4, at, "\\x", "one to four")); return;
                }
                break;

            case QuoteLanguage.Java:
                switch (c)
                {
                    case '\'': s.Char('\''); return;
                    case 's': s.Char(' '); return;
                    case 'u':
                        // Java allows any number of u's after the backslash.
                        while (s.Pos < s.End && s.Text[s.Pos] == 'u') s.Pos++;
                        s.Utf16Unit(s.Hex(4, 4, at, "\\u", "exactly four"));
                        return;
                }
                if (c is >= '0' and <= '7')
                { s.Pos = at + 1; s.Char((char)s.Octal(c <= '3' ? 3 : 2)); return; }
                break;

            case QuoteLanguage.Python:
                switch (c)
                {
                    case '\'': s.Char('\''); return;
                    case 'a': s.Char('\a'); return;
                    case 'v': s.Char('\v'); return;
                    case 'x': s.Char((char)s.Hex(2, 2, at, "\\x", "exactly two")); return;
                    case 'u': s.Utf16Unit(s.Hex(4, 4, at, "\\u", "exactly four")); return;
                    case 'U': s.CodePoint(s.Hex(8, 8, at, "\\U", "exactly eight"), at); return;
                    case 'N': throw s.Fail(at, $"The escape \\N{{...}} at position {at + 1} names a character, which is not supported here. Use \\u or \\U with its number instead.");
                }
                // Python takes up to three octal digits as a code point, not a byte, so \777 gives
                // U+01FF.
                if (c is >= '0' and <= '7') { s.Pos = at + 1; s.CodePoint(s.Octal(3), at); return; }
                // Not an escape: keeps the backslash, then reads on.
                s.Char('\\');
                s.Pos = at + 1;
                s.CopyRune();
                return;

            case QuoteLanguage.Go:
                switch (c)
                {
                    case 'a': s.Char('\a'); return;
                    case 'v': s.Char('\v'); return;
                    case 'x': s.Byte(s.Hex(2, 2, at, "\\x", "exactly two"), at); return;
                    case 'u': s.CodePoint(s.Hex(4, 4, at, "\\u", "exactly four"), at); return;
                    case 'U': s.CodePoint(s.Hex(8, 8, at, "\\U", "exactly eight"), at); return;
                }
                if (c is >= '0' and <= '7')
                {
                    s.Pos = at + 1;
                    int digitsStart = s.Pos;
                    int value = s.Octal(3);
                    // Go octal escapes must be exactly three digits. \12 fails, and so does \400
                    // because 256 is above a byte.
                    if (s.Pos - digitsStart != 3 || value > 255)
                        throw s.Fail(at, $"The octal escape at position {at + 1} must be exactly three digits and no more than \\377.");
                    s.Byte(value, at);
                    return;
                }
                break;

            case QuoteLanguage.C:
                switch (c)
                {
                    case '\'': s.Char('\''); return;
                    case '?': s.Char('?'); return;
                    case 'a': s.Char('\a'); return;
                    case 'v': s.Char('\v'); return;
                    case 'e': s.Char('\x1B'); return;
                    case 'x':
                    {
                        // C lets \x take every hex digit that follows. Up to sixteen are read
                        // here, so a value that runs past a byte is reported and not cut short.
                        long v = s.Hex(1, 16, at, "\\x", "one or more");
                        if (v > 255)
                            throw s.Fail(at, $"The escape at position {at + 1} gives a value larger than one byte (FF). In C, \\x takes every hexadecimal digit that follows; end the string and start a new one to stop it.");
                        s.Byte(v, at);
                        return;
                    }
                    case 'u': s.CodePoint(s.Hex(4, 4, at, "\\u", "exactly four"), at); return;
                    case 'U': s.CodePoint(s.Hex(8, 8, at, "\\U", "exactly eight"), at); return;
                }
                if (c is >= '0' and <= '7')
                {
                    s.Pos = at + 1;
                    int v = s.Octal(3);
                    if (v > 255) throw s.Fail(at, $"The octal escape at position {at + 1} is larger than one byte (\\377).");
                    s.Byte(v, at);
                    return;
                }
                break;
        }

        throw s.Fail(at, $"\\{Shown(c)} at position {at + 1} is not an escape that {Name(lang)} knows. Write \\\\ for a real backslash.");
    }

    private static string Shown(char c) => c is <= ' ' or >= '\x7F' ? $" (U+{(int)c:X4})" : c.ToString();

    // `n and the like; before any other character the backtick just keeps
    // that character.
    private static void PowerShellEscape(Scanner s)
    {
        int at = s.Pos;
        if (at + 1 >= s.End)
            throw s.Fail(at, $"The backtick at position {at + 1} is the last character. An escape needs a character after it; write `` for a real backtick.");
        char c = s.Text[at + 1];
        s.Pos = at + 2;
        switch (c)
        {
            case '0': s.Char('\0'); return;
            case 'a': s.Char('\a'); return;
            case 'b': s.Char('\b'); return;
            case 'e': s.Char('\x1B'); return;
            case 'f': s.Char('\f'); return;
            case 'n': s.Char('\n'); return;
            case 'r': s.Char('\r'); return;
            case 't': s.Char('\t'); return;
            case 'v': s.Char('\v'); return;
            case 'u':
                // `u with no brace after it is just the letter u.
                if (s.Pos >= s.End || s.Text[s.Pos] != '{') break; // `u without a brace: c is the character
                s.Braced(at, "`u{");
                return;
        }
        s.Pos = at + 1; // c is the character
        s.CopyRune();
    }

    /// <summary>One shell word: single quotes, double quotes and backslashes,
    /// concatenated bit by bit. This never runs a shell; anything the shell
    /// would replace is refused.</summary>
    private static void ReadBash(Scanner s)
    {
        while (!s.AtEnd)
        {
            int at = s.Pos;
            char c = s.Text[at];
            if (c == '\'')
            {
                // The search is bounded by End, so a closing quote in trimmed space beyond End
                // does not count.
                int close = s.Text.IndexOf('\'', at + 1, s.End - at - 1);
                if (close < 0) throw s.Fail(at, $"The single-quoted part that opens at position {at + 1} is never closed. It needs a closing ' at the end.");
                // Inside single quotes every character is literal, including backslashes and $.
                s.Chars(at + 1, close);
                s.Pos = close + 1;
            }
            else if (c == '$' && at + 1 < s.End && s.Text[at + 1] == '\'')
            {
                // $'...' has its own escapes; scan to the close.
                s.Pos = at + 2;
                bool closed = false;
                while (!s.AtEnd)
                {
                    char ch = s.Text[s.Pos];
                    if (ch == '\'') { s.Pos++; closed = true; break; }
                    if (ch == '\\') BashAnsiEscape(s);
                    else { s.Char(ch); s.Pos++; }
                }
                if (!closed) throw s.Fail(at, $"The $'...' part that opens at position {at + 1} is never closed. It needs a closing ' at the end.");
            }
            else if (c == '"' || (c == '$' && at + 1 < s.End && s.Text[at + 1] == '"'))
            {
                s.Pos = at + (c == '$' ? 2 : 1);
                bool closed = false;
                while (!s.AtEnd)
                {
                    char ch = s.Text[s.Pos];
                    if (ch == '"') { s.Pos++; closed = true; break; }
                    if (ch == '\\' && s.Pos + 1 < s.End)
                    {
                        char d = s.Text[s.Pos + 1];
                        // Inside double quotes, a backslash only escapes ", $, \, ` and a newline.
                        // Before anything else both the backslash and the character are kept.
                        if (d is '"' or '$' or '\\' or '`') { s.Char(d); s.Pos += 2; continue; }
                        if (d == '\n') { s.Pos += 2; continue; } // line continuation
                        s.Char('\\'); s.Pos++;
                        continue;
                    }
                    BashExpansionCheck(s);
                    s.Char(ch);
                    s.Pos++;
                }
                if (!closed) throw s.Fail(at, $"The double-quoted part that opens at position {at + 1} is never closed. It needs a closing \" at the end.");
            }
            else if (c == '\\')
            {
                if (at + 1 >= s.End)
                    throw s.Fail(at, $"The backslash at position {at + 1} is the last character. An escape needs a character after it; write \\\\ for a real backslash.");
                // An unquoted backslash before a newline joins the lines and adds nothing.
                if (s.Text[at + 1] == '\n') { s.Pos = at + 2; continue; }
                s.Pos = at + 1;
                s.CopyRune();
            }
            else
            {
                BashExpansionCheck(s);
                s.Char(c);
                s.Pos++;
            }
        }
    }

    // Unquoted or in double quotes, $VAR, $(cmd) and `cmd` would be replaced
    // when the shell runs. A single-quoted part holds them as text.
    private static void BashExpansionCheck(Scanner s)
    {
        char c = s.Text[s.Pos];
        if (c == '`')
            throw s.Fail(s.Pos, $"The backtick at position {s.Pos + 1} starts a command, which the shell would run and replace. Put the text in single quotes, or write \\` for a real backtick.");
        if (c == '$' && s.Pos + 1 < s.End)
        {
            char n = s.Text[s.Pos + 1];
            // $ before any of these would start a parameter, special variable or command. $ before
            // anything else, or at the end, is a real dollar sign.
            if (char.IsAsciiLetterOrDigit(n) || n is '{' or '(' or '!' or '@' or '*' or '#' or '?' or '-' or '_' or '$')
                throw s.Fail(s.Pos, $"The '$' at position {s.Pos + 1} starts a variable or command, which the shell would replace when it runs. Put the text in single quotes, or write \\$ for a real dollar sign.");
        }
    }

    private static void BashAnsiEscape(Scanner s)
    {
        int at = s.Pos;
        // A trailing backslash inside $'...' with nothing after it is kept as a plain backslash.
        if (at + 1 >= s.End) { s.Char('\\'); s.Pos++; return; }
        char c = s.Text[at + 1];
        s.Pos = at + 2;
        switch (c)
        {
            case 'a': s.Char('\a'); return;
            case 'b': s.Char('\b'); return;
            case 'E' or 'e': s.Char('\x1B'); return;
            case 'f': s.Char('\f'); return;
            case 'n': s.Char('\n'); return;
            case 'r': s.Char('\r'); return;
            case 't': s.Char('\t'); return;
            case 'v': s.Char('\v'); return;
            case '\\': s.Char('\\'); return;
            case '\'': s.Char('\''); return;
            case '"': s.Char('"'); return;
            case '?': s.Char('?'); return;
            case 'x' when s.Pos < s.End && char.IsAsciiHexDigit(s.Text[s.Pos]):
                BashByte((int)s.Hex(1, 2, at, "\\x", "one or two"), s, at);
                return;
            case 'u' when s.Pos < s.End && char.IsAsciiHexDigit(s.Text[s.Pos]):
                BashCodePoint(s.Hex(1, 4, at, "\\u", "one to four"), s, at);
                return;
            case 'U' when s.Pos < s.End && char.IsAsciiHexDigit(s.Text[s.Pos]):
                BashCodePoint(s.Hex(1, 8, at, "\\U", "one to eight"), s, at);
                return;
            case 'c' when s.Pos < s.End: // \cx: caret control char
                // The caret form takes the low five bits: \cA and \ca both give 1, and \c? gives
                // DEL. \c@ gives 0, which BashByte refuses as NUL.
                BashByte(s.Text[s.Pos] is '?' ? 0x7F : s.Text[s.Pos] & 0x1F, s, at);
                s.Pos++;
                return;
        }
        if (c is >= '0' and <= '7')
        {
            // $'\NNN' is at most three digits.
            s.Pos = at + 1;
            // Only the low byte is kept, so \777 (511) becomes 0xFF, the same way Bash wraps it.
            BashByte(s.Octal(3) & 0xFF, s, at);
            return;
        }
        // Before anything else the backslash stays, followed by the character.
        s.Char('\\');
        s.Pos = at + 1;
        s.CopyRune();
    }

    private static void BashByte(int value, Scanner s, int at)
    {
        if (value == 0) throw s.Fail(at, $"The escape at position {at + 1} gives a NUL character, which a Bash string cannot hold.");
        s.Byte(value, at);
    }

    private static void BashCodePoint(long value, Scanner s, int at)
    {
        if (value == 0) throw s.Fail(at, $"The escape at position {at + 1} gives a NUL character, which a Bash string cannot hold.");
        s.CodePoint(value, at);
    }

    // Holds the cursor and the output. Escapes for raw bytes gather until
    // something else is written, then are read as UTF-8.
    private sealed class Scanner
    {
        public readonly string Text;
        public int Pos;
        public int End;
        private readonly StringBuilder _out;
        private readonly List<byte> _bytes;
        private int _bytesAt;

        public Scanner(string text)
        {
            Text = text;
            End = text.Length;
            _out = new StringBuilder(text.Length);
            _bytes = [];
        }

        public bool AtEnd => Pos >= End;

        /// <summary>
        /// An ordinal match that never reads past End, so a closing mark lying in trimmed space is
        /// not seen.
        /// </summary>
        public bool StartsWith(string s) => Pos + s.Length <= End && string.CompareOrdinal(Text, Pos, s, 0, s.Length) == 0;

        public InputException Fail(int at, string message) => TextBytes.At(Text, at, message);

        public void Char(char c) { Flush(); _out.Append(c); }

        public void Chars(int from, int to) { Flush(); _out.Append(Text, from, to - from); }

        // \ followed by a character the language does not know: that character,
        // taken whole in case it is half of a surrogate pair.
        public void CopyRune()
        {
            Flush();
            _out.Append(Text[Pos]);
            // A high surrogate is taken together with its low partner so the escaped character is
            // never split in two.
            if (char.IsHighSurrogate(Text[Pos]) && Pos + 1 < End && char.IsLowSurrogate(Text[Pos + 1]))
                _out.Append(Text[++Pos]);
            Pos++;
        }

        /// <summary>One UTF-16 unit, as from \uXXXX; two in a row for a
        /// surrogate pair join up in the output.</summary>
        public void Utf16Unit(long unit)
        {
            Flush();
            _out.Append((char)unit);
        }

        public void CodePoint(long value, int at)
        {
            if (value > 0x10FFFF) throw Fail(at, $"The escape at position {at + 1} gives the number {value:X}, which is beyond the last Unicode character (10FFFF).");
            if (value is >= 0xD800 and <= 0xDFFF) throw Fail(at, $"The escape at position {at + 1} gives {value:X4}, which is half of a surrogate pair and not a character on its own.");
            Flush();
            _out.Append(char.ConvertFromUtf32((int)value));
        }

        /// <summary>One raw byte, from \x or octal escapes in Go, C and Bash.
        /// A byte under 128 is its character; the rest join the bytes that are
        /// being gathered toward a character.</summary>
        public void Byte(long value, int at)
        {
            // A byte under 0x80 goes through Char, which flushes first. An ASCII byte escape
            // therefore ends the current run of gathered bytes, and that run must already be
            // complete UTF-8.
            if (value < 0x80) { Char((char)value); return; }
            // _bytesAt records where the run started, so a decode error points at the first escape
            // of the run and not the last.
            if (_bytes.Count == 0) _bytesAt = at;
            _bytes.Add((byte)value);
        }

        /// <summary>Reads up to `max` hex digits and fails on fewer than `min`.
        /// A value that grows too large is held at int.MaxValue, so it stays
        /// out of range.</summary>
        public long Hex(int min, int max, int at, string intro, string howMany)
        {
            int n = 0;
            long v = 0;
            while (n < max && Pos < End && char.IsAsciiHexDigit(Text[Pos]))
            {
                char c = Text[Pos++];
                // Once the value passes 0x10FFFFFF it is pinned at int.MaxValue instead of growing
                // further. This keeps a long C \x run such as sixteen F's from overflowing a long,
                // and the pinned value still fails every range check (above 255, above 10FFFF).
                v = v > 0x10FFFFFFL ? int.MaxValue : v * 16 + (c <= '9' ? c - '0' : (c | 32) - 'a' + 10);
                n++;
            }
            if (n < min)
                throw Fail(at, $"The escape starting at position {at + 1} is not complete. After {intro} come {howMany} hexadecimal digits.");
            return v;
        }

        /// <summary>\u{XXXXXX}: one to six digits and a closing brace.</summary>
        public void Braced(int at, string intro)
        {
            Pos++; // the brace
            int from = Pos;
            long v = Hex(1, 8, at, intro, "one to six");
            // Hex reads up to eight digits, so seven or eight digits are caught here by the count
            // as well as by the missing brace.
            if (Pos >= End || Text[Pos] != '}' || Pos - from > 6)
                throw Fail(at, $"The escape starting at position {at + 1} is not complete. After {intro} come one to six hexadecimal digits and a closing }}.");
            Pos++;
            CodePoint(v, at);
        }

        /// <summary>Up to `max` octal digits. The value is left to the
        /// caller, which knows whether a character or a byte goes there.</summary>
        public int Octal(int max)
        {
            int n = 0, v = 0;
            while (n < max && Pos < End && Text[Pos] is >= '0' and <= '7')
            {
                v = v * 8 + (Text[Pos++] - '0');
                n++;
            }
            return v;
        }

        /// <summary>
        /// Every method that writes to _out calls this first. Gathered bytes therefore land before
        /// whatever comes after them, and a run of byte escapes is decoded as one unit, so
        /// multi-byte characters split across escapes are joined.
        /// </summary>
        private void Flush()
        {
            if (_bytes.Count == 0) return;
            try
            {
                // throwOnInvalidBytes makes bad sequences fail instead of turning into U+FFFD. For
                // example, \xC3\xA9 decodes to é, but a lone \xC3 followed by a plain character is
                // refused.
                _out.Append(new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(_bytes.ToArray()));
            }
            catch (DecoderFallbackException)
            {
                throw Fail(_bytesAt, $"The byte escapes starting at position {_bytesAt + 1} do not form valid UTF-8 text, so they cannot be shown as characters.");
            }
            _bytes.Clear();
        }

        public string Result() { Flush(); return _out.ToString(); }
    }
}
