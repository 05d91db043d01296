/*
 * Turns SQL text into tokens with a hand-written scanner, then writes them back out either as
 * indented clause-per-line text or as one compact stream. Lex records, for each token, whether
 * whitespace or a line break preceded it, and a second pass blanks the upper-case form of dotted
 * name parts and marks `VALUES` used as a call. Layout walks the tokens once, keeping a stack of
 * contexts that sets indentation and separators that one token queues for the next. Progress runs
 * from 0 to 0.5 during scanning and from 0.5 to 1 during layout, through the same Work.
 */
using System.Text;

namespace Anvil.Core.Format;

/// <summary>
/// Reflows SQL one clause per line, with subqueries and table definitions indented and
/// multi-item clauses broken one item per line. Comments reflow with the clause that
/// follows them.
///
/// The contract is that the clauses drop to their own lines; tokens inside a clause are kept.
/// A join's `ON c.id = t.cat_id` stays on one line, while `ON CONFLICT` and
/// `ON DUPLICATE KEY UPDATE` read as clauses. CASE arms indent under the CASE and only return
/// to its level at its own END.
/// </summary>
public static class SqlFormatter
{
    /// <summary>
    /// Null options become defaults and a null Work becomes Work.None. An IndentSize outside 1..16
    /// throws before any scanning starts.
    /// </summary>
    public static string Format(string sql, SqlFormatOptions? options = null, Work? work = null)
    {
        ArgumentNullException.ThrowIfNull(sql);
        options ??= new SqlFormatOptions();
        if (options.IndentSize is < 1 or > 16)
            throw new ArgumentOutOfRangeException(nameof(options), "IndentSize must be between 1 and 16.");
        var tokens = Lex(sql, options.BackslashEscapes, options.HashComments, work ?? Work.None);
        return new Layout(tokens, options, work ?? Work.None, compact: false, dropComments: false).Run();
    }

    /// <summary>
    /// Only casing and scanner settings go into the options here. The compact layout writes bare
    /// spaces and newlines and never reaches Write, so indent settings are never consulted.
    /// </summary>
    public static string Minify(string sql, bool removeComments = false,
        SqlKeywordCase keywordCase = SqlKeywordCase.Preserve, bool backslashEscapes = false,
        bool hashComments = false, Work? work = null)
    {
        ArgumentNullException.ThrowIfNull(sql);
        var options = new SqlFormatOptions
        {
            KeywordCase = keywordCase,
            BackslashEscapes = backslashEscapes,
            HashComments = hashComments
        };
        var tokens = Lex(sql, backslashEscapes, hashComments, work ?? Work.None);
        return new Layout(tokens, options, work ?? Work.None, compact: true, dropComments: removeComments).Run();
    }

    /// <summary>The scanner by itself, for anything that needs SQL tokens without the formatter.</summary>
    public static IReadOnlyList<SqlToken> Tokenize(string sql, bool backslashEscapes = false,
        bool hashComments = false, Work? work = null)
    {
        ArgumentNullException.ThrowIfNull(sql);
        var toks = Lex(sql, backslashEscapes, hashComments, work ?? Work.None);
        // Each scanner token is copied as kind, text and source offset only; the upper-case form,
        // the call and unary marks and the whitespace flags stay internal.
        var result = new List<SqlToken>(toks.Count);
        foreach (var t in toks) result.Add(new SqlToken(t.Kind, t.Text, t.Index));
        return result;
    }

    /// <summary>
    /// A null word gives false. The match ignores case but covers only the Keywords set, so `KEY`,
    /// `SEMI` or `MINUS` are not reported as keywords.
    /// </summary>
    public static bool IsKeyword(string word)
        => word is not null && Keywords.Contains(word.ToUpperInvariant());

    /// <summary>
    /// Digits and `$` may continue a word but not start one, so `1abc` is scanned as a number.
    /// </summary>
    private static bool IsWordStart(char c) => char.IsLetter(c) || c == '_';

    private static bool IsWordPart(char c) => char.IsLetterOrDigit(c) || c is '$' or '_';

