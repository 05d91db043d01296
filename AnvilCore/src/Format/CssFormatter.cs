using System.Text;

namespace Anvil.Core.Format;

/// <summary>Re-writes CSS with one declaration per line, indented by block depth (<see cref="Format"/>),
/// or squeezes it onto as few characters as it safely can (<see cref="Minify(string, bool, Work, List{string}, int)"/>).
/// A scan, not a parse: everything written is kept - strings, escapes, unquoted <c>url(…)</c> bodies,
/// custom property values and comments as written - and only the whitespace between pieces changes.</summary>
public static class CssFormatter
{
    /// <summary>Formats the whole of <paramref name="css"/> according to <paramref name="options"/>,
    /// checking <paramref name="work"/> every 4,096 characters so a large file's run can be
    /// cancelled.</summary>
    public static string Format(string css, CssFormatOptions? options = null, Work? work = null)
    {
        ArgumentNullException.ThrowIfNull(css);
        return new Run(css, options ?? new CssFormatOptions(), work ?? Work.None, minify: false, keepImportant: true)
    .Go();
    }

    /// <summary>Minifies <paramref name="css"/>. What the run met on the way - an unclosed comment or
    /// string, a <c>//</c> comment, a stray <c>}</c> or an unclosed <c>{</c> - is added to
    /// <paramref name="notes"/> with its line, offset by <paramref name="lineOffset"/>; none of it
    /// stops the run.</summary>
    internal static string Minify(string css, bool keepImportantComments, Work work, List<string> notes, int lineOffset = 0)
    {
        int Line(int at) => InputException.Locate(css.AsSpan(), at).Line + lineOffset;

        var run = new Run(css, new CssFormatOptions(), work, minify: true, keepImportant: keepImportantComments);
        var result = run.Go();

        if (run.OpenComment >= 0) notes.Add($"The comment that starts on line {Line(run.OpenComment)} is never closed.");
        if (run.OpenString >= 0) notes.Add($"The quoted text that starts on line {Line(run.OpenString)} is not closed on that line.");
        if (run.SlashSlash >= 0) notes.Add($"Line {Line(run.SlashSlash)} has a // comment. Plain CSS has no such thing (SCSS and Less do), so each one was kept as written, on a line of its own.");

        if (run.ExtraClose >= 0) notes.Add(
            $"The closing brace on line {Line(run.ExtraClose)} closes nothing, so this may not be valid CSS. "
          + "It was minified all the same.");
        else if (run.Depth > 0) notes.Add((run.Depth == 1 ? "An opening brace is" : $"{run.Depth} opening braces are")
                                        + " never closed, so this may not be valid CSS. It was minified all the same.");
        return result;
    }

    static bool IsSpace(char c) => c is '\t' or '\n' or '\f' or '\r' or ' ';

    static bool IsNewline(char c) => c is '\n' or '\f' or '\r';

    /// <summary>A letter or a digit, ASCII or not - the characters a CSS ident is made of, with a
    /// character past ASCII counting as one, as it does in the specification.</summary>
    static bool IsIdentChar(char c) => char.IsAsciiLetterOrDigit(c) || c is '-' or '_' || c >= 0x80;

    /// <summary>One formatting or minifying pass. The text between structural characters collects in
    /// <c>_seg</c>, with a parallel <c>_mask</c>: <c>T</c> marks a character of text, <c>S</c> one
    /// space standing for a whitespace run, and <c>V</c> a character kept verbatim (a string, an
    /// escape, an unquoted <c>url(…)</c>, a comment, or a custom property's bracketed value and
    /// whitespace).</summary>
    sealed class Run(string s, CssFormatOptions opt, Work work, bool minify, bool keepImportant)
    {
        readonly StringBuilder _out = new(s.Length + (minify ? 0 : s.Length / 4) + 16), _seg = new(), _mask = new();
        readonly string _nl = WebText.NewLineOf(s), _unit = WebText.IndentUnit(opt.UseTabs, opt.IndentSize);

        bool _segSpace, _custom, _pendingBlank, _afterOpen = false, _sawTopDeclaration, _endsWithLineBreak;
        int _segSpaceStart, _customAt, _segGap, _gap, _depth;

        /// <summary>Whether a minified declaration's <c>;</c> is still owed: it is written only once
        /// something other than the block's <c>}</c> follows it.</summary>
        bool _pendingSemi;

