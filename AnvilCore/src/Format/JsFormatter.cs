using System.Text;

namespace Anvil.Core.Format;

/// <summary>Lays JavaScript out one statement per line, indented by block depth (<see cref="Format"/>), or squeezes
/// it onto as few characters as it safely can (<see cref="Minify"/>). A scan, not a parse: strings, template
/// literals (with their <c>${…}</c> parts), regular-expression literals and kept comments are written as they
/// stand, nothing is renamed or rewritten, and only the whitespace between tokens changes - a line break stays
/// wherever automatic semicolon insertion may need it.</summary>
public static class JsFormatter
{
    /// <summary>Formats the whole of <paramref name="code"/> according to <paramref name="options"/>,
    /// checking <paramref name="work"/> every 4,096 characters so a large file's run can be cancelled.
    /// Every line break of the source is kept; breaks are only added, after <c>;</c>, around blocks and
    /// in object literals that do not fit on one line.</summary>
    public static string Format(string code, JsFormatOptions? options = null, Work? work = null)
    {
        ArgumentNullException.ThrowIfNull(code);
        var lexer = new Lexer(code, work ?? Work.None);
        var tokens = lexer.Scan();
        return new Layout(code, tokens, options ?? new JsFormatOptions(), lexer.Tail).Go();
    }

    /// <summary>Minifies <paramref name="code"/>: comments go (a <c>/*!</c> one stays when
    /// <paramref name="keepImportantComments"/> is set), and so does every space or line break two tokens
    /// can do without, and a <c>;</c> right before a <c>}</c>. Null when a comment, string, template literal
    /// or regular expression is never closed - a sign a <c>/</c> was misread, so nothing can be squeezed
    /// safely - with the reason, its line offset by <paramref name="lineOffset"/>, added to
    /// <paramref name="notes"/>.</summary>
    internal static string? Minify(string code, bool keepImportantComments, Work work, List<string> notes, int lineOffset = 0)
    {
        var lexer = new Lexer(code, work);
        var tokens = lexer.Scan();
        if (lexer.OpenAt >= 0)
        {
            notes.Add($"The {lexer.OpenWhat} that starts on line {InputException.Locate(code.AsSpan(), lexer.OpenAt).Line + lineOffset} "
                    + "is never closed, so where it ends cannot be told for certain.");
            return null;
        }

        var sb = new StringBuilder(code.Length);
        Tok? last = null;
        var breaks = 0;
        for (var k = 0; k < tokens.Count; k++)
        {
            var t = tokens[k];
            breaks += t.Breaks;
            bool comment = t.Kind is Kind.LineComment or Kind.Comment;
            // A hashbang is a line comment only the first line may hold; it stays, on its own line.
            if (comment && !(t.Start == 0 && t.Text.StartsWith("#!", StringComparison.Ordinal))
                        && !(keepImportantComments && t.Text.StartsWith("/*!", StringComparison.Ordinal)))
            {
                // A dropped comment that spans lines still counts as a line break.
                if (t.Text.AsSpan().IndexOfAny("\n\r\u2028\u2029") >= 0) breaks++;
                continue;
            }

            // A ; right before a } is left to automatic semicolon insertion - unless it is an empty
            // statement, after the condition of an if, for or while, or after else.
            if (t is { Kind: Kind.Punct, Text: ";" } && k + 1 < tokens.Count && tokens[k + 1] is { Kind: Kind.Punct, Text: "}" }
                && last is not null && Ender(last) && !last.Control && last.Text != "else")
                continue;

            if (last is not null)
            {
                // A line break of the source stays where the code before it could end a statement and the
                // code after it could start one, and after a kept comment.
                if (last.Kind == Kind.LineComment || breaks > 0 && (last.Kind == Kind.Comment || Ender(last) && Starter(t)))
                    sb.Append('\n');
                else if (MustSeparate(code, last, t)) sb.Append(' ');
            }

            sb.Append(t.Text);
            last = t;
            breaks = 0;
        }

        return sb.ToString();
    }

    /// <summary>Words after which an operand comes: a <c>/</c> there starts a regular expression, and a
    /// <c>+</c> or <c>-</c> is a sign.</summary>
    static readonly HashSet<string> OperandAfter = ["return", "typeof", "instanceof", "in", "of", "new", "delete", "void",
        "throw", "case", "do", "else", "yield", "await", "extends"];