    /// <summary>
    /// Whitespace, including a byte-order mark, is never emitted; it only sets the SpaceBefore and
    /// NewlineBefore flags of the next token. An unterminated quote or comment runs to the end of
    /// the input rather than failing.
    /// </summary>
    private static List<Tok> Lex(string s, bool backslash, bool hash, Work work)
    {
        var toks = new List<Tok>();
        var i = 0;
        var n = s.Length;
        var space = false;
        var newline = false;
        while (i < n)
        {
            // Cancellation is checked and progress reported whenever the token count is a multiple
            // of 4096; progress is the scanned fraction of characters halved, so offset 500 of
            // 1000 reports 0.25.
            if ((toks.Count & 4095) == 0)
            {
                work.Check();
                work.Report(i * 0.5 / n);
            }
            var c = s[i];
            if (char.IsWhiteSpace(c) || c == '\uFEFF')
            {
                space = true;
                if (c is '\n' or '\r') newline = true;
                i++;
                continue;
            }

            var start = i;
            var next = i + 1 < n ? s[i + 1] : '\0';
            SqlTokenKind kind;
            // The comment stops before the line break, so the newline still sets NewlineBefore on
            // the next token. Because this branch comes before the word branch, with hash comments
            // on `#temp` is read as a comment.
            if ((c == '-' && next == '-') || (hash && c == '#'))
            {
                while (i < n && s[i] != '\n' && s[i] != '\r') i++;
                kind = SqlTokenKind.LineComment;
            }
            else if (c == '/' && next == '*')
            {
                // Block comments nest.
                var depth = 1;
                i += 2;
                while (i < n && depth > 0)
                {
                    if (s[i] == '/' && i + 1 < n && s[i + 1] == '*') { depth++; i += 2; }
                    else if (s[i] == '*' && i + 1 < n && s[i + 1] == '/') { depth--; i += 2; }
                    else i++;
                }
                kind = SqlTokenKind.BlockComment;
            }
            else if (c == '\'')
            {
                // Quoted returns the index just past the closing quote, which becomes the token
                // end.
                i = Quoted(s, i, '\'', backslash);
                kind = SqlTokenKind.String;
            }
            else if (c == '"')
            {
                i = Quoted(s, i, '"', backslash);
                kind = SqlTokenKind.QuotedName;
            }
            else if (c == '`')
            {
                // Backtick names never honour backslash escapes, whatever the option says.
                i = Quoted(s, i, '`', false);
                kind = SqlTokenKind.QuotedName;
            }
            else if (c == '[' && BracketEnd(s, i) is var bracketEnd and > 0)
            {
                i = bracketEnd;
                kind = SqlTokenKind.QuotedName;
            }
            else if (c == '$' && DollarQuoteEnd(s, i) is var dollarEnd and > 0)
            {
                i = dollarEnd;
                kind = SqlTokenKind.String;
            }
            else if (char.IsAsciiDigit(c) || (c == '.' && char.IsAsciiDigit(next) && !GluedToName(toks, space)))
            {
                i = NumberEnd(s, i);
                kind = SqlTokenKind.Number;
            }
            else if (IsWordStart(c)
                || (c is '#' or '$' or ':' or '@' && IsWordStart(next))
                || (c is '#' or '$' or '@' && char.IsAsciiDigit(next))
                || (c is '#' or '@' && next == c && i + 2 < n && IsWordStart(s[i + 2])))
            {
                // `##temp` and `@@var` take both sigils.
                i = start + (next == c && c is '#' or '@' ? 2 : 1);
                while (i < n && IsWordPart(s[i])) i++;
                // A one-letter word directly followed by a quote is a literal prefix instead of a
                // name.
                kind = SqlTokenKind.Word;
                // `N'abc'` becomes one string token; an `E` prefix turns on backslash escapes even
                // when the option is off.
                if (i < n && s[i] == '\'' && i - start == 1 && "NnEeXxBbRrUu".Contains(c))
                {
                    // A prefixed literal: N'..', E'..', X'..' and the rest.
                    i = Quoted(s, i, '\'', backslash | c is 'E' or 'e');
                    kind = SqlTokenKind.String;
                }
                else if (i - start == 1 && c is 'U' or 'u' && i + 1 < n && s[i] == '&' && s[i + 1] is '"' or '\'')
                {
                    kind = s[i + 1] == '\'' ? SqlTokenKind.String : SqlTokenKind.QuotedName;
                    i = Quoted(s, i + 1, s[i + 1], false);
                }
            }
            else
            {
                // Anything else is one punctuation character unless an entry of Operators matches
                // here; three-character operators are listed before their two-character prefixes,
                // so `<=>` wins over `<=`.
                kind = SqlTokenKind.Punctuation;
                i++;
                foreach (var op in Operators)
                {
                    if (string.CompareOrdinal(s, start, op, 0, op.Length) != 0) continue;
                    // `<@` followed by a word start is not taken, so `<@name` scans as `<`
                    // followed by the variable `@name`.
                    if (op is "<@" or "@@" && start + 2 < n && IsWordStart(s[start + 2])) continue;
                    i = start + op.Length;
                    kind = SqlTokenKind.Operator;
                    break;
                }
                // Single arithmetic and comparison characters are operators; brackets, comma,
                // semicolon, dot and `?` stay punctuation.
                if (kind == SqlTokenKind.Punctuation && "+-*/%=<>!~^&|".Contains(c))
                    kind = SqlTokenKind.Operator;
            }

            var tok = new Tok
            {
                Kind = kind,
                Text = s.Substring(start, i - start),
                Index = start,
                SpaceBefore = space,
                NewlineBefore = newline
            };
            // Only words get an upper-case form; every other kind keeps an empty one, so keyword
            // tests on them fail.
            if (kind == SqlTokenKind.Word) tok.Upper = tok.Text.ToUpperInvariant();
            toks.Add(tok);
            space = newline = false;
        }

        // Second pass over the finished list, because both checks look at the tokens on either
        // side.
        for (var k = 0; k < toks.Count; k++)
        {
            if (toks[k].Kind != SqlTokenKind.Word) continue;

            // A word on either side of a dot is a name part, never a keyword.
            var afterDot = k > 0 && toks[k - 1].Is('.') && !toks[k].SpaceBefore;
            var beforeDot = k + 1 < toks.Count && toks[k + 1].Is('.') && !toks[k + 1].SpaceBefore;
            if (afterDot || beforeDot) toks[k].Upper = "";
            // `x = VALUES(col)` is marked as a call: the nearest non-comment token before it is an
            // operator.
            if (toks[k].Upper == "VALUES")
            {
                var p = k - 1;
                while (p >= 0 && toks[p].IsComment) p--;
                toks[k].Call = p >= 0 && toks[p].Kind == SqlTokenKind.Operator;
            }
        }
        return toks;
    }

    /// <summary>
    /// Tells whether a `.` is a qualifier glued to the token just scanned: no whitespace since it,
    /// and that token was a name, number or `)`.
    /// </summary>
    private static bool GluedToName(List<Tok> toks, bool space)
    {
        if (space || toks.Count == 0) return false;
        var last = toks[^1];
        return last.Kind is SqlTokenKind.Word or SqlTokenKind.Number or SqlTokenKind.QuotedName || last.Is(')');
    }

    /// <summary>
    /// Starts at the opening quote. A doubled quote is an escaped quote, so `'it''s'` is one token;
    /// with backslash on, `\` skips the next character. Without a closing quote the end of input is
    /// returned.
    /// </summary>
    private static int Quoted(string s, int i, char quote, bool backslash)
    {
        i++;
        while (i < s.Length)
        {
            var c = s[i];
            if (backslash && c == '\\' && i + 1 < s.Length)
                i += 2;
            else if (c == quote)
            {
                if (i + 1 < s.Length && s[i + 1] == quote) i += 2;
                else return i + 1;
            }
            else
                i++;
        }
        return s.Length;
    }

    /// <summary>
    /// `]]` inside the brackets is an escaped bracket. Reaching a line break or the end gives 0,
    /// which tells Lex this is not a bracketed name.
    /// </summary>
    private static int BracketEnd(string s, int i)
    {
        for (var j = i + 1; j < s.Length; j++)
        {
            var c = s[j];
            if (c is '\n' or '\r') return 0;
            if (c == ']')
            {
                if (j + 1 < s.Length && s[j + 1] == ']') j++;
                else return j + 1;
            }
        }
        return 0;
    }

