using System.Text;
using System.Text.Json;
using System.Text.Unicode;

namespace Anvil.Core.Data;

// Reads JSON with <see cref="Utf8JsonReader"/>, which scans bytes as they arrive. The input
// is pulled through a small buffer that is refilled as tokens are consumed, so the length
// of the input never bounds the memory this uses.
// The reader reports where a token starts as a byte offset into the current buffer rather than
// a line and column, so lines and columns are counted here by walking the bytes that have
// already been read. That walk remembers where it stopped and how many characters the line
// held, so over the whole run it adds no more than one pass over the input.

internal static class JsonEngine
{
    private const int MaxDuplicateWarnings = 100;

    /// <summary>
    /// Reads the whole stream once and returns its report. Malformed input ends in an
    /// InputException that carries a line and column. The buffer is always handed back to the pool,
    /// even when reading fails.
    /// </summary>
    public static JsonReport Run(Stream input, JsonSink sink, bool lenient, int defaultMaxDepth, Work work,
                                 bool enforceSourceLimits = true)
    {
        ArgumentNullException.ThrowIfNull(input);
        work ??= Work.None;

        // Comments and trailing commas are accepted only in lenient mode.
        var options = new JsonReaderOptions
        {
            MaxDepth            = defaultMaxDepth,
            CommentHandling     = lenient ? JsonCommentHandling.Allow : JsonCommentHandling.Disallow,
            AllowTrailingCommas = lenient,
        };
        var state = new JsonReaderState(options);

        // Unseekable streams report a total of zero, because their remaining length cannot be
        // known in advance.
        long total = input.CanSeek ? input.Length - input.Position : 0;
        var  buf   = System.Buffers.ArrayPool<byte>.Shared.Rent(256 * 1024);
        var  pos   = new Tracker();

        var  warnings   = new List<JsonWarning>();
        var  seen       = new List<HashSet<string>>();      // property names at each depth
        int  held       = 0;                                // bytes of the current buffer in use
        int  depth      = 0;
        int  maxDepthSeen = 0;
        int  trailingCommas = 0;
        int  comments = 0;
        int  duplicates = 0;
        long base_      = 0;
        long lastScan   = 0;                                // how far token positions have been traced
        long valueCount = 0;
        bool eof        = false;
        bool first      = true;
        bool gotRoot    = false;
        bool commaOwed  = false;                                // a comma after the previous value warrants a warning if a structure ends
        var  rootKind   = JsonKind.Null;

        try
        {
            while (true)
            {
                // Fills the buffer up to its capacity before each parse, so a token is cut only at
                // the buffer end. The reader then carries the partial token over through its
                // state.
                while (!eof && held < buf.Length)
                {
                    int read = input.Read(buf, held, buf.Length - held);
                    if (read == 0) eof = true; else held += read;
                }

                // A byte order mark is looked for only at the very start of the input. Later bytes
                // that look like one are left to the parser.
                if (first)
                {
                    first = false;
                    int skip = SkipBom(buf.AsSpan(0, held));
                    if (skip > 0) { System.Buffer.BlockCopy(buf, skip, buf, 0, held - skip); held -= skip; }
                }

                var slice = buf.AsSpan(0, held);
                var reader = new Utf8JsonReader(slice, eof, state);

                try
                {
                    while (reader.Read())
                    {
                        var type    = reader.TokenType;
                        // This offset is relative to the current buffer, not to the input. Adding
                        // base_ gives the position in the input.
                        int tokenAt = (int)reader.TokenStartIndex;

                        switch (type)
                        {
                            case JsonTokenType.Comment:
                                comments++;
                                // A comma written before a comment is hidden from the next token's
                                // gap, so it is remembered here in case a structure closes next.
                                if (GapHasComma(buf, lastScan - base_, tokenAt)) commaOwed = true;
                                // Moves the traced position past the comment, so its own text is
                                // never searched for a comma.
                                lastScan = base_ + reader.BytesConsumed;
                                continue;                        // not a value; counted but not reported
                            case JsonTokenType.StartObject:
                            case JsonTokenType.StartArray:
                                depth++;
                                if (depth > maxDepthSeen) maxDepthSeen = depth;
                                valueCount++;
                                if (type == JsonTokenType.StartObject)
                                {
                                    while (seen.Count <= depth) seen.Add(null!);
                                    // A set left over from an earlier object at the same depth is
                                    // emptied, so names are compared only within one object.
                                    seen[depth]?.Clear();
                                }
                                break;
                            case JsonTokenType.EndObject:
                            case JsonTokenType.EndArray:
                                // The bytes between the last value and the closing bracket hold a
                                // comma only when the list ends in a trailing comma. The reader
                                // accepted it only because lenient mode is on.
                                if (lenient && (commaOwed || GapHasComma(buf, lastScan - base_, tokenAt))) trailingCommas++;
                                // The parser rejects unbalanced closings before they arrive here,
                                // so depth never goes below zero.
                                depth--;
                                break;
                            case JsonTokenType.PropertyName:
                                // The reader does not check UTF-8 inside names and strings, so it
                                // is checked here. The error can then point at the token.
                                if (!Utf8.IsValid(reader.ValueSpan)) throw BadUtf8(pos, buf, held, tokenAt);
                                // The depth has not changed since the object opened, so this is
                                // the set for the object that holds the name.
                                var names = seen[depth] ??= new(StringComparer.Ordinal);
                                string name = JsonText.UnescapeToken(reader.ValueSpan, reader.ValueIsEscaped);
                                if (!names.Add(name))
                                {
                                    duplicates++;
                                    // Caps the listed warnings, while duplicates keeps counting
                                    // every repeat.
                                    if (warnings.Count < MaxDuplicateWarnings)
                                    {
                                        var (l, c) = pos.Locate(buf, held, tokenAt);
                                        warnings.Add(new JsonWarning(
                                            "The name " + JsonText.Quote(Shorten(name))
                                          + " appears more than once in the same object.", l, c));
                                    }
                                }
                                break;
                            case JsonTokenType.String:
                                if (!Utf8.IsValid(reader.ValueSpan)) throw BadUtf8(pos, buf, held, tokenAt);
                                valueCount++;
                                break;
                            default:
                                valueCount++;
                                break;
                        }

                        // The first token that is not a comment decides the root kind. A
                        // StartObject or StartArray here makes the root an object or an array.
                        if (!gotRoot) { gotRoot = true; rootKind = type switch
                        {
                            JsonTokenType.StartObject => JsonKind.Object,
                            JsonTokenType.StartArray  => JsonKind.Array,
                            JsonTokenType.String      => JsonKind.String,
                            JsonTokenType.Number      => JsonKind.Number,
                            JsonTokenType.True or JsonTokenType.False => JsonKind.Boolean,
                            _                          => JsonKind.Null,
                        }; }

                        // Any other token between a comma and the closing bracket means the comma
                        // separated real values.
                        commaOwed = false;
                        sink?.Token(ref reader);
                        lastScan = base_ + reader.BytesConsumed;
                    }
                }
                catch (JsonException ex)
                {
                    var (line, col, at) = pos.LocateError(buf, held, ex.LineNumber ?? 0, ex.BytePositionInLine ?? 0);
                    // The text passed on starts at the error position, so the message can name the
                    // character that was found there.
                    throw Friendly(ex.Message, line, col, buf.AsSpan(at, held - at), defaultMaxDepth, ex);
                }

                // At end of input the reader was given the final block. Anything it did not raise
                // as an error is complete.
                if (eof) break;
                int consumed = (int)reader.BytesConsumed;
                state = reader.CurrentState;
                // Nothing was consumed from a full buffer, so one token fills all of it. Shifting
                // would make no progress, and reading more cannot fit.
                if (consumed == 0 && held == buf.Length)
                {
                    // A single value is larger than the buffer. Grow it rather than fail.
                    if (buf.Length >= Array.MaxLength / 2)
                        throw new InputException("A single value in this JSON is too large to read (over one gigabyte).", 0, 0);
                    var bigger = System.Buffers.ArrayPool<byte>.Shared.Rent(buf.Length * 2);
                    System.Buffer.BlockCopy(buf, 0, bigger, 0, held); System.Buffers.ArrayPool<byte>.Shared.Return(buf); buf = bigger;
                    // The reader state is kept, and the same bytes are parsed again with room to
                    // finish the token.
                    continue;
                }

                // The tracker must count the lines in the consumed bytes before they are
                // overwritten by the copy below.
                pos.Shift(buf, consumed);
                System.Buffer.BlockCopy(buf, consumed, buf, 0, held - consumed);
                held -= consumed;
                // base_ is the input offset of buf[0]. It turns buffer offsets into input offsets
                // and ends as the total size.
                base_ += consumed;
                work.Check();
                work.Report(base_, total);
            }

            sink?.Finish();
            // Adds the unconsumed tail, such as trailing whitespace, so that Bytes is the full
            // input length after the BOM.
            base_ += held;
        }
        finally { System.Buffers.ArrayPool<byte>.Shared.Return(buf); }

        work.Check();

        // More were found than were listed, which happens only once the cap is reached. The note
        // says how many were left out.
        if (duplicates > warnings.Count)
            warnings.Add(new JsonWarning($"{duplicates - MaxDuplicateWarnings:N0} more duplicate names are not listed.", 0, 0));
        if (comments > 0)
            warnings.Add(new JsonWarning(
                Plural(comments, "comment") + (enforceSourceLimits
                    ? " left out of the output."            // comments were removed
                    : " accepted. Comments are not part of standard JSON."),
                0, 0));
        if (trailingCommas > 0)
            warnings.Add(new JsonWarning(Plural(trailingCommas, "trailing comma") + (enforceSourceLimits
                    ? " left out of the output."
                    : " accepted. Trailing commas are not part of standard JSON."), 0, 0));

        work.Report(1);
        return new JsonReport(rootKind, valueCount, maxDepthSeen, base_,
                              comments, trailingCommas, duplicates, warnings);
    }