        /// <summary>Where a comment that is never closed starts, or -1.</summary>
        public int OpenComment { get; private set; } = -1;

        /// <summary>Where a quoted string not closed on its own line starts, or -1.</summary>
        public int OpenString { get; private set; } = -1;

        /// <summary>Where a <c>}</c> that closes nothing stands, or -1.</summary>
        public int ExtraClose { get; private set; } = -1;

        /// <summary>Where the first <c>//</c> comment starts, or -1.</summary>
        public int SlashSlash { get; private set; } = -1;

        /// <summary>How deep within a block the run ended: zero means every opening
        /// <c>{</c> had its close.</summary>
        public int Depth => _depth;

        public string Go()
        {
            // Checked only when i is a multiple of 4096, so a large input is cancelled and
            // reported at most once per 4,096 characters, not once per character.
            int i = 0, n = s.Length;

            while (i < n)
            {
                if ((i & 4095) == 0)
                {
                    work.Check();
                    work.Report(i, n);
                }

                char c = s[i];
                if (IsSpace(c))
                {
                    // A whitespace run is taken whole; its line breaks count towards the gap
                    // before the next piece.
                    var breaks = 0;
                    int start = i;
                    while (i < n && IsSpace(s[i]))
                    {
                        // A CRLF pair counts as one line break: a CR is counted only when no LF
                        // follows it, and the LF then counts itself.
                        if (s[i] == '\n' || s[i] == '\f' || (s[i] == '\r' && (i + 1 >= n || s[i + 1] != '\n'))) breaks++;
                        i++;
                    }

                    // Whitespace inside a piece is one space, decided on when the next character
                    // comes; whitespace before a piece only counts its line breaks.
                    if (_seg.Length > 0)
                    {
                        if (!_segSpace) _segSpaceStart = start;

                        _segSpace = true;
                    }
                    else _gap += breaks;
                    // Only a whitespace run that reaches the end of the input decides this, so a
                    // trailing line break in the source is kept in the formatted output.
                    _endsWithLineBreak = i == n && breaks > 0;

                    continue;
                }

                if (c == '/' && i + 1 < n && s[i + 1] == '*')
                {
                    int end = s.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    if (end < 0 && OpenComment < 0) OpenComment = i;
                    end = end < 0 ? n : end + 2;
                    Comment(i, end);
                    i = end;

                    continue;
                }

                if (c is '"' or '\'')
                {
                    int end = StringEnd(i);
                    // A string counts as unclosed when it ends without its own quote character,
                    // which covers a bare quote at the very end (length one) and one cut off by a
                    // newline.
                    if (OpenString < 0 && (end - i < 2 || s[end - 1] != c)) OpenString = i;

                    Verbatim(i, end);
                    i = end;

                    continue;
                }

                // An escape is kept as written, whatever character it escapes.
                if (c == '\\' && i + 1 < n)
                {
                    int end = EscapeEnd(i);
                    Verbatim(i, end);
                    i = end;

                    continue;
                }

                // An unquoted url() whose insides are its content: its spaces and slashes are data.
                if ((c == 'U' || c == 'u') && IsUnquotedUrl(i, out int urlEnd))
                {
                    Verbatim(i, urlEnd);
                    i = urlEnd;

                    continue;
                }

                // Only reached before the `;` and `}` checks, so braces, brackets and semicolons
                // inside a custom property's bracketed value never end the declaration or the
                // block.
                if (_custom && c is '(' or '[' or '{')
                {
                    // A bracket group in a custom property's value is kept whole, as written.
                    int end = BlockEnd(i);
                    Verbatim(i, end);
                    i = end;

                    continue;
                }

                // Inside a custom property value `//` is ordinary text, so it is not taken as a
                // comment there.
                if (c == '/' && i + 1 < n && s[i + 1] == '/' && !_custom)
                {
                    // A // comment runs to the end of its line, and takes that line break with it.
                    int end = i;
                    while (end < n && !IsNewline(s[end])) end++;
                    // The comment ends before the newline, but the newline itself is consumed too;
                    // a CRLF takes two characters, so `stop` lands just past the whole break.
                    int stop = end < n ? end + (s[end] == '\r' && end + 1 < n && s[end + 1] == '\n' ? 2 : 1) : n;
                    if (SlashSlash < 0) SlashSlash = i;

                    LineComment(i, end, stop);
                    i = stop;

                    continue;
                }

                if (c == '{')
                {
                    if (minify)
                    {
                        Flush();
                        // Squeeze(false) treats the text before `{` as a prelude, so a selector's
                        // combinator spaces can be dropped.
                        _out.Append(Squeeze(false)).Append('{');
                    }
                    else
                    {
                        StartLine(_segGap);
                        string selector = Prelude();
                        _out.Append(selector);
                        if (selector.Length > 0) _out.Append(' ');
                        _out.Append('{');
                    }

                    _depth++;
                    _afterOpen = true;
                    i++;
                    continue;
                }

                if (c == '}')
                {
                    if (minify)
                    {
                        // A block's last declaration needs no `;`.
                        if (_seg.Length > 0)
                        {
                            Flush();
                            _out.Append(Squeeze(true));
                        }

                        _pendingSemi = false;
                        _out.Append('}');
                        // Only the first stray `}` is recorded; depth is clamped at zero so later
                        // blocks still count correctly.
                        if (_depth == 0 && ExtraClose < 0) ExtraClose = i;
                        _depth = Math.Max(0, _depth - 1);
                    }
                    else
                    {
                        // A custom property with nothing after its colon keeps the `}` on its line.
                        bool hug = _custom && _seg.Length == _customAt && !_segSpace;

                        if (_seg.Length > 0)
                        {
                            StartLine(_segGap);
                            _out.Append(Declaration());
                        }

                        _depth = Math.Max(0, _depth - 1);
                        _gap = 0;

                        if (!hug) StartLine(0);

                        _out.Append('}');
                        // Closing a top-level block asks for one blank line before whatever is
                        // written next.
                        if (_depth == 0) _pendingBlank = true;
                    }

                    i++;

                    continue;
                }

                if (c == ';')
                {
                    // A declaration at depth zero, for example in an inline style attribute, makes
                    // the text after the last `;` be written as a declaration too.
                    if (_depth == 0 && _seg.Length > 0 && _seg[0] != '@') _sawTopDeclaration = true;

                    if (minify)
                    {
                        Flush();
                        // A declaration's `;` inside a block waits until something follows it.
                        bool semi = _seg.Length > 0 && _seg[0] != '@' && _depth > 0;
                        _out.Append(Squeeze(true));
                        if (semi) _pendingSemi = true;
                        else _out.Append(';');
                    }
                    else
                    {
                        // With nothing gathered, for example a lone `;`, the gap counted before it
                        // is used instead.
                        StartLine(_seg.Length > 0 ? _segGap : _gap);
                        _out.Append(Declaration()).Append(';');
                    }

                    i++;

                    continue;
                }

                Piece();
                _seg.Append(c);
                _mask.Append('T');

                // A `--name:` starts a custom property, whose value keeps its whitespace as written.
                if (c == ':' && !_custom && _seg.Length > 3 && _seg[0] == '-' && _seg[1] == '-' && IsCustomName())
                {
                    _custom = true;
                    _customAt = _seg.Length;
                }

                i++;
            }

            // What is left after the last structural character.
            if (_seg.Length > 0)
            {
                // Trailing text is handled as a declaration when inside an open block or after a
                // top-level declaration; otherwise it is a prelude with no `{`.
                if (minify) { Flush(); _out.Append(Squeeze(_depth > 0 || _sawTopDeclaration)); }
                else
                {
                    StartLine(_segGap);
                    _out.Append(_depth > 0 || _sawTopDeclaration ? Declaration() : Plain());
                }
            }

            // Any `;` still owed at the end is written, because no `}` came to make it
            // unnecessary.
            if (minify) Flush();
            else if (_out.Length > 0 && _endsWithLineBreak) _out.Append(_nl);

            work.Report(1);
            return _out.ToString();
        }