    /// <summary>
    /// The tag is letters, digits and underscores between two `$`, not starting with a digit, so
    /// `$1` is refused; `$$` is an empty tag. The result is the end of the matching closing tag, or
    /// the end of input when it never closes.
    /// </summary>
    private static int DollarQuoteEnd(string s, int i)
    {
        var j = i + 1;
        if (j < s.Length && char.IsAsciiDigit(s[j])) return 0;
        while (j < s.Length && (char.IsLetterOrDigit(s[j]) || s[j] == '_')) j++;
        if (j >= s.Length || s[j] != '$') return 0;
        var tag = s.Substring(i, j - i + 1);
        var end = s.IndexOf(tag, j + 1, StringComparison.Ordinal);
        return end >= 0 ? end + tag.Length : s.Length;
    }

    /// <summary>
    /// Returns the end of a numeric literal. Hex takes every word character after `0x`; decimal
    /// takes digits, one `.` unless it begins `..`, and an exponent only when digits follow, so
    /// `1.5e-3` is one token and `1..5` ends at `1`.
    /// </summary>
    private static int NumberEnd(string s, int i)
    {
        var n = s.Length;
        if (s[i] == '0' && i + 1 < n && s[i + 1] is 'x' or 'X')
        {
            i += 2;
            while (i < n && IsWordPart(s[i])) i++;
            return i;
        }
        while (i < n && char.IsAsciiDigit(s[i])) i++;
        if (i < n && s[i] == '.' && (i + 1 >= n || s[i + 1] != '.'))
        {
            i++;
            while (i < n && char.IsAsciiDigit(s[i])) i++;
        }
        if (i < n && s[i] is 'e' or 'E')
        {
            var e = i + 1;
            if (e < n && s[e] is '+' or '-') e++;
            if (e < n && char.IsAsciiDigit(s[e]))
            {
                while (e < n && char.IsAsciiDigit(s[e])) e++;
                i = e;
            }
        }
        while (i < n && IsWordPart(s[i])) i++;
        return i;
    }

    /// <summary>
    /// Multi-character operators, three-character ones first so the first match in order is the
    /// longest.
    /// </summary>
    private static readonly string[] Operators =
    [
        "<=>", "->>", "#>>", "<->", "!~*", "::", ":=", "<>", "<=", ">=", "!=", "==", "||", "&&",
        "->", "#>", "@>", "<@", "<<", ">>", "~*", "!~", "+=", "-=", "*=", "/=", "%=", "^=", "|=",
        "&=", "=>", "!<", "!>", "@@"
    ];

    /// <summary>
    /// Consulted for keyword casing and IsKeyword; clause detection compares upper-case text
    /// directly and does not use this set.
    /// </summary>
    private static readonly HashSet<string> Keywords = new(StringComparer.Ordinal)
    {
        "ADD", "ALL", "ALTER", "AND", "ANY", "APPLY", "AS", "ASC", "BEGIN", "BETWEEN", "BY", "CASCADE",
        "CASE", "CAST", "CHECK", "COLUMN", "COMMIT", "CONFLICT", "CONSTRAINT", "CREATE", "CROSS",
        "CURRENT", "CURRENT_DATE", "CURRENT_TIME", "CURRENT_TIMESTAMP", "DATABASE", "DECLARE",
        "DEFAULT", "DELETE", "DESC", "DISTINCT", "DO", "DROP", "DUPLICATE", "ELSE", "END", "EXCEPT",
        "EXEC", "EXECUTE", "EXISTS", "EXPLAIN", "FALSE", "FETCH", "FILTER", "FIRST", "FOLLOWING",
        "FOR", "FOREIGN", "FROM", "FULL", "FUNCTION", "GRANT", "GROUP", "HAVING", "IF", "ILIKE", "IN",
        "INDEX", "INNER", "INSERT", "INTERSECT", "INTO", "IS", "JOIN", "LATERAL", "LEFT", "LIKE",
        "LIMIT", "MATCHED", "MERGE", "NATURAL", "NOT", "NOTHING", "NULL", "NULLS", "OFFSET", "ON",
        "ONLY", "OR", "ORDER", "OUTER", "OVER", "PARTITION", "PRECEDING", "PRIMARY", "PROCEDURE",
        "QUALIFY", "RECURSIVE", "REFERENCES", "RETURNING", "RETURNS", "REVOKE", "RIGHT", "ROLLBACK",
        "ROW", "ROWS", "SELECT", "SET", "SOME", "TABLE", "THEN", "TO", "TRIGGER", "TRUE", "TRUNCATE",
        "UNBOUNDED", "UNION", "UNIQUE", "UPDATE", "USING", "VALUES", "VIEW", "WHEN", "WHERE", "WINDOW",
        "WITH", "WITHIN", "WITHOUT"
    };

    /// <summary>
    /// Mutable scanner token. Layout sets Unary during output, and dropping a comment rewrites the
    /// next token's SpaceBefore.
    /// </summary>
    private sealed class Tok
    {
        public SqlTokenKind Kind;
        public string Text = "";
        /// <summary>
        /// Empty for non-words and for dotted name parts.
        /// </summary>
        public string Upper = "";
        public int Index;
        public bool SpaceBefore;
        public bool NewlineBefore;

        /// <summary>Set on an operator that starts an expression: <c>-1</c>, <c>~x</c>.</summary>
        public bool Unary;

        /// <summary>
        /// Set on a `VALUES` preceded by an operator, where it is the function `VALUES(x)`
        /// rather than the INSERT clause.
        /// </summary>
        public bool Call;

        public bool IsComment => Kind is SqlTokenKind.LineComment or SqlTokenKind.BlockComment;

        /// <summary>
        /// Matches only single-character punctuation, so the `(` or `,` inside an operator never
        /// counts.
        /// </summary>
        public bool Is(char c) => Text.Length == 1 && Text[0] == c && Kind == SqlTokenKind.Punctuation;
    }

    /// <summary>
    /// Separator written before a token: Kind 0 writes nothing, 1 a space, 2 a newline plus Indent
    /// levels; Line clamps a negative indent to 0.
    /// </summary>
    private readonly record struct Sep(int Kind, int Indent)
    {
        public static readonly Sep None = new(0, 0);
        public static readonly Sep Space = new(1, 0);
        public static Sep Line(int indent) => new(2, Math.Max(0, indent));

        public bool IsLine => Kind == 2;
    }