    private static bool GapHasComma(byte[] buf, long from, int to)
    {
        // The traced position can lie before the buffer start after a shift, so it is clamped to
        // zero.
        int f = (int)Math.Max(0, from);
        return f < to && buf.AsSpan(f, to - f).Contains((byte)',');
    }

    /// <summary>
    /// For example, 1 gives "1 comment was" and 1500 gives "1,500 comments were".
    /// </summary>
    private static string Plural(int n, string noun) => n == 1 ? $"1 {noun} was" : $"{n:N0} {noun}s were";

    /// <summary>
    /// Keeps at most 60 UTF-16 units of a long name.
    /// </summary>
    private static string Shorten(string s) => s.Length <= 60 ? s : s[..60] + "...";

    private static int SkipBom(ReadOnlySpan<byte> b)
    {
        if (b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF) return 3;
        // FF FE also opens a UTF-32 little-endian mark, so both encodings are named in the
        // message.
        if (b.Length >= 2 && (b[0] == 0xFF && b[1] == 0xFE
         || b[0] == 0xFE && b[1] == 0xFF))
            throw new InputException("This file is saved as UTF-16 or UTF-32. Save it as UTF-8 first.", 1, 1);
        if (b.Length >= 4 && b[0] == 0 && b[1] == 0 && b[2] == 0xFE && b[3] == 0xFF)
            throw new InputException("This file is saved as UTF-16 or UTF-32. Save it as UTF-8 first.", 1, 1);
        return 0;
    }