        /// <summary>Writes the <c>;</c> a minified declaration still owes.</summary>
        void Flush()
        {
            if (_pendingSemi) _out.Append(';');
            _pendingSemi = false;
        }

        /// <summary>Whether the piece before the <c>:</c> just added is a custom property's name:
        /// ident characters only, with whitespace allowed only right before the colon.</summary>
        bool IsCustomName()
        {
            var n = _seg.Length - 1;
            for (int k = 0; k < n; k++)
            {
                // An S is accepted only when it sits directly before the colon. For `--a :` the S
                // at k=3 is fine, since n=4 and k+1==n; a space inside the name fails.
                if (_mask[k] is 'S' ? k + 1 != n : _mask[k] is 'T' && !IsIdentChar(_seg[k])) return false;
            }

            return true;
        }

        /// <summary>Where the string starting at <paramref name="i"/> ends, one past its closing
        /// quote if it has one: an unescaped newline ends it too, as does the end of the input.</summary>
        int StringEnd(int i)
        {
            char quote = s[i];
            int n = s.Length;
            i++;
            while (i < n)
            {
                char c = s[i];
                if (c == '\\')
                {
                    // An escaped CRLF is one escape, just as `\`+CR or `\`+LF is.
                    if (i + 2 < n && s[i + 1] == '\r' && s[i + 2] == '\n') i++;
                    // Moves past the backslash and the character it escapes, so an escaped quote
                    // does not close the string.
                    i += 2;
                    continue;
                }

                if (c == quote) return i + 1;
                // An unescaped newline ends the string and is taken inside it; a CRLF counts as
                // one break.
                if (IsNewline(c)) return i + (c == '\r' && i + 1 < n && s[i + 1] == '\n' ? 2 : 1);

                i++;
            }

            return n;
        }