    /// <summary>
    /// Block holds a statement or subquery with clauses, Inline the inside of a call or expression
    /// bracket, Case the arms of a CASE, Defs a CREATE TABLE definition list.
    /// </summary>
    private enum CtxKind { Block, Inline, Case, Defs }

    private sealed class Ctx
    {
        public CtxKind Kind;

        /// <summary>The indentation of this context's lines.</summary>
        public int Base;

        /// <summary>
        /// First word of the current clause phrase, with every join phrase stored as JOIN; decides
        /// where AND and OR break.
        /// </summary>
        public string Clause = "";
        /// <summary>
        /// Tokens handled while this context was on top; 0 means it has written nothing yet.
        /// </summary>
        public int Count;
        /// <summary>
        /// Set when the current clause has a comma at its own depth, so each comma starts a new
        /// line.
        /// </summary>
        public bool Multi;
        /// <summary>
        /// Indent for items after a comma. Set to -1 once a definition list is opened, which keeps
        /// later brackets of the statement from becoming Defs.
        /// </summary>
        public int ItemIndent;

        /// <summary>Set after BETWEEN so its own AND stays on the line; only this one, and only once.</summary>
        public bool Between;

        /// <summary>Set on a GRANT or REVOKE statement; its words are not clauses.</summary>
        public bool NoClauses;
    }

    /// <summary>
    /// One forward pass that appends to a single builder; every field below is state carried from
    /// one token to the next.
    /// </summary>
    private sealed class Layout
    {
        private readonly List<Tok> _toks;
        private readonly SqlFormatOptions _opt;
        private readonly Work _work;
        private readonly bool _compact, _dropComments;
        private readonly StringBuilder _sb = new();
        /// <summary>
        /// The stack never empties; its bottom is the statement-level block at indent 0.
        /// </summary>
        private readonly List<Ctx> _stack = [new() { Kind = CtxKind.Block }];
        /// <summary>
        /// Indent of the line being written, which becomes the base of any context opened on it.
        /// </summary>
        private int _lineIndent;
        /// <summary>
        /// Separator queued by an earlier token for the next one, such as the line break after a
        /// comma in a multi-item clause.
        /// </summary>
        private Sep? _pending;
        /// <summary>
        /// Separator held until the last word of a multi-word clause phrase has been written.
        /// </summary>
        private Sep? _afterPhrase;
        private int _phraseLeft;
        /// <summary>
        /// _forceLine makes the next token start a new line after a comment; _statementBreak makes
        /// it start after a blank line at indent 0 after `;`.
        /// </summary>
        private bool _forceLine, _statementBreak;
        private Tok? _prev;
        /// <summary>
        /// Keeps `END CASE` from opening a new CASE context.
        /// </summary>
        private bool _prevWasEndOfCase;
        /// <summary>
        /// Index of the first token after the last `;`, where IsCreateTable begins its scan.
        /// </summary>
        private int _statementStart;

        public Layout(List<Tok> toks, SqlFormatOptions opt, Work work, bool compact, bool dropComments)
        {
            _toks = toks;
            _opt = opt;
            _work = work;
            _compact = compact;
            _dropComments = dropComments;
        }

        private Ctx Top => _stack[^1];

        /// <summary>
        /// Comments go their own way and never become _prev, so spacing and sign decisions look
        /// past them.
        /// </summary>
        public string Run()
        {
            for (var i = 0; i < _toks.Count; i++)
            {
                if ((i & 1023) == 0)
                {
                    _work.Check();
                    _work.Report(0.5 + i * 0.5 / _toks.Count);
                }
                var t = _toks[i];
                if (t.IsComment)
                {
                    Comment(i, t);
                    continue;
                }
                if (_compact) MinifyToken(t);
                else Token(i, t);
                _prev = t;
            }
            _work.Report(1.0);
            return _sb.ToString();
        }

        /// <summary>
        /// The compact path adds a newline only where a comment forced one, otherwise a single
        /// space where NeedSpace asks for it.
        /// </summary>
        private void MinifyToken(Tok t)
        {
            MarkUnary(t);
            if (_sb.Length > 0)
            {
                if (_forceLine) _sb.Append('\n');
                else if (NeedSpace(_prev, t)) _sb.Append(' ');
            }
            _forceLine = false;
            _sb.Append(Cased(t));
        }

        /// <summary>
        /// A comment is on its own line when the source had a break before it, when it comes first,
        /// or when a previous comment forced a break.
        /// </summary>
        private void Comment(int i, Tok t)
        {
            if (_dropComments)
            {
                if (i + 1 < _toks.Count) _toks[i + 1].SpaceBefore = true;
                return;
            }
            var own = t.NewlineBefore || _sb.Length == 0 || _forceLine;
            if (_sb.Length > 0)
            {
                if (_compact)
                    _sb.Append(_forceLine ? '\n' : ' ');
                else if (_statementBreak && own)
                {
                    Write(Sep.Line(0), blankLine: true);
                    _statementBreak = false;
                }
                else if (own || _forceLine)
                    Write(Sep.Line(CommentIndent(i)), false);
                else
                    _sb.Append(' ');
            }
            _sb.Append(t.Text);
            // A line comment must always end its line; in formatted output a comment on its own
            // line also pushes the next token down.
            _forceLine = t.Kind == SqlTokenKind.LineComment || (own && !_compact);
        }

        /// <summary>How far in a comment sits when the line it is written on is its own.</summary>
        private int CommentIndent(int i)
        {
            // Walks out from the innermost context, skipping Inline ones. A Block uses its base
            // when nothing has been written yet, at the statement end, or before a clause keyword,
            // and one level in otherwise. A comment before WHERE at top level sits at 0; one
            // between SELECT items sits at 1.
            var next = NextSignificant(i);
            for (var d = _stack.Count - 1; d >= 0; d--)
            {
                var c = _stack[d];
                if (c.Kind == CtxKind.Inline) continue;
                if (c.Kind != CtxKind.Block) return c.Base;

                // Nothing written in this context yet.
                if (c.Count == 0) return c.Base;
                if (next < 0 || _toks[next].Is(';')) return c.Base;
                if (_toks[next].Is(')'))
                    return d == _stack.Count - 1 ? c.Base : c.Base + 1;
                if (d == _stack.Count - 1 && !c.NoClauses && ClauseLength(next, first: false) > 0)
                    return c.Base;
                return c.Base + 1;
            }
            return 0;
        }