    private static InputException BadUtf8(Tracker pos, byte[] buf, int len, int start)
    {
        var (line, col) = pos.Locate(buf, len, start);
        return new InputException(
            "This text value contains bytes that are not valid UTF-8, so the file is damaged or in another encoding.", line, col);
    }

    // The parser reports problems as sentences such as
    // "'{' is invalid immediately after a key name ..."
    // or
    // "Expected depth to be zero at the end of the JSON payload but it was 2"
    // Those do not read well in a "Validation failed" line. The meaning is worked out from
    // the message and from the character that was actually found at the error. The parser's
    // own message is kept as a fallback, so nothing is lost when a state is not named here.
    internal static InputException Friendly(string parserMessage, int line, int col,
                                            ReadOnlySpan<byte> at, int maxDepth, Exception? inner = null)
    {
        var m = parserMessage;
        bool Has(string part) => m.Contains(part, StringComparison.OrdinalIgnoreCase);

        // Cut the tail the library appends with the position numbers.
        int k = m.IndexOf(" LineNumber:", StringComparison.Ordinal);
        // Everything from the position tail onwards is cut, because line and column are reported
        // separately.
        if (k >= 0) m = m[..k];
        k = m.IndexOf(" Path:", StringComparison.Ordinal);
        if (k >= 0) m = m[..k];
        m = m.Trim();

        char   first = '\0';
        string whatWasFound = "";
        if (at.Length > 0)
        {
            Rune.DecodeFromUtf8(at, out var r, out _);
            // A character outside the BMP cannot fit in one char. It becomes U+FFFD, which matches
            // none of the checks below.
            first = r.IsBmp ? (char)r.Value : '\uFFFD';
            whatWasFound = r.Value < 32 ? "a control character" : $"'{r}'";
        }

        bool atEnd = at.Length == 0;
        // With nothing found, first stays '\0', so atEnd and startsAValue are never both true.
        bool startsAValue = first is '{' or '[' or '"' or '-' or 't' or 'f' or 'n' || char.IsAsciiLetterOrDigit(first);

        // The order of these checks matters. Broader phrases like "comment" and "invalid end of"
        // are tested last so they do not take over the more specific messages.
        string Say()
        {
            // Empty or whitespace-only input.
            if (Has("does not contain any JSON tokens") || Has("any complete JSON tokens"))
                return "The input is empty. There is no JSON to read.";

            if (Has("maximum configured depth"))
                return $"The data is nested more than {maxDepth:N0} levels deep, which is more than this tool can handle.";

            if (Has("trailing comma"))
                return "There is a comma after the last item. Remove it, or turn on the option that allows comments and trailing commas.";

            if (Has("is invalid after a value"))
            {
                // A character that can start a value, found after another value, most likely means
                // a comma between them was left out.
                if (!startsAValue)
                    return first switch
                    {
                        ':'  => "A colon is only allowed after a name inside an object.",
                        '/'  => "Comments are not part of standard JSON. Remove the comment, or turn on the option that allows comments and trailing commas.",
                        '\'' => "Text must be in double quotes, not single quotes.",
                        _    => "Unexpected " + whatWasFound + " after a value. A comma or a closing bracket was expected.",
                    };
                return "A comma is missing between two values.";
            }

            if (Has("invalid start of a property name"))
            {
                if (first == '/') return "Comments are not part of standard JSON. Remove the comment, or turn on the option that allows comments and trailing commas.";
                if (first == ',') return "There is an extra comma here.";
                if (first == '\'') return "Names must be in double quotes, not single quotes.";
                if (char.IsLetterOrDigit(first) || first is '_' or '$') return "Names in an object must be in double quotes.";
                return "Unexpected " + whatWasFound + " where a name in double quotes was expected.";
            }

            if (Has("invalid start of a value"))
            {
                if (first == '/') return "Comments are not part of standard JSON. Remove the comment, or turn on the option that allows comments and trailing commas.";
                if (first == '\'') return "Text must be in double quotes, not single quotes.";
                if (first is ']' or '}') return "A value is missing before " + whatWasFound + ".";
                if (first == ',') return "There is an extra comma here, or a value is missing before it.";
                if (first == '.') return "A number cannot start with a decimal point. Write 0.5, not .5.";
                if (first == '+') return "A number cannot start with a plus sign.";
                if (char.IsLetter(first)) return "Unexpected word. Text needs double quotes, and the only bare words are true, false and null.";
                return "Unexpected " + whatWasFound + " where a value was expected.";
            }

            if (Has("invalid after a property name"))   return "A colon (:) is missing after the name.";
            if (Has("invalid after a single JSON value")) return "There is extra text after the end of the JSON value.";
            if (Has("Expected end of string"))          return "A text value is missing its closing double quote.";
            if (Has("invalid within a JSON string"))
                return first is '\n' or '\r' ? "A text value has a line break inside it. Close the quote, or write \\n for a line break."
                     : first == '\t'         ? "A text value has a tab character inside it. Write \\t instead."
                     :                         "A text value has a control character inside it, which must be written as an escape.";
            if (Has("invalid escapable character"))     return "A backslash followed by " + whatWasFound + " is not a valid escape. After a backslash only \" \\ / b f n r t, or u with four hex digits, are allowed.";
            if (Has("invalid hex character") || Has("not a hex digit")) return "A \\u escape needs exactly four hex digits (0-9, a-f).";
            if (Has("invalid JSON literal"))            return "Unknown word. The only bare words in JSON are true, false and null, in lower case.";
            if (Has("leading zero"))                    return "A number cannot have extra zeros in front. Write 7, not 007.";
            if (Has("after a decimal point"))           return "A digit must follow the decimal point.";
            if (Has("after a sign character"))          return "A digit must follow the minus sign or the exponent sign.";
            if (Has("invalid end of a number"))         return atEnd ? "The JSON stops too soon. A closing } or ] is missing at the end."
                                                          : first == ':' ? "A colon is only allowed after a name inside an object."
                                                          : "This number has an unexpected " + whatWasFound + " in it.";
            if (Has("Expected a digit"))                return "A number is not finished. A digit is missing at the end of it.";
            if (Has("depth to be zero") || Has("open JSON object or array")) return "An object or a list is never closed. A } or ] is missing at the end.";
            if (Has("reached end of data"))             return Has("comment") ? "A comment is never closed. Its closing */ is missing."
                                                                               : "The JSON stops too soon. A value or a closing } or ] is missing at the end.";
            if (Has("without a matching open") || Has("invalid end of")) return "The closing " + whatWasFound + " does not match the bracket that was opened.";
            if (Has("comment"))                         return "A comment is not written correctly. Use // to the end of the line, or /* ... */.";

            // When no pattern matches, the parser's own message is returned without its position
            // tail.
            return m.Length > 0 ? m : "The JSON is not valid.";
        }

        return new InputException(Say(), line, col, inner);
    }