    /// <summary>Words after which a <c>{</c> opens an object literal or a pattern, not a block.</summary>
    static readonly HashSet<string> ObjectAfter = [.. OperandAfter.Except(["do", "else"]), "const", "let", "var", "export", "import", "default"];

    /// <summary>Words written with a space before a <c>(</c> that follows them.</summary>
    static readonly HashSet<string> SpaceBeforeParen = [.. OperandAfter, "if", "for", "while", "switch", "catch", "with", "async"];

    /// <summary>Words written with a space before a <c>[</c> or a template literal that follows them.</summary>
    static readonly HashSet<string> SpaceBeforeBracket = [.. OperandAfter, "const", "let", "var", "static", "get", "set", "async", "export", "default"];

    /// <summary>Punctuators of more than one character, longest first.</summary>
    static readonly string[] Punctuators = [">>>=", "...", "===", "!==", "**=", "<<=", ">>=", ">>>", "&&=", "||=", "??=", "=>",
        "==", "!=", "<=", ">=", "&&", "||", "??", "?.", "++", "--", "+=", "-=", "*=", "/=", "%=", "&=", "|=", "^=", "**", "<<", ">>"];

    static bool IsNewline(char c) => c is '\n' or '\r' or '\u2028' or '\u2029';

    static bool IsSpace(char c) => c is ' ' or '\t' or '\v' or '\f' or '\u00A0' or '\uFEFF' || c > 0x7F && char.IsSeparator(c);

    /// <summary>A character of an identifier or number: ASCII letters and digits, <c>$</c>, <c>_</c>,
    /// <c>\</c> of an escape, <c>#</c> of a private name, and any character past ASCII.</summary>
    static bool IsWordChar(char c) => char.IsAsciiLetterOrDigit(c) || c is '$' or '_' or '\\' or '#' || c > 0x7F && !IsSpace(c) && !IsNewline(c);

    /// <summary>Whether <paramref name="t"/> is the word <paramref name="words"/> holds, and not a property name.</summary>
    static bool Is(Tok? t, HashSet<string> words) => t is { Kind: Kind.Word, Name: false } && words.Contains(t.Text);

    /// <summary>Whether a statement could end with <paramref name="t"/>.</summary>
    static bool Ender(Tok t) => t.Kind is not (Kind.Punct or Kind.Comment or Kind.LineComment) || t.Text is ")" or "]" or "}" or "++" or "--";

    /// <summary>Whether a statement could start with <paramref name="t"/>.</summary>
    static bool Starter(Tok t) => t.Kind switch
    {
        Kind.Word => t.Text is not ("catch" or "finally"),
        Kind.Punct => t.Text is "(" or "[" or "{" or "+" or "-" or "++" or "--" or "!" or "~" or "@",
        Kind.Comment or Kind.LineComment => false,
        _ => true,
    };

    /// <summary>Whether <paramref name="a"/> and <paramref name="b"/> written together would read as something
    /// else: two words or numbers, <c>+ +</c>, <c>- -</c>, <c>/ /</c> (a comment), <c>&lt;!</c> and
    /// <c>-&gt;</c> (HTML-like comments), or a number and a <c>.</c>.</summary>
    static bool MustSeparate(string s, Tok a, Tok b)
    {
        char x = s[a.End - 1], y = s[b.Start];
        return IsWordChar(x) && IsWordChar(y) || x is '+' or '-' && y == x || x == '/' && y is '/' or '*'
            || x == '<' && y == '!' || x == '-' && y == '>' || a.Kind == Kind.Number && y == '.';
    }

    enum Kind : byte { Word, Number, Text, Template, Regex, Punct, LineComment, Comment }

    /// <summary>One token: its kind, where it stands, how many line breaks came before it (since the token or
    /// comment before it), and what the scan worked out about it.</summary>
    sealed class Tok(Kind kind, int start, int end, int breaks, string text)
    {
        public readonly Kind Kind = kind;
        public readonly int Start = start, End = end, Breaks = breaks;
        public readonly string Text = text;

        /// <summary>For <c>{</c>, <c>(</c> and <c>[</c>: the index of the token that closes it, or -1.</summary>
        public int Match = -1;

        /// <summary>For <c>{</c> and its <c>}</c>: a block, not an object literal or pattern.</summary>
        public bool Block;

        /// <summary>For <c>(</c> and its <c>)</c>: the condition of an <c>if</c>, <c>while</c>, <c>for</c> or <c>with</c>.</summary>
        public bool Control;