        /// <summary>
        /// Indent for a line forced mid-clause by a comment: one level in from a Block, the base of
        /// a Case or Defs.
        /// </summary>
        private int ContinuationIndent()
        {
            for (var d = _stack.Count - 1; d >= 0; d--)
            {
                var c = _stack[d];
                if (c.Kind == CtxKind.Inline) continue;
                return c.Kind == CtxKind.Block ? c.Base + 1 : c.Base;
            }
            return 0;
        }

        private int NextSignificant(int i)
        {
            for (var j = i + 1; j < _toks.Count; j++) if (!_toks[j].IsComment) return j;
            return -1;
        }

        private int PrevSignificant(int i)
        {
            for (var j = i - 1; j >= 0; j--) if (!_toks[j].IsComment) return j;
            return -1;
        }

        /// <summary>
        /// Out-of-range indexes, including -1 from the searches above, read as an empty word.
        /// </summary>
        private string WordAt(int i) => i < 0 || i >= _toks.Count ? "" : _toks[i].Upper;

        /// <summary>
        /// A line separator writes a newline, a second one for a blank line, then the indent as one
        /// tab per level or IndentSize spaces per level: Indent 2 with IndentSize 4 gives 8 spaces.
        /// Only line separators change _lineIndent.
        /// </summary>
        private void Write(Sep sep, bool blankLine)
        {
            if (sep.Kind == 1)
            {
                _sb.Append(' ');
            }
            else if (sep.Kind == 2)
            {
                _sb.Append('\n');
                if (blankLine) _sb.Append('\n');
                if (_opt.UseTabs)
                    _sb.Append('\t', sep.Indent);
                else
                    _sb.Append(' ', sep.Indent * _opt.IndentSize);
                _lineIndent = sep.Indent;
            }
        }

        /// <summary>
        /// Words that may start a join phrase; any such phrase is recorded as the clause JOIN.
        /// </summary>
        private static readonly HashSet<string> JoinWords = new(StringComparer.Ordinal)
        {
            "JOIN", "INNER", "LEFT", "RIGHT", "FULL", "CROSS", "NATURAL", "OUTER", "STRAIGHT_JOIN",
            "APPLY", "LATERAL", "SEMI", "ANTI"
        };

        /// <summary>
        /// Clauses whose items go one per line when they contain a comma at their own depth.
        /// </summary>
        private static readonly HashSet<string> MultiClauses = new(StringComparer.Ordinal)
        {
            "SELECT", "FROM", "GROUP", "ORDER", "SET", "VALUES", "RETURNING", "WINDOW", "UPDATE",
            "DELETE", "WITH"
        };

        /// <summary>
        /// Words after which `(` gets a space, as in `IN (`; after other words such as `count(` the
        /// source spacing decides.
        /// </summary>
        private static readonly HashSet<string> SpaceBeforeBracket = new(StringComparer.Ordinal)
        {
            "IN", "VALUES", "AND", "OR", "NOT", "ON", "WHERE", "EXISTS", "AS", "FROM", "JOIN",
            "SELECT", "WHEN", "THEN", "ELSE", "ANY", "ALL", "SOME", "UNION", "EXCEPT", "INTERSECT",
            "OVER", "USING", "BY", "INTO", "HAVING", "SET", "LIKE", "BETWEEN", "IS", "CASE", "KEY",
            "REFERENCES", "CHECK", "UNIQUE", "DEFAULT", "RETURNING", "LIMIT", "OFFSET", "WITH",
            "DISTINCT", "TABLE", "FILTER", "GROUP", "APPLY", "LATERAL", "WITHIN"
        };

        /// <summary>Keywords that make a following `+`/`-` a sign rather than an operator.</summary>
        private static readonly HashSet<string> SignAfter = new(StringComparer.Ordinal)
        {
            "SELECT", "WHERE", "AND", "OR", "NOT", "THEN", "ELSE", "WHEN", "BETWEEN", "IN", "LIKE",
            "RETURN", "BY", "ON", "SET", "VALUES", "LIMIT", "OFFSET", "CASE", "HAVING", "DISTINCT",
            "DEFAULT", "TOP", "IS"
        };

        /// <summary>
        /// Only words in Keywords are recased, plus KEY after PRIMARY, FOREIGN, UNIQUE or
        /// DUPLICATE; names keep their text. Under Upper, `select` is written `SELECT`.
        /// </summary>
        private string Cased(Tok t)
        {
            if (t.Kind != SqlTokenKind.Word || _opt.KeywordCase == SqlKeywordCase.Preserve) return t.Text;
            var keyword = Keywords.Contains(t.Upper)
                || (t.Upper == "KEY" && _prev is { Upper: "PRIMARY" or "FOREIGN" or "UNIQUE" or "DUPLICATE" });
            if (!keyword) return t.Text;
            return _opt.KeywordCase == SqlKeywordCase.Lower ? t.Text.ToLowerInvariant() : t.Upper;
        }

        /// <summary>
        /// An operator that starts an expression rather than ending one. Tokens do not say
        /// which it is on their own, and the answer changes how it is written: `x - 1` wants a
        /// space either side of `-`, `x = -1` wants one only before it.
        /// </summary>
        private void MarkUnary(Tok t)
        {
            // Only `-`, `+` and `~` can be unary. `x = -1` marks `-` unary because an operator
            // precedes it; in `a - 1` the word `a` is not in SignAfter, so `-` stays binary.
            if (t.Kind != SqlTokenKind.Operator || t.Text is not ("-" or "+" or "~")) return;
            var p = _prev;
            t.Unary = p is null || p.Kind == SqlTokenKind.Operator || p.Is('(') || p.Is(',') || p.Is(';')
                || (p.Kind == SqlTokenKind.Word && SignAfter.Contains(p.Upper));
        }