    // Turns byte offsets into a line and a column counted in UTF-16 characters.
    // Tokens are reported in file order, and a cursor that carries how far the walk has gone and how
    // many characters the current line held makes repeated lookups cost no more in total than one pass
    // over the file.
    private sealed class Tracker
    {
        private int  _line;                          // 0-based, counted.
        private int  _pos;                           // offset in the buffer the count has been advanced to.
        /// <summary>
        /// When _lineStart is negative, the start of the line has been shifted out of the buffer
        /// and _carryChars holds its length so far.
        /// </summary>
        private long _lineStart;                     // offset in the buffer of the start of _line; negative once shifted out
        private long _carryChars;                    // characters of _line already shifted out, when _lineStart is negative

        /// <summary>Advances the count to <paramref name="to"/>, counting any line break passed.</summary>
        private void Advance(byte[] buf, int to)
        {
            while (_pos < to)
            {
                // Searches with IndexOf so long runs without a line break are skipped in one step.
                int nl = buf.AsSpan(_pos, to - _pos).IndexOf((byte)'\n');
                if (nl < 0) { _pos = to; return; }
                _pos += nl + 1; _line++;
                _lineStart = _pos; _carryChars = 0;
            }
        }

        /// <summary>Column at offset <paramref name="at"/> on the current line. <paramref name="at"/> must have been reached.</summary>
        private long Column(byte[] buf, int at) =>
            (_lineStart >= 0 ? Chars(buf.AsSpan((int)_lineStart, at - (int)_lineStart)) : _carryChars + Chars(buf.AsSpan(0, at))) + 1;