        /// <summary>For <c>+</c>, <c>-</c>, <c>++</c> and <c>--</c>: a sign or prefix, not a binary or postfix operator.</summary>
        public bool Prefix;

        /// <summary>For <c>:</c>: the one of a <c>? :</c>.</summary>
        public bool Ternary;

        /// <summary>For a word: a property name after <c>.</c> or <c>?.</c>, never a keyword.</summary>
        public bool Name;
    }

    /// <summary>An open bracket while scanning: what opened it, its token's index, and how many <c>?</c> in it
    /// still wait for their <c>:</c>.</summary>
    sealed class Frame(char open, int index, bool block)
    {
        public readonly char Open = open;
        public readonly int Index = index;
        public readonly bool Block = block;
        public int Questions;
    }

    /// <summary>Cuts the source into tokens. Whether a <c>/</c> starts a regular expression or divides is told
    /// by the token before it, as is whether a <c>{</c> opens a block.</summary>
    sealed class Lexer(string s, Work work)
    {
        int _check;

        /// <summary>Where the first comment, string, template literal or regular expression that is never closed
        /// starts, or -1; <see cref="OpenWhat"/> names it.</summary>
        public int OpenAt { get; private set; } = -1;

        public string OpenWhat { get; private set; } = "";

        /// <summary>How many line breaks follow the last token.</summary>
        public int Tail { get; private set; }

        public List<Tok> Scan()
        {
            var i = 0;
            return Scan(ref i, nested: false);
        }

        /// <summary>Scans from <paramref name="i"/> to the end, or - <paramref name="nested"/>, inside a template
        /// literal's <c>${</c> - to the <c>}</c> that closes it, leaving <paramref name="i"/> there.</summary>
        List<Tok> Scan(ref int i, bool nested)
        {
            var toks = new List<Tok>();
            var frames = new List<Frame> { new('\0', -1, true) };
            Tok? prev = null;
            int n = s.Length, breaks = 0;

            while (i < n)
            {
                if (!nested && i >= _check)
                {
                    work.Check();
                    work.Report(i, n);
                    _check = i + 4096;
                }

                char c = s[i];
                if (IsNewline(c))
                {
                    // A CRLF pair counts as one line break.
                    if (c != '\r' || i + 1 >= n || s[i + 1] != '\n') breaks++;
                    i++;
                    continue;
                }

                if (IsSpace(c))
                {
                    i++;
                    continue;
                }

                if (nested && c == '}' && frames.Count == 1) break;

                int start = i;
                Kind kind;
                if (c == '/' && i + 1 < n && s[i + 1] == '/' || i == 0 && c == '#' && n > 1 && s[1] == '!')
                {
                    while (i < n && !IsNewline(s[i])) i++;
                    kind = Kind.LineComment;
                }
                else if (c == '/' && i + 1 < n && s[i + 1] == '*')
                {
                    int end = s.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    if (end < 0) Open(i, "comment");
                    i = end < 0 ? n : end + 2;
                    kind = Kind.Comment;
                }
                else if (c is '"' or '\'')
                {
                    i = StringEnd(i);
                    kind = Kind.Text;
                }
                else if (c == '`')
                {
                    i = TemplateEnd(i);
                    kind = Kind.Template;
                }
                else if (c == '/' && OperandNext(prev))
                {
                    i = RegexEnd(i);
                    kind = Kind.Regex;
                }
                else if (char.IsAsciiDigit(c) || c == '.' && i + 1 < n && char.IsAsciiDigit(s[i + 1]))
                {
                    i = NumberEnd(i);
                    kind = Kind.Number;
                }
                else if (IsWordChar(c))
                {
                    while (i < n && IsWordChar(s[i]))
                    {
                        // A \u{…} escape is part of the word, braces and all.
                        if (s[i] == '\\' && i + 2 < n && s[i + 1] == 'u' && s[i + 2] == '{')
                        {
                            int close = s.IndexOf('}', i);
                            i = close < 0 ? n : close + 1;
                        }
                        else i++;
                    }

                    kind = Kind.Word;
                }
                else
                {
                    i += PunctLength(i);
                    kind = Kind.Punct;
                }

                var tok = new Tok(kind, start, i, breaks, s[start..i]);
                breaks = 0;
                if (kind is Kind.LineComment or Kind.Comment)
                {
                    toks.Add(tok);
                    continue;
                }

                if (kind == Kind.Word) tok.Name = prev is { Kind: Kind.Punct, Text: "." or "?." };
                if (kind == Kind.Punct) Punct(tok, prev, frames, toks);
                toks.Add(tok);
                prev = tok;
            }

            if (!nested) Tail = breaks;
            return toks;
        }