        /// <summary>
        /// Chooses a separator for the token and an action to run after it is written. The action
        /// runs after Emit so new contexts and queued separators affect only later tokens, and new
        /// bases use the indent of the line the token landed on.
        /// </summary>
        private void Token(int i, Tok t)
        {
            MarkUnary(t);
            var ctx = Top;
            var upper = t.Upper;

            Sep? own = default;
            var ignorePending = false;
            Action? apply = null;

            if (t.Is(';'))
            {
                own = Sep.None;
                ignorePending = true;
                apply = () =>
                {
                    // An unbalanced `)` may have left inline contexts behind it: a statement must
                    // not begin inside one, or its clauses claim commas that belong elsewhere.
                    _stack.Clear();
                    // The fresh root context also clears NoClauses, so a GRANT affects only its
                    // own statement.
                    _stack.Add(new Ctx { Kind = CtxKind.Block });
                    _statementBreak = true;
                    _statementStart = i + 1;
                    _phraseLeft = 0;
                    _afterPhrase = null;
                };
            }
            else if (t.Is(')'))
            {
                // Any CASE left open inside the bracket is closed first. With only the root left,
                // the `)` has no opener and is written in place.
                ignorePending = true;
                while (_stack.Count > 1 && Top.Kind == CtxKind.Case) _stack.RemoveAt(_stack.Count - 1);
                if (_stack.Count > 1)
                {
                    var closed = Top;
                    _stack.RemoveAt(_stack.Count - 1);

                    // A subquery or a definition list closes with the `)` on its own line, under
                    // the line that opened it; a call closes where it is.
                    own = _stack.Count > 0 && closed.Kind is CtxKind.Block or CtxKind.Defs
                        ? Sep.Line(closed.Base - 1)
                        : Sep.None;
                }
                else
                {
                    own = Sep.None;
                }
                // A phrase cut off by the bracket must not carry its pending separator past it.
                _phraseLeft = 0;
                _afterPhrase = null;
            }
            else if (t.Is(','))
            {
                own = Sep.None;
                ignorePending = true;
                // In a multi-item Block the next item goes on a new line at ItemIndent, and in
                // Defs at the list base; in Inline or Case contexts nothing is queued and
                // NeedSpace writes `, `.
                apply = () =>
                {
                    var c = Top;
                    if (c is { Kind: CtxKind.Block, Multi: true }) _pending = Sep.Line(c.ItemIndent);
                    else if (c.Kind == CtxKind.Defs) _pending = Sep.Line(c.Base);
                };
            }
            else if (ctx.Kind == CtxKind.Block)
            {
                if (ctx.Count == 0)
                {
                    // The first token of a block starts a line at its base; GRANT or REVOKE as a
                    // statement's first word turns clause detection off for that statement.
                    own = Sep.Line(ctx.Base);
                    if (_stack.Count == 1 && upper is "GRANT" or "REVOKE") ctx.NoClauses = true;
                }

                if (_phraseLeft > 0)
                {
                    // This word is part of a clause keyword already on the line: `GROUP BY`,
                    // `UNION ALL`, `ON CONFLICT`.
                    own = Sep.Space;
                    if (--_phraseLeft == 0)
                    {
                        // Drops any queued separator so the phrase's last word stays on the line;
                        // the held one is queued after it is written.
                        _pending = null;
                        apply = () =>
                        {
                            _pending = _afterPhrase;
                            _afterPhrase = null;
                        };
                    }
                }
                else if (!ctx.NoClauses && t.Kind == SqlTokenKind.Word && ClauseLength(i, ctx.Count == 0) is var len && len > 0)
                {
                    // For `SELECT a, b FROM t`: SELECT starts a line at 0, the comma before FROM
                    // makes it multi-item, so `a` and then `b` go on lines at 1; FROM has no comma
                    // before the end, so `t` follows with a space.
                    own = Sep.Line(ctx.Base);
                    var first = JoinWords.Contains(upper) ? "JOIN" : upper;
                    ctx.Clause = first;
                    ctx.Between = false;
                    ctx.Multi = MultiClauses.Contains(first) && HasTopLevelComma(i + len);
                    ctx.ItemIndent = first == "WITH" ? ctx.Base : ctx.Base + 1;

                    // WITH keeps its first item on its own line; every other multi-item clause
                    // starts its items on the next line, one level in.
                    var then = ctx.Multi && first != "WITH"
                        ? (Sep?)Sep.Line(ctx.Base + 1)
                        : null;
                    // A one-word clause queues its separator now; for `GROUP BY`, BY is written
                    // with a space and the separator waits for it.
                    _phraseLeft = len - 1;
                    if (_phraseLeft == 0) apply = () => _pending = then;
                    else _afterPhrase = then;
                }
                else if (upper is ("AND" or "OR") && ctx.Clause is "WHERE" or "HAVING" or "JOIN")
                {
                    // BETWEEN's AND is part of the predicate, not a new condition.
                    if (upper == "AND" && ctx.Between) ctx.Between = false;
                    else own = Sep.Line(ctx.Base + 1);
                }
                else if (upper == "BETWEEN")
                {
                    ctx.Between = true;
                }
                else if (upper == "WHEN" && WordAt(NextSignificant(i)) is "MATCHED" or "NOT")
                {
                    own = Sep.Line(ctx.Base);
                }
            }
            else if (ctx.Kind == CtxKind.Case)
            {
                // Arms sit at the CASE context's base, one level deeper than the line that holds
                // CASE.
                if (upper is "WHEN" or "ELSE")
                {
                    own = Sep.Line(ctx.Base);
                }
                else if (upper == "END")
                {
                    // END goes back to the level of the CASE line, closes the context and is
                    // written here, bypassing the shared path below; its count goes to the context
                    // now on top.
                    own = Sep.Line(ctx.Base - 1);
                    _stack.RemoveAt(_stack.Count - 1);
                    _prevWasEndOfCase = true;
                    Emit(t, own, ignorePending: false);
                    Top.Count++;
                    return;
                }
            }

            // The CASE context is pushed after CASE is written, so its base comes from the line
            // CASE landed on: a CASE on a line at 1 gives WHEN lines at 2 and END at 1. Any
            // earlier action still runs first.
            if (upper == "CASE" && !_prevWasEndOfCase)
            {
                var prior = apply;
                apply = () =>
                {
                    prior?.Invoke();
                    _stack.Add(new Ctx { Kind = CtxKind.Case, Base = _lineIndent + 1 });
                };
            }
            else if (t.Is('('))
            {
                var next = NextSignificant(i);
                var nextWord = WordAt(next);
                var kind = CtxKind.Inline;
                // A bracket opening a query or DML statement, or a VALUES list after FROM, JOIN,
                // IN or AS, is a nested block with its own clauses; any other bracket is Inline
                // and keeps its content on the line.
                if (nextWord is "SELECT" or "WITH" or "INSERT" or "UPDATE" or "DELETE" or "MERGE"
                    || (nextWord == "VALUES" && _prev is { Upper: "FROM" or "JOIN" or "IN" or "AS" }))
                {
                    kind = CtxKind.Block;
                }
                else if (_stack.Count == 1 && ctx.Clause == "" && IsCreateTable()
                    && _prev is { Kind: SqlTokenKind.Word or SqlTokenKind.QuotedName }
                    && !ctx.NoClauses && ctx.ItemIndent == 0)
                {
                    kind = CtxKind.Defs;
                    ctx.ItemIndent = -1;
                }
                var prior = apply;
                apply = () =>
                {
                    prior?.Invoke();
                    var inner = new Ctx { Kind = kind, Base = _lineIndent + 1 };
                    _stack.Add(inner);
                    // The first column definition starts on its own line one level in.
                    if (kind == CtxKind.Defs) _pending = Sep.Line(inner.Base);
                    _phraseLeft = 0;
                };
            }

            _prevWasEndOfCase = false;
            Emit(t, own, ignorePending);
            // The count goes to the context that was on top when the token arrived, before any
            // action changes the stack.
            ctx.Count++;
            apply?.Invoke();
        }