        /// <summary>Where an escape starting at <paramref name="i"/> (a backslash) ends: a code point
        /// escape takes up to six hex digits and one whitespace character after them, unless only
        /// whitespace and comments stand between it and a <c>;</c>, <c>{</c>, <c>}</c> or the end of the
        /// input; an escaped CRLF or surrogate pair is taken whole, anything else is one character.</summary>
        int EscapeEnd(int i)
        {
            int n = s.Length;
            int k = i + 1;
            // Callers make sure k < n, since they call this only when `i + 1 < n`.
            if (char.IsAsciiHexDigit(s[k]))
            {
                while (k < n && k < i + 7 && char.IsAsciiHexDigit(s[k])) k++;
                if (k >= n || !IsSpace(s[k])) return k;

                var after = k;
                while (after < n)
                {
                    if (IsSpace(s[after])) after++;
                    else if (s[after] == '/' && after + 1 < n && s[after + 1] == '*')
                    {
                        var close = s.IndexOf("*/", after + 2, StringComparison.Ordinal);
                        after = close < 0 ? n : close + 2;
                    }
                    else break;
                }

                // A whitespace character ahead of `;`, `{`, `}` or the end of the input is left
                // outside the escape, so it stays ordinary whitespace there.
                if (after >= n || s[after] is ';' or '{' or '}') return k;

                // Otherwise one whitespace character ends the escape and belongs to it; a CRLF
                // counts as that one character.
                return k + (s[k] == '\r' && k + 1 < n && s[k + 1] == '\n' ? 2 : 1);
            }

            if (s[k] == '\r' && k + 1 < n && s[k + 1] == '\n') return k + 2;

            return char.IsHighSurrogate(s[k]) && k + 1 < n && char.IsLowSurrogate(s[k + 1]) ? k + 2 : k + 1;
        }

        /// <summary>Whether <c>url(</c> starting at <paramref name="i"/> is one whose insides are its own
        /// content (no quote after its whitespace run - a quoted one is an ordinary string), and where it
        /// ends: one past its close, or the end of the input.</summary>
        bool IsUnquotedUrl(int i, out int end)
        {
            end = 0;
            int n = s.Length;
            // `| 32` lowercases an ASCII letter, so `url(`, `URL(` and `Url(` all match; the
            // opening parenthesis itself must follow directly.
            if (i + 4 > n || s[i + 3] != '(' || (s[i + 1] | 32) != 'r' || (s[i + 2] | 32) != 'l') return false;
            // Part of a longer ident such as `myurl(`, or an escaped `u`, is not the start of a
            // url.
            if (i > 0 && (IsIdentChar(s[i - 1]) || s[i - 1] == '\\')) return false;

            var k = i + 4;
            while (k < n && IsSpace(s[k])) k++;
            if (k < n && s[k] is '"' or '\'') return false;

            while (k < n)
            {
                // An escape can hide a `)`, so the escaped character is skipped too.
                if (s[k] == '\\') { k += 2; continue; }

                if (s[k] == ')') { end = k + 1; return true; }

                k++;
            }

            // An unclosed url runs to the end of the input and is still kept verbatim.
            end = n;
            return true;
        }