        private static long Chars(ReadOnlySpan<byte> s)
        {
            long n = 0;
            foreach (var b in s)
            {
                if ((b & 0xC0) != 0x80) n++;         // a sequence's first byte carries its character
                // Lead bytes from F0 up start four-byte sequences. Each one is a surrogate pair in
                // UTF-16, so it counts as two.
                if (b >= 0xF0) n++;                  // astral code points count as two UTF-16 units
            }
            return n;
        }

        /// <summary>Line and column of an offset the reader has reported, where both are exact.</summary>
        public (int line, int column) Locate(byte[] buf, int len, int at)
        {
            // Clamps to _pos, because the walk only moves forward. An offset already passed is
            // reported at the walk's current position.
            at = Math.Clamp(at, _pos, len);
            Advance(buf, at);
            return (_line + 1, (int)Math.Min(int.MaxValue, Column(buf, at)));
        }

        /// <summary>
        /// Line and column of a reader error whose line and offset into that line came from the
        /// reader, and the offset those map to in the buffer.
        /// </summary>
        public (int line, int column, int at) LocateError(byte[] buf, int len, long line, long byteInLine)
        {
            // The reader's line number is zero-based, like _line. The walk moves forward until the
            // two agree or the buffered bytes run out.
            while (_line < line && _pos < len)
            {
                int nl = buf.AsSpan(_pos, len - _pos).IndexOf((byte)'\n');
                if (nl < 0) { _pos = len; break; }
                _pos += nl + 1; _line++;
                _lineStart = _pos; _carryChars = 0;
            }
            // The error offset is kept inside the buffer, even if the reader's offset points past
            // what is held.
            int at = (int)Math.Clamp(_lineStart + byteInLine, Math.Max(0, _lineStart), len);
            return (_line + 1, (int)Math.Min(int.MaxValue, Column(buf, at)), at);
        }

        /// <summary>Discards the first <paramref name="consumed"/> bytes, which are about to be overwritten, keeping the count.</summary>
        public void Shift(byte[] buf, int consumed)
        {
            // Every byte about to be dropped must be counted first. Otherwise line breaks in it
            // would be lost.
            Advance(buf, Math.Max(_pos, consumed));
            if (_lineStart >= consumed) _lineStart -= consumed;
            else
            {
                // The characters of the current line that leave the buffer are added to the carry.
                // Later columns then still count from the true start of the line.
                _carryChars = _lineStart >= 0 ? Chars(buf.AsSpan((int)_lineStart, consumed - (int)_lineStart))
                                              : _carryChars + Chars(buf.AsSpan(0, consumed));
                _lineStart -= consumed;
                // Forcing the value to -1 marks the line start as gone, even when the subtraction
                // left zero or more.
                if (_lineStart >= 0) _lineStart = -1;
            }
            _pos -= consumed;
        }
    }
}