        private void Emit(Tok t, Sep? own, bool ignorePending)
        {
            Sep sep;
            // Order of precedence: nothing at the very start, a blank line at 0 after `;`, the
            // token's own line, a line forced by a comment, a queued separator, the token's own
            // space, and finally NeedSpace.
            if (_sb.Length == 0) sep = Sep.None;
            else if (_statementBreak) sep = Sep.Line(0);
            else if (own is { IsLine: true } l) sep = l;
            else if (_forceLine) sep = ignorePending || _pending is not { IsLine: true } p ? Sep.Line(ContinuationIndent()) : p;
            else if (!ignorePending && _pending is { } p) sep = p;
            else if (own is { Kind: 1 } s) sep = s;
            else sep = NeedSpace(_prev, t) ? Sep.Space : Sep.None;

            // The blank line is written only together with a statement break.
            Write(sep, _statementBreak);
            _statementBreak = false;
            _forceLine = false;
            _pending = null;
            _sb.Append(Cased(t));
        }

        /// <summary>
        /// True when the open parenthesis is the definition list of a CREATE TABLE, where its
        /// clause keywords are column types and constraints rather than clauses.
        /// </summary>
        private bool IsCreateTable()
        {
            var start = -1;
            var sawTable = false;
            for (var i = _toks.Count > 0 ? IndexOfStatementStart() : 0; i < _toks.Count; i++)
            {
                if (_toks[i].IsComment) continue;
                if (start < 0)
                {
                    start = i;
                    if (!string.Equals(_toks[i].Upper, "CREATE", StringComparison.Ordinal)) return false;
                }
                else
                {
                    if (string.Equals(_toks[i].Upper, "TABLE", StringComparison.Ordinal)) sawTable = true;
                    if (_toks[i].Is('(') || _toks[i].Is(';')) return sawTable;
                    if (_toks[i].Upper is "AS" or "SELECT") return false;
                }
            }
            return false;
        }

        private int IndexOfStatementStart() => _statementStart;

        /// <summary>How many significant tokens of a clause phrase start at i, or 0 if it is not one.</summary>
        private int ClauseLength(int i, bool first)
        {
            var upper = _toks[i].Upper;
            if (upper.Length == 0) return 0;
            var next = WordAt(NextSignificant(i));

            switch (upper)
            {
                case "SELECT":
                    // `SELECT DISTINCT` counts as a two-word phrase, so DISTINCT stays beside
                    // SELECT.
                    return next is "DISTINCT" or "ALL" or "DISTINCTROW" ? 2 : 1;
                case "FROM":
                    // `IS DISTINCT FROM` is an operator, not a clause.
                    var before = PrevSignificant(i);
                    // Covers both `IS DISTINCT FROM` and `IS NOT DISTINCT FROM`.
                    if (WordAt(before) == "DISTINCT" && WordAt(PrevSignificant(before)) is "IS" or "NOT") return 0;
                    return 1;
                case "WHERE": case "HAVING": case "LIMIT": case "OFFSET": case "FETCH":
                case "RETURNING": case "WINDOW": case "QUALIFY":
                    return 1;
                case "VALUES":
                    // `VALUES(` after an operator is a call, not the INSERT clause.
                    return _toks[i].Call || WordAt(PrevSignificant(i)) == "DEFAULT" ? 0 : 1;
                case "ON":
                    // `ON CONFLICT` and `ON DUPLICATE KEY UPDATE` read as clauses; `ON a = b` does not.
                    if (next == "CONFLICT") return 2;
                    if (next != "DUPLICATE") return 0;
                    var key = NextSignificant(NextSignificant(i));
                    // All four words are needed; a missing KEY or UPDATE leaves ON as part of the
                    // line.
                    return WordAt(key) == "KEY" && key >= 0 && WordAt(NextSignificant(key)) == "UPDATE"
                        ? 4
                        : 0;
                case "UNION": case "INTERSECT": case "EXCEPT": case "MINUS":
                    return next is "ALL" or "DISTINCT" ? 2 : 1;
                case "GROUP": case "ORDER":
                    // Without BY, GROUP and ORDER are ordinary words such as column names.
                    return next == "BY" ? 2 : 0;
                case "INSERT":
                    // Only a statement's first word starts an INSERT clause.
                    return !first ? 0 : next is "INTO" or "OVERWRITE" ? 2 : 1;
                case "DELETE":
                    return first ? (next == "FROM" ? 2 : 1) : 0;
                case "MERGE":
                    return first ? (next == "INTO" ? 2 : 1) : 0;
                case "REPLACE":
                    return first && next == "INTO" ? 2 : 0;
                case "UPDATE":
                    return first ? 1 : 0;
                case "SET":
                    // `ON DELETE SET NULL` and `SET DEFAULT` are actions, not a SET clause.
                    return next is "NULL" or "DEFAULT" ? 0 : 1;
                case "WITH":
                    return first ? (next == "RECURSIVE" ? 2 : 1) : 0;
                default:
                    // A join phrase may be INNER JOIN, NATURAL LEFT OUTER JOIN, ...: take the
                    // whole run of join-modifier words ending at JOIN or APPLY.
                    if (!JoinWords.Contains(upper)) return 0;
                    // `NATURAL LEFT OUTER JOIN` walks four words and returns 4; `LEFT(name, 3)`
                    // returns 0 because `(` is not a join word. A run of more than five words is
                    // refused.
                    var j = i;
                    var n = 1;
                    while (_toks[j].Upper is not ("JOIN" or "APPLY" or "STRAIGHT_JOIN"))
                    {
                        j = NextSignificant(j);
                        if (j < 0 || !JoinWords.Contains(_toks[j].Upper) || n > 4) return 0;
                        n++;
                    }
                    // `CROSS APPLY` is the join; a bare `APPLY` is not one.
                    return _toks[j].Upper == "APPLY" && n == 1 ? 0 : n;
            }
        }