        /// <summary>Where the block opened at an opening bracket - <c>(</c>, <c>[</c>, <c>{</c> - ends:
        /// one past the matching close, skipping comments, strings, escapes and unquoted <c>url()</c>s,
        /// or the end of the input if it never closes.</summary>
        int BlockEnd(int i)
        {
            int n = s.Length, depth = 0;
            while (i < n)
            {
                char c = s[i];

                if (c == '/' && i + 1 < n && s[i + 1] == '*')
                {
                    var end = s.IndexOf("*/", i + 2, StringComparison.Ordinal);

                    i = end < 0 ? n : end + 2;
                    continue;
                }

                if (c is '"' or '\'')
                {
                    i = StringEnd(i);
                    continue;
                }

                if (c == '\\' && i + 1 < n)
                {
                    i = EscapeEnd(i);
                    continue;
                }

                if ((c == 'U' || c == 'u') && IsUnquotedUrl(i, out int urlEnd))
                {
                    i = urlEnd;
                    continue;
                }

                // Every kind of bracket counts as the same depth, so the group ends once the count
                // falls back to zero, whichever bracket closes it.
                if (c is '(' or '[' or '{') depth++;
                else if (c is ')' or ']' or '}' && --depth == 0) return i + 1;

                i++;
            }

            return n;
        }

        /// <summary>Starts the next character of a piece: the first one takes over the gap before it,
        /// and a whitespace run met since the last one becomes one space - or, after a custom
        /// property's colon, is kept as written.</summary>
        void Piece()
        {
            if (_seg.Length == 0)
            {
                _segGap = _gap;
                _gap = 0;
            }
            else if (_segSpace)
            {
                // Only whitespace after the custom property's colon is kept exactly as written;
                // whitespace in its name still becomes one space.
                if (_custom && _seg.Length > _customAt)
                {
                    // The run is read again from the source, because only its start was remembered
                    // when it was met.
                    int end = _segSpaceStart;
                    while (end < s.Length && IsSpace(s[end])) end++;
                    _seg.Append(s, _segSpaceStart, end - _segSpaceStart);
                    _mask.Append('V', end - _segSpaceStart);
                }
                else
                {
                    _seg.Append(' ');
                    _mask.Append('S');
                }
            }

            _segSpace = false;
        }

        /// <summary>Adds the source text from <paramref name="start"/> to <paramref name="end"/> to the
        /// piece, to be kept as written.</summary>
        void Verbatim(int start, int end)
        {
            Piece();
            _seg.Append(s, start, end - start);
            _mask.Append('V', end - start);
        }

        /// <summary>A <c>//</c> comment: inside a piece it is kept verbatim; otherwise it is written as
        /// it stands, after the code before it on the same line or on a line of its own.</summary>
        void LineComment(int start, int textEnd, int end)
        {
            if (_seg.Length > 0)
            {
                Verbatim(start, end);
                return;
            }

            var text = s.AsSpan(start, textEnd - start);
            if (minify)
            {
                Flush();
                // Appended with a plain `\n`, because the comment would otherwise swallow all the
                // minified text that follows it.
                _out.Append(text).Append('\n');
                return;
            }
            else
            {
                // A comment with no line break before it stays on the line it followed.
                if (_gap == 0 && _out.Length > 0) _out.Append(' ').Append(text);
                else
                {
                    StartLine(_gap);
                    _out.Append(text);
                }
            }

            // A line comment that took its newline leaves a gap of one, so the next piece starts
            // on a fresh line.
            _gap = end > textEnd ? 1 : 0;
            _endsWithLineBreak = end == s.Length && end > textEnd;
        }