        /// <summary>Works out what a punctuator <paramref name="tok"/> is, and keeps the open brackets.</summary>
        static void Punct(Tok tok, Tok? prev, List<Frame> frames, List<Tok> toks)
        {
            switch (tok.Text)
            {
                case "{" or "(" or "[":
                    tok.Block = tok.Text == "{" && BlockNext(prev, frames[^1]);
                    tok.Control = tok.Text == "(" && prev is { Kind: Kind.Word, Name: false, Text: "if" or "while" or "for" or "with" };
                    frames.Add(new Frame(tok.Text[0], toks.Count, tok.Block));
                    break;
                case "}" or ")" or "]":
                    // A closer that closes nothing is left as it is; any other closes the innermost bracket,
                    // whichever kind it is.
                    if (frames.Count == 1) break;
                    var open = toks[frames[^1].Index];
                    frames.RemoveAt(frames.Count - 1);
                    open.Match = toks.Count;
                    tok.Block = open.Block;
                    tok.Control = open.Control;
                    break;
                case "?":
                    frames[^1].Questions++;
                    break;
                case ":" when frames[^1].Questions > 0:
                    frames[^1].Questions--;
                    tok.Ternary = true;
                    break;
                case "+" or "-":
                    tok.Prefix = OperandNext(prev);
                    break;
                case "++" or "--":
                    // After a line break, ++ and -- always belong to what follows them.
                    tok.Prefix = OperandNext(prev) || tok.Breaks > 0;
                    break;
            }
        }

        /// <summary>Whether an operand is due after <paramref name="p"/>, the token before: a <c>/</c> there
        /// starts a regular expression. After <c>)</c> only when it closes a control condition, and after
        /// <c>}</c> only when it closes a block.</summary>
        static bool OperandNext(Tok? p) => p is null || p.Kind switch
        {
            Kind.Word => Is(p, OperandAfter),
            Kind.Punct => p.Text switch { ")" => p.Control, "]" => false, "}" => p.Block, "++" or "--" => p.Prefix, _ => true },
            _ => false,
        };

        /// <summary>Whether a <c>{</c> after <paramref name="p"/>, inside <paramref name="frame"/>, opens a block:
        /// at the start, after <c>;</c>, a brace, <c>)</c>, <c>=&gt;</c>, a label's or <c>case</c>'s colon,
        /// or a word other than one that takes an expression.</summary>
        static bool BlockNext(Tok? p, Frame frame) => p is null || p.Kind switch
        {
            Kind.Word => !Is(p, ObjectAfter),
            Kind.Punct => p.Text is ";" or "{" or "}" or ")" or "=>" || p.Text == ":" && !p.Ternary && frame.Block,
            _ => false,
        };

        void Open(int at, string what)
        {
            if (OpenAt >= 0) return;

            OpenAt = at;
            OpenWhat = what;
        }

        /// <summary>Where the string starting at <paramref name="i"/> ends, one past its closing quote; an
        /// unescaped line break ends it unclosed, as does the end of the input.</summary>
        int StringEnd(int i)
        {
            int start = i, n = s.Length;
            char quote = s[i++];
            while (i < n)
            {
                char c = s[i];
                if (c == '\\')
                {
                    // An escaped CRLF is one line continuation.
                    i += i + 2 < n && s[i + 1] == '\r' && s[i + 2] == '\n' ? 3 : 2;
                    continue;
                }

                if (c == quote) return i + 1;
                if (c is '\n' or '\r') break;

                i++;
            }

            Open(start, "quoted string");
            return Math.Min(i, n);
        }

        /// <summary>Where the template literal starting at <paramref name="i"/> ends, one past its closing
        /// backtick: each <c>${…}</c> in it is scanned as code, so braces, strings and templates inside it
        /// do not end it early.</summary>
        int TemplateEnd(int i)
        {
            int start = i, n = s.Length;
            i++;
            while (i < n)
            {
                char c = s[i];
                if (c == '\\') i += 2;
                else if (c == '`') return i + 1;
                else if (c == '$' && i + 1 < n && s[i + 1] == '{')
                {
                    i += 2;
                    Scan(ref i, nested: true);
                    // Past the } that closed it.
                    i++;
                }
                else i++;
            }

            Open(start, "template literal");
            return n;
        }