        /// <summary>True when the context's content reads as a list of items rather than one fragment.</summary>
        private bool HasTopLevelComma(int i)
        {
            // Scans from just after the phrase, skipping nested brackets. It gives true at the
            // first comma at depth 0 and false at `;`, at the `)` that closes the enclosing
            // context, or at the next clause phrase; `SELECT a FROM t, u` leaves SELECT single and
            // makes FROM multi-item.
            var depth = 0;
            for (var j = i; j < _toks.Count; j++)
            {
                var t = _toks[j];
                if (t.IsComment) continue;
                if (t.Is('(')) depth++;
                else if (t.Is(')')) { if (--depth < 0) return false; }
                else if (t.Is(';')) return false;
                else if (depth == 0)
                {
                    if (t.Is(',')) return true;

                    // Another clause phrase closes this one.
                    if (t.Kind == SqlTokenKind.Word && j > i && ClauseLength(j, first: false) > 0)
                        return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Operators plus stray punctuation such as `?`; brackets, comma, semicolon and dot are
        /// excluded.
        /// </summary>
        private static bool IsSymbol(Tok t)
            => t.Kind == SqlTokenKind.Operator || (t.Kind == SqlTokenKind.Punctuation && !t.Is('(') && !t.Is(')') && !t.Is(',') && !t.Is(';') && !t.Is('.'));

        /// <summary>
        /// Rules are tried in order and the first match wins; where tokens alone cannot decide, the
        /// source spacing (cur.SpaceBefore) is kept. A comma is followed by a space except in
        /// compact output.
        /// </summary>
        private bool NeedSpace(Tok? prev, Tok cur)
        {
            if (prev is null) return false;
            if (cur.Is(',') || cur.Is(';') || cur.Is(')')) return false;
            if (prev.Is('(')) return false;
            if (prev.Is(',')) return !_compact;

            var prevWord = prev.Kind == SqlTokenKind.Word;
            if (cur.Is('('))
            {
                // A bracket right after a name or `)` is a call, array access or subscript;
                // one right after an operator starts an expression and takes the space another
                // operand would. `VALUES(x)` used as a function is still a call, and takes no space.
                if (prev.Kind == SqlTokenKind.Operator && prev.Unary) return cur.SpaceBefore;
                // `IN (` is always spaced; `count(` follows the source. Quoted names and
                // punctuation are followed by a `(` only if the source spaced it; numbers, strings
                // and binary operators always are, as in `a + (b)`.
                if (prevWord)
                    return (SpaceBeforeBracket.Contains(prev.Upper) && !prev.Call) || cur.SpaceBefore;
                return prev.Kind is not (SqlTokenKind.QuotedName or SqlTokenKind.Punctuation) || cur.SpaceBefore;
            }
            // Dotted names keep their source spacing.
            if (cur.Is('.') || prev.Is('.'))
                return cur.SpaceBefore;
            // A parameter or variable such as `:id` written with no space before it stays glued
            // unless it follows an operator.
            if (cur.Kind == SqlTokenKind.Word && cur.Text[0] is '#' or '$' or '@' or ':' && !cur.SpaceBefore && prev.Kind != SqlTokenKind.Operator)
                return false;
            // Casts like `x::int` keep their source spacing.
            if (cur.Text == "::" || prev.Text == "::")
                return cur.SpaceBefore;
            // `arr[1]` stays glued because the bracketed part scans as a quoted name after a word.
            if (cur.Kind == SqlTokenKind.QuotedName && cur.Text[0] == '[' && (prevWord || prev.Kind == SqlTokenKind.QuotedName || prev.Is(')')))
                return cur.SpaceBefore;

            // `x'..'`, `name"..."`: a string or quoted name follows a plain word with no space between.
            if (prevWord && cur.Kind is SqlTokenKind.String or SqlTokenKind.QuotedName && !cur.SpaceBefore
                && !Keywords.Contains(prev.Upper))
                return false;

            // `a <> -1` is spaced because the sign follows a comparison, and `= ?` because `?`
            // follows one; other symbol pairs stay together unless the source spaced them.
            if (IsSymbol(prev) && IsSymbol(cur))
            {
                if (cur.SpaceBefore) return true;
                // Two symbols stay together unless the second is a sign after a comparison or
                // arithmetic operator (`a <> -1`), or a `?` placeholder after a comparison.
                var afterComparison = prev.Text is "=" or "<" or ">" or "<>" or "<=" or ">=" or "!=";
                return cur.Unary && (afterComparison || prev.Text is "*" or "/" or "+" or "||" or "%")
                    || cur.Text == "?" && afterComparison;
            }
            var symbol = prev.Kind == SqlTokenKind.Operator;
            var curSym = cur.Kind == SqlTokenKind.Operator;
            // A unary sign stays glued to its operand, so `x = -1` keeps `-1`.
            if (symbol && prev.Unary) return cur.SpaceBefore;
            if (symbol || curSym) return true;
            // Binary operators are spaced on both sides; two non-punctuation tokens get a space,
            // and anything touching punctuation follows the source.
            return prev.Kind != SqlTokenKind.Punctuation && cur.Kind != SqlTokenKind.Punctuation
                || cur.SpaceBefore;
        }
    }
}