        /// <summary>One <c>/* */</c> comment. Minified, it is dropped - unless it stands in a custom
        /// property's value or is a kept <c>/*!</c> one - and where dropping it would join two pieces
        /// of text, an empty <c>/**/</c> stands in for it. Formatted, it is kept: inside a piece
        /// verbatim, otherwise after the code before it on the same line or on a line of its own.</summary>
        void Comment(int start, int end)
        {
            var text = s.AsSpan(start, end - start);
            if (minify)
            {
                if (_custom)
                {
                    Verbatim(start, end);
                    return;
                }

                if (keepImportant && text.StartsWith("/*!"))
                {
                    if (_seg.Length > 0)
                    {
                        Verbatim(start, end);
                        return;
                    }

                    Flush();
                    _out.Append(text).Append('\n');
                    return;
                }

                // Comments right behind this one are dropped with it; what follows them decides.
                int after = end;
                // A run of adjacent comments is dropped together, and the character after the last
                // one decides whether a separator is needed.
                while (after + 1 < s.Length && s[after] == '/' && s[after + 1] == '*')
                {
                    int close = s.IndexOf("*/", after + 2, StringComparison.Ordinal);
                    after = close < 0 ? s.Length : close + 2;
                }

                bool textAfter = after < s.Length && !IsSpace(s[after])
                    && s[after] is not (')' or ',' or ';' or ']' or '{' or '}');
                bool textBefore = _seg.Length > 0 && !_segSpace
                    && !(_mask[_mask.Length - 1] == 'T' && _seg[_seg.Length - 1] is '(' or ',' or ':' or '[');
                if (textBefore && textAfter)
                {
                    _seg.Append("/**/");
                    _mask.Append('V', 4);
                }

                return;
            }

            if (_seg.Length > 0)
            {
                Verbatim(start, end);
                return;
            }

            if (_gap == 0 && _out.Length > 0) _out.Append(' ').Append(text);
            else
            {
                StartLine(_gap);
                _out.Append(text);
            }

            _gap = 0;
        }

        /// <summary>Starts a line at the current depth, with one blank line before it where a
        /// top-level block has just closed or <paramref name="gapBefore"/> is two or more - but never
        /// right after an opening brace.</summary>
        void StartLine(int gapBefore)
        {
            if (_out.Length > 0)
            {
                _out.Append(_nl);
                // Never a blank line straight after `{`, even if a block just closed or the source
                // had a gap there.
                if (!_afterOpen)
                {
                    if (_pendingBlank || gapBefore >= 2) _out.Append(_nl);
                }
            }

            _pendingBlank = false;
            _afterOpen = false;

            for (var d = 0; d < _depth; d++) _out.Append(_unit);
        }

        /// <summary>Takes the accumulated piece and its mask, clearing both, with whether whitespace
        /// followed it.</summary>
        string Take(out string mask, out bool spaceAfter)
        {
            var text = _seg.ToString();
            mask = _mask.ToString();
            spaceAfter = _segSpace;
            _seg.Clear();
            _mask.Clear();
            // Clearing `_custom` here means custom-property mode lasts only until the piece is
            // taken.
            _segSpace = _custom = false;
            _segGap = 0;
            _gap = 0;
            return text;
        }

        /// <summary>The accumulated piece, written as it is.</summary>
        string Plain()
        {
            return Take(out _, out _);
        }

        /// <summary>A block's prelude. With <see cref="CssFormatOptions.SelectorPerLine"/> on, a
        /// comma-separated selector list gets one selector per line, at the block's own depth; an
        /// at-rule's prelude and a custom property's are left as they are.</summary>
        string Prelude()
        {
            string text = Take(out string mask, out bool spaceAfter);
            if (!opt.SelectorPerLine || text.Length == 0 || text[0] == '@'
                || text.StartsWith("--", StringComparison.Ordinal)
                || text.IndexOf(',') < 0) return text;

            var buf = new StringBuilder(text.Length + 16);
            var bracket = 0;
            for (var i = 0; i < text.Length; i++)
            {
                var c = text[i];
                buf.Append(c);
                if (mask[i] is not 'T') continue;

                if (c is '(' or '[')
                {
                    bracket++;
                    continue;
                }

                if (c is ')' or ']')
                {
                    bracket = Math.Max(0, bracket - 1);
                    continue;
                }

                // A comma inside `:is(a, b)` or `[x=","]`, or a comma that ends the text, never
                // splits the line.
                if (c != ',' || bracket != 0 || i + 1 >= text.Length) continue;

                // The one space after the comma is skipped, so the next selector starts at the
                // indent rather than after a space.
                if (mask[i + 1] is 'S')
                    i++;

                buf.Append(_nl);
                // Later selectors are indented to the block's own depth, to line up with the first
                // one that StartLine wrote.
                for (var d = 0; d < _depth; d++) buf.Append(_unit);
            }

            return buf.ToString();
        }