        /// <summary>Where the regular expression starting at <paramref name="i"/> ends, flags included: a
        /// <c>/</c> inside a <c>[…]</c> class or escaped does not end it, and a line break ends it unclosed.</summary>
        int RegexEnd(int i)
        {
            int start = i, n = s.Length;
            var inClass = false;
            i++;
            while (i < n && !IsNewline(s[i]))
            {
                char c = s[i];
                if (c == '\\' && i + 1 < n && !IsNewline(s[i + 1])) i++;
                else if (c == '[') inClass = true;
                else if (c == ']') inClass = false;
                else if (c == '/' && !inClass)
                {
                    i++;
                    while (i < n && IsWordChar(s[i])) i++;
                    return i;
                }

                i++;
            }

            Open(start, "regular expression");
            return i;
        }

        /// <summary>Where the number starting at <paramref name="i"/> ends: its digits, letters, dots,
        /// underscores, and the sign of a decimal exponent.</summary>
        int NumberEnd(int i)
        {
            int n = s.Length;
            bool hex = s[i] == '0' && i + 1 < n && s[i + 1] is 'x' or 'X';
            i++;
            while (i < n && (IsWordChar(s[i]) || s[i] == '.' || !hex && s[i] is '+' or '-' && s[i - 1] is 'e' or 'E')) i++;
            return i;
        }

        /// <summary>The length of the punctuator at <paramref name="i"/>: the longest that fits, where a
        /// <c>?.</c> before a digit is a <c>?</c> and a number.</summary>
        int PunctLength(int i)
        {
            foreach (var p in Punctuators)
            {
                if (string.CompareOrdinal(s, i, p, 0, p.Length) == 0
                    && !(p == "?." && i + 2 < s.Length && char.IsAsciiDigit(s[i + 2])))
                    return p.Length;
            }

            return char.IsHighSurrogate(s[i]) && i + 1 < s.Length ? 2 : 1;
        }
    }

    /// <summary>Lays the tokens out. Every line break of the source stays (two or more become one blank
    /// line); a line also ends after a statement's <c>;</c>, a label's colon, a line comment and a block's
    /// <c>{</c>, and before and after its <c>}</c>. An object literal stays on one line unless it is long,
    /// holds a block or a line break; otherwise it gets one entry per line.</summary>
    sealed class Layout(string s, List<Tok> toks, JsFormatOptions opt, int tail)
    {
        const int OneLineLimit = 60;

        readonly StringBuilder _out = new(s.Length + s.Length / 4 + 16);
        readonly string _nl = WebText.NewLineOf(s), _unit = WebText.IndentUnit(opt.UseTabs, opt.IndentSize);

        /// <summary>The open brackets: the index of the token that opened each and of the one that closes it,
        /// the indent of lines inside it, and whether it is laid out one entry per line.</summary>
        readonly List<(int Open, int Close, int Indent, bool Lines)> _open = [];

        int _lineIndent;

        public string Go()
        {
            var pending = false;
            for (var k = 0; k < toks.Count; k++)
            {
                var t = toks[k];
                var prev = k > 0 ? toks[k - 1] : null;

                // A comment with no line break before it stays on the line it follows.
                if (prev is not null && t.Kind is Kind.LineComment or Kind.Comment && t.Breaks == 0)
                {
                    _out.Append(' ').Append(t.Text);
                    pending |= t.Kind == Kind.LineComment;
                    continue;
                }

                bool closer = t.Kind == Kind.Punct && t.Text is "}" or ")" or "]" && _open.Count > 0 && _open[^1].Close == k;
                bool afterOpen = _open.Count > 0 && _open[^1].Open == k - 1;
                if (prev is not null && !(closer && afterOpen) && (pending || t.Breaks > 0 || closer && _open[^1].Lines))
                {
                    _out.Append(_nl);
                    // Never a blank line straight after an opening bracket or before a closing one.
                    if (t.Breaks > 1 && !closer && !afterOpen) _out.Append(_nl);

                    _lineIndent = closer ? _open[^1].Indent - 1 : _open.Count > 0 ? _open[^1].Indent : 0;
                    for (var d = 0; d < _lineIndent; d++) _out.Append(_unit);
                }
                else if (prev is not null && !(closer && afterOpen) && Spaced(prev, t)) _out.Append(' ');

                _out.Append(t.Text);
                pending = false;

                var opener = -1;
                if (closer)
                {
                    opener = _open[^1].Open;
                    _open.RemoveAt(_open.Count - 1);
                }

                if (t.Kind != Kind.Punct) continue;

                var lines = _open.Count == 0 || _open[^1].Lines;
                var block = _open.Count == 0 || toks[_open[^1].Open].Block;
                switch (t.Text)
                {
                    case "{" or "(" or "[":
                        var multi = t.Text == "{" && (t.Block || !OneLine(k));
                        // One level in from the line it opens on, or from the bracket it opens in if that is less:
                        // a block opened on a condition's continuation line is not pushed further in.
                        _open.Add((k, t.Match, Math.Min(_lineIndent, _open.Count > 0 ? _open[^1].Indent : 0) + 1, multi));
                        pending = multi;
                        break;
                    case "}" when t.Block && closer:
                        pending = !Continues(k, opener);
                        break;
                    case ";":
                        pending = lines;
                        break;
                    case ",":
                        // One entry per line in an object literal too long for one.
                        pending = lines && !block;
                        break;
                    case ":" when !t.Ternary:
                        // A label's or case's colon, in a block rather than an object literal.
                        pending = block;
                        break;
                }
            }

            if (tail > 0 && _out.Length > 0) _out.Append(_nl);
            return _out.ToString();
        }

        /// <summary>Whether the object literal opened at <paramref name="k"/> fits on one line: closed, short,
        /// and holding no block, no <c>;</c>, no line comment and no line break.</summary>
        bool OneLine(int k)
        {
            int close = toks[k].Match, length = 0;
            if (close < 0 || toks[close].Breaks > 0) return false;

            for (var j = k + 1; j < close; j++)
            {
                var u = toks[j];
                if (u.Breaks > 0 || u.Kind == Kind.LineComment || u.Kind == Kind.Punct && (u.Text == ";" || u.Text == "{" && u.Block))
                    return false;

                length += u.End - u.Start + 1;
                if (length > OneLineLimit) return false;
            }

            return true;
        }

        /// <summary>Whether what follows the block closed at <paramref name="k"/> (opened at
        /// <paramref name="open"/>) belongs on the same line: a call or a punctuator that cannot start a
        /// statement, <c>else</c>, <c>catch</c>, <c>finally</c>, or the <c>while</c> of a <c>do</c>.</summary>
        bool Continues(int k, int open)
        {
            if (k + 1 >= toks.Count) return true;

            var next = toks[k + 1];
            if (next.Kind == Kind.Punct) return next.Text == "(" || !Starter(next);
            if (next.Kind != Kind.Word || next.Name) return false;
            if (next.Text is "else" or "catch" or "finally") return true;

            return next.Text == "while" && open > 0 && toks[open - 1].Text == "do";
        }

        /// <summary>Whether a space stands between <paramref name="a"/> and <paramref name="b"/> on one line:
        /// around operators, after commas and keywords; not inside brackets, around <c>.</c>, after a sign or
        /// before a postfix, a call's <c>(</c>, an index's <c>[</c> or a tag's template.</summary>
        bool Spaced(Tok a, Tok b)
        {
            if (a.Kind is Kind.Comment or Kind.LineComment || MustSeparate(s, a, b)) return true;

            string x = a.Kind == Kind.Punct ? a.Text : "", y = b.Kind == Kind.Punct ? b.Text : "";
            if (y is "," or ";" or ")" or "]" or "." or "?.") return false;
            if (x is "(" or "[" or "." or "?." or "..." or "!" or "~" or "@") return false;
            if (x is "+" or "-" or "++" or "--" && a.Prefix) return false;
            if (y is "++" or "--" && !b.Prefix) return false;
            if (y == ":") return b.Ternary;
            if (y is "(" or "[" || b.Kind == Kind.Template)
            {
                return a.Kind switch
                {
                    Kind.Word => Is(a, y == "(" ? SpaceBeforeParen : SpaceBeforeBracket),
                    Kind.Punct => x is not (")" or "]" or "}") || a.Control,
                    _ => a.Kind == Kind.Number,
                };
            }

            return true;
        }
    }
}