        /// <summary>Splits a declaration's text <paramref name="text"/>/<paramref name="mask"/> into name
        /// and value at its first colon. The name must be made of ident characters (or <c>$</c> and
        /// <c>*</c>); an at-rule is never split. Whitespace around the colon belongs to neither.</summary>
        static bool SplitDeclaration(string text, string mask, out int nameEnd, out int valueStart)
        {
            nameEnd = valueStart = 0;
            if (text.Length == 0 || text[0] == '@') return false;

            var colon = -1;
            for (var i = 0; i < text.Length; i++)
            {
                // A space right before the colon is allowed.
                if (mask[i] is 'S' && i + 1 < text.Length && text[i + 1] == ':' && mask[i + 1] is 'T')
                    continue;

                if (mask[i] is 'T' && text[i] == ':') { colon = i; break; }
                // Any non-ident character before the colon, for example in `a:hover`, means the
                // text is not a declaration and is left unsplit.
                if (mask[i] is not 'T' || (!IsIdentChar(text[i]) && text[i] is not ('$' or '*')))
                    return false;
            }

            // A colon at position 0 leaves an empty name, so that is not a declaration either.
            if (colon <= 0) return false;

            nameEnd = colon;
            while (nameEnd > 0 && mask[nameEnd - 1] == 'S') nameEnd--;

            valueStart = colon + 1;
            while (valueStart < text.Length && mask[valueStart] == 'S') valueStart++;
            return true;
        }

        /// <summary>A declaration written as <c>name: value</c>, its value as written; one with no value
        /// keeps a space after its colon only where whitespace followed it. Anything that is not a
        /// declaration is written as it is.</summary>
        string Declaration()
        {
            var text = Take(out var mask, out var spaceAfter);
            if (!SplitDeclaration(text, mask, out var nameEnd, out var valueStart)) return text;

            return valueStart >= text.Length
                ? string.Concat(text.AsSpan(0, nameEnd), spaceAfter ? ": " : ":")
                : string.Concat(text.AsSpan(0, nameEnd), ": ", text.AsSpan(valueStart));
        }

        /// <summary>The accumulated piece with its whitespace squeezed, for minifying. A space is
        /// dropped after <c>(</c>, <c>[</c> or <c>,</c> and before <c>)</c>, <c>]</c> or <c>,</c>;
        /// before a declaration value's <c>!</c>; beside a selector's top-level <c>+</c>, <c>&gt;</c>
        /// or <c>~</c>; and after a colon inside an <c>@media</c> or <c>@container</c> condition's
        /// parentheses. A declaration loses the whitespace around its colon. Every other space stays
        /// one space.</summary>
        string Squeeze(bool isDeclaration)
        {
            var text = Take(out var mask, out var spaceAfter);
            if (text.Length == 0) return text;

            var buf = new StringBuilder(text.Length);
            var valueStart = 0;
            var selector = false;
            var atCondition = false;

            if (text[0] == '@')
            {
                atCondition = text.StartsWith("@media", StringComparison.OrdinalIgnoreCase)
                    || text.StartsWith("@container", StringComparison.OrdinalIgnoreCase);
            }
            else if (isDeclaration)
            {
                if (SplitDeclaration(text, mask, out var nameEnd, out var start))
                {
                    buf.Append(text, 0, nameEnd).Append(':');
                    // A declaration with an empty value keeps one space after its colon when
                    // whitespace followed it.
                    if (start >= text.Length && spaceAfter) buf.Append(' ');
                    valueStart = start;
                }
            }
            else
            {
                selector = !text.StartsWith("--", StringComparison.Ordinal);
            }

            var depth = 0;
            for (var i = valueStart; i < text.Length; i++)
            {
                var c = text[i];
                if (mask[i] is 'S')
                {
                    var prev = i > 0 && mask[i - 1] is 'T' ? text[i - 1] : '\0';
                    var next = i + 1 < text.Length && mask[i + 1] is 'T' ? text[i + 1] : '\0';
                    // The S mask marks a space only; a verbatim character next to it counts as no
                    // neighbour, so spaces beside strings and comments stay.
                    var drop = prev is '(' or ',' or '['
                        || next is ')' or ',' or ']'
                        || (isDeclaration && valueStart > 0 && next == '!')
                        || (selector && depth == 0 && (prev is '+' or '>' or '~' || next is '+' or '>' or '~'));
                    // Inside `@media (min-width: 500px)` this gives `(min-width:500px)`; outside
                    // the parentheses, as in `@media screen and`, the spaces stay.
                    if (!drop && !(atCondition && depth > 0 && prev == ':'))
                        buf.Append(' ');
                }
                else
                {
                    if (mask[i] is 'T')
                    {
                        if (c is '(' or '[') depth++;
                        else if (c is ')' or ']') depth = Math.Max(0, depth - 1);
                    }

                    buf.Append(c);
                }
            }

            return buf.ToString();
        }
    }
}
