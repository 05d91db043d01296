/*
 * Reads a JSONPath query text into a PathQuery tree by recursive descent, using one cursor _i into
 * the string _s; each reading method starts at _i and leaves it just past what it consumed.
 * ParseWhole reads the $ and hands off to Segments for dot and bracket steps, and Bracket and
 * Selector read the selectors inside brackets. A ? selector enters the filter grammar Or, then
 * And, then Basic, then Primary, which goes back into Segments for @ and $ paths and into Function
 * for calls. The first problem found throws an InputException built by Fail, so nothing after it
 * is read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;

namespace Anvil.Core.Data;

/// <summary>The hand-written reader of a query path.</summary>
/// <remarks>
/// Deliberately small: it reads the grammar RFC 9535 lists in its ABNF. Every problem it
/// finds is one of the <see cref="InputException"/> messages that say what to write instead,
/// with the column the user can point at. A problem "here" means the end of the text when
/// there is no char left.
/// </remarks>
internal sealed class PathParser
{
    /// <summary>The biggest integer a double holds exactly. Positions and slice bounds are never past it.</summary>
    private const long MaxInt = 9007199254740991L; // 2^53 - 1

    private readonly string _s;

    /// <summary>
    /// Index of the next unread char. It may equal _s.Length, and can pass it after a trailing
    /// backslash, so End uses &gt;= rather than ==.
    /// </summary>
    private int _i;

    /// <summary>
    /// ParseWhole does not reset _i, so a second call on the same instance starts at the end of the
    /// text and reports an empty path.
    /// </summary>
    public PathParser(string path) => _s = path ?? throw new ArgumentNullException(nameof(path));

    /// <summary>
    /// The column is 1-based and clamped to one past the last char, so a problem at the end points
    /// just after the text: for "$." with at = 2 the column is 3. The line is always 1.
    /// </summary>
    private InputException Fail(string message, int at) => new(message, 1, Math.Min(at, _s.Length) + 1, null);

    private bool End => _i >= _s.Length;

    /// <summary>
    /// Returning '\0' at the end lets every comparison with a real char simply fail there, without
    /// a separate bounds check.
    /// </summary>
    private char Cur => _i < _s.Length ? _s[_i] : '\0';

    /// <summary>
    /// Looks n chars past the cursor without moving it, with the same '\0' at the end. The two-char
    /// operators ||, &amp;&amp;, == and .. rely on it.
    /// </summary>
    private char Peek(int n = 1) => _i + n < _s.Length ? _s[_i + n] : '\0';

    /// <summary>The blanks RFC 9535 names: space, tab, line feed and return, and nothing wider.</summary>
    private void Blank()
    {
        // The or-pattern binds to the is-test, so this means "not at the end and the char is one
        // of the four".
        while (_i < _s.Length && _s[_i] is ' ' or '\t' or '\n' or '\r')
        {
            _i++;
        }
    }

    /// <summary>The whole left argument: blanks, one start character, the segments, the end.</summary>
    public PathQuery ParseWhole()
    {
        // Blanks are allowed before the $ and, further down, after the last segment, but nowhere
        // inside a name or a number.
        Blank();
        if (End)
        {
            throw Fail("The path is empty. A JSONPath starts with $, for example $.name", 0);
        }

        if (Cur != '$')
        {
            throw Fail("A JSONPath must start with $ (the whole document), for example $.name", _i);
        }

        _i++;
        var query = new PathQuery();
        Segments(query.Segments);
        // Segments hands back any trailing blanks it did not use, so they are skipped here before
        // checking for leftover text.
        Blank();
        // Example: for "$.a b", Segments stops with the cursor on the space, Blank moves it to b,
        // and the error points at b.
        if (!End)
        {
            throw Fail($"Unexpected '{Cur}'. After a step, a path continues with . or [ or .. or ends.", _i);
        }

        return query;
    }

    /// <summary>Segments until the first character that is not a segment start: . [ or a space inside a longer path.</summary>
    private void Segments(List<PathSegment> list)
    {
        while (true)
        {
            // Blanks between segments are accepted ("$ .a [0]"), but if no segment follows them
            // the cursor goes back to start. Inside a filter this leaves "@.a == 1" with the
            // cursor before the blank, and Basic skips that blank itself.
            var start = _i;
            Blank();
            if (Cur == '.')
            {
                var seg = new PathSegment();
                if (Peek() == '.')
                {
                    seg.Descendant = true;
                    // Both dots are skipped and nothing else, so no blank may follow them: "$.. a"
                    // fails with the message below.
                    _i += 2;
                    if (Cur == '[')
                    {
                        Bracket(seg);
                    }
                    else if (Cur == '*')
                    {
                        _i++;
                        seg.Selectors.Add(new WildSelector());
                    }
                    else if (IsNameFirst(_i))
                    {
                        // IsNameFirst has already seen a valid first char, so ShortName never
                        // returns an empty name here.
                        seg.Selectors.Add(new NameSelector { Name = ShortName() });
                    }
                    else
                    {
                        throw Fail("After .. a name, * or [ is expected.", _i);
                    }
                }
                else
                {
                    // As after "..", the name or * has to follow the single dot directly.
                    _i++;
                    if (Cur == '*')
                    {
                        _i++;
                        seg.Selectors.Add(new WildSelector());
                    }
                    else if (IsNameFirst(_i))
                    {
                        seg.Selectors.Add(new NameSelector { Name = ShortName() });
                    }
                    else if (End)
                    {
                        // A dot at the very end gets its own message. Any other char, a digit or a
                        // quote for example, gets the longer hint about bracket notation.
                        throw Fail("The path ends with a dot. A name or * must follow it.", _i);
                    }
                    else
                    {
                        throw Fail("A name or * must follow the dot. For a name with special characters or one that starts with a digit, write ['name'].", _i);
                    }
                }

                list.Add(seg);
            }
            else if (Cur == '[')
            {
                var seg = new PathSegment();
                Bracket(seg);
                list.Add(seg);
            }
            else
            {
                // No . or [ follows, so the segment list is complete for this path.
                _i = start;
                return;
            }
        }
    }

    /// <summary>A name that needs no quotes: it starts with a letter, _ or any char above ASCII, and goes on with digits too.</summary>
    private bool IsNameFirst(int at)
    {
        if (at >= _s.Length)
        {
            return false;
        }

        var c = _s[at];
        // Checks one UTF-16 code unit, so every char at or above 0x80 counts, each half of a
        // surrogate pair included. Digits are left out, so ".0" is rejected.
        return char.IsAsciiLetter(c) || c == '_' || c >= 0x80;
    }

    private string ShortName()
    {
        var start = _i;
        // Reads while chars are ASCII letters, digits, _ or at or above 0x80. Any other char, such
        // as '-', ends the name: "$.a-b" gives the name "a", and ParseWhole then rejects the '-'.
        while (_i < _s.Length && (char.IsAsciiLetterOrDigit(_s[_i]) || _s[_i] == '_' || _s[_i] >= 0x80))
        {
            _i++;
        }

        return _s[start.._i];
    }

    /// <summary>The inside of one bracket pair: one or more selectors separated by commas.</summary>
    private void Bracket(PathSegment seg)
    {
        // open keeps the position of the [ so that "never closed" errors point at it; the ++ steps
        // past it.
        var open = _i++;
        while (true)
        {
            Blank();
            if (End)
            {
                // Reached when the text ends after the [ or after a comma.
                throw Fail("This [ is never closed. A ] is missing.", open);
            }

            // Selector always returns a selector or throws. A trailing comma, as in "[1,]",
            // therefore reaches Selector with ] under the cursor and is reported as empty
            // brackets.
            seg.Selectors.Add(Selector());
            Blank();
            if (Cur != ',')
            {
                break;
            }

            _i++;
        }

        if (Cur == ']')
        {
            _i++;
        }
        else if (End)
        {
            throw Fail("This [ is never closed. A ] is missing.", open);
        }
        else
        {
            throw Fail($"Unexpected '{Cur}' inside the brackets. A comma or ] was expected.", _i);
        }
    }

    /// <summary>One selector. Quotes decide between a name and a number before anything else.</summary>
    private PathSelector Selector()
    {
        switch (Cur)
        {
            // Quotes are checked first, so ['0'] is a member name and [0] is a position.
            case '\'' or '"':
                return new NameSelector { Name = StringLiteral() };
            case '*':
                _i++;
                return new WildSelector();
            case '?':
                _i++;
                Blank();
                // A top-level filter must be a test, so AsTest rejects a bare literal such as [?1]
                // here, even though Or lets one through.
                return new FilterSelector { Test = AsTest(Or(false)) };
        }

        // Int returns null when there is neither a minus nor a digit, so a slice may begin with
        // its colon: [:2] has a null Start.
        var number = Int();
        var afterNumber = _i;
        Blank();
        if (Cur == ':')
        {
            // `[1 : 3]` is a slice, so the space is allowed.
            var slice = new SliceSelector { Start = number };
            _i++;
            Blank();
            // End and Step may each be missing and stay null: [1:] has only Start, and [::] has
            // none of the three.
            slice.End = Int();
            Blank();
            if (Cur == ':')
            {
                _i++;
                Blank();
                slice.Step = Int();
            }

            return slice;
        }

        if (number is not null)
        {
            // Goes back to just after the digits; Bracket skips the blanks itself before it looks
            // for , or ].
            _i = afterNumber;
            // Only the integer part is taken here: "[1.5]" gives index 1 with the cursor on '.',
            // and Bracket then rejects the '.'.
            return new IndexSelector { Index = number.Value };
        }

        // Also reached after a trailing comma, as in [1,].
        if (Cur == ']')
        {
            throw Fail("The brackets are empty. Put a name in quotes, a number, *, a slice such as 0:2, or a filter starting with ?.", _i);
        }

        if (IsNameFirst(_i))
        {
            throw Fail("A name inside brackets needs quotes, for example ['name'].", _i);
        }

        throw Fail($"Unexpected '{Cur}' inside the brackets. A name in quotes, a number, *, a slice such as 0:2, or a filter starting with ? was expected.", _i);
    }

    /// <summary>A position with its sign: digits after an optional minus, nothing else, and none past 2^53-1.</summary>
    private long? Int()
    {
        var start = _i;
        // The minus is consumed before checking for digits, so "[-]" fails with the minus-sign
        // message instead of returning null.
        if (Cur == '-')
        {
            _i++;
        }

        var digits = _i;
        while (char.IsAsciiDigit(Cur))
        {
            _i++;
        }

        if (_i == digits)
        {
            if (_i > start)
            {
                throw Fail("A digit must follow the minus sign.", _i);
            }

            return null;
        }

        var raw = _s.AsSpan(start, _i - start);
        // A lone 0 is allowed, but 01 and -01 are not. The error points at the first digit, not at
        // the sign.
        if (_s[digits] == '0' && _i - digits > 1)
        {
            throw Fail("A number here cannot have extra zeros in front.", digits);
        }

        if (raw.SequenceEqual("-0"))
        {
            throw Fail("-0 is not allowed here. Write 0.", start);
        }

        // Both a value too big for a long and a value past ±(2^53-1) get this message. For
        // example, 9007199254740992 fits in a long but is one past MaxInt. Slice bounds and steps
        // get the same wording.
        if (!long.TryParse(raw, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var n) || n is > MaxInt or < -MaxInt)
        {
            throw Fail("This number is too large for a position in a list.", start);
        }

        return n;
    }

    /// <summary>A single- or double-quoted text; the two quote chars are how the two forms are told apart.</summary>
    private string StringLiteral()
    {
        // The opening char decides the closing one, so the other kind of quote may appear
        // unescaped: 'say "hi"' is valid.
        var quote = Cur;
        var open = _i++;
        var sb = new StringBuilder();
        while (true)
        {
            if (End)
            {
                throw Fail("This quoted name or text is never closed.", open);
            }

            var c = _s[_i];
            if (c == quote)
            {
                _i++;
                return sb.ToString();
            }

            if (c < 32)
            {
                throw Fail("A control character is not allowed inside quotes. Use an escape such as \\n.", _i);
            }

            if (c != '\\')
            {
                sb.Append(c);
                _i++;
                continue;
            }

            // e is the char after the backslash, and at keeps the backslash position for errors.
            // Skipping two chars can move _i past the end when the backslash is last; e is then
            // '\0' and the default case reports it.
            var e = Peek();
            var at = _i;
            _i += 2;
            switch (e)
            {
                case 'b': sb.Append('\b'); break;
                case 'f': sb.Append('\f'); break;
                case 'n': sb.Append('\n'); break;
                case 'r': sb.Append('\r'); break;
                case 't': sb.Append('\t'); break;
                case '/' or '\\': sb.Append(e); break;
                case 'u':
                    var code = Hex4(at);
                    if (char.IsHighSurrogate((char)code))
                    {
                        // A pair has to be both halves.
                        if (Cur != '\\' || Peek() != 'u')
                        {
                            throw Fail("This \\u escape is the first half of a pair and its second half is missing.", at);
                        }

                        var second = _i;
                        _i += 2;
                        var low = Hex4(second);
                        if (!char.IsLowSurrogate((char)low))
                        {
                            throw Fail("This \\u escape is the first half of a pair and is not followed by a second half.", at);
                        }

                        sb.Append((char)code).Append((char)low);
                    }
                    else if (char.IsLowSurrogate((char)code))
                    {
                        throw Fail("This \\u escape is the second half of a pair without its first half.", at);
                    }
                    else
                    {
                        sb.Append((char)code);
                    }

                    break;
                // Only the quote that opened the text can be escaped: \' works inside '...' but is
                // rejected inside "...", and \" works the other way round.
                case var _ when e == quote:
                    sb.Append(quote);
                    break;
                default:
                    throw Fail(e == '\0' ? "The text ends with a single backslash." : $"'\\{e}' is not a valid escape here.", at);
            }
        }
    }

    /// <summary>The four hex digits of a \u escape.</summary>
    private int Hex4(int at)
    {
        // at is the backslash position, so both failures point at the start of the escape and not
        // at the bad digit.
        if (_i + 4 > _s.Length)
        {
            throw Fail("A \\u escape needs exactly four hex digits (0-9, a-f).", at);
        }

        var code = 0;
        for (var k = 0; k < 4; k++)
        {
            var c = _s[_i + k];
            if (!char.IsAsciiHexDigit(c))
            {
                throw Fail("A \\u escape needs exactly four hex digits (0-9, a-f).", at);
            }

            // Each digit adds one base-16 place: "00e9" gives 0, 0, 14, then 14*16+9 = 233.
            code = code * 16 + Convert.ToInt32(c.ToString(), 16);
        }

        _i += 4;
        return code;
    }

    /// <summary>What a filter's brackets need: a comparison, a path, a group, or one of the two functions that give yes or no.</summary>
    private PathExpr AsTest(PathExpr e)
    {
        // Returns e unchanged when it passes. Comparisons, paths, groups, negations, and functions
        // whose Type is not Value are all tests.
        if (e is LitExpr)
        {
            throw Fail("A value on its own is not a test. Compare it with something, for example @.price < 10.", e.Pos);
        }

        if (e is FuncExpr { Type: ExprType.Value } fn)
        {
            throw Fail($"{fn.Name}() gives a value, not yes or no. Compare it with something, for example {fn.Name}(@.a) > 1.", e.Pos);
        }

        return e;
    }

    /// <summary>An or chain.</summary>
    private PathExpr Or(bool asArgument)
    {
        // When no || follows, the first operand is returned without AsTest. This lets a function
        // argument be a literal; callers that need a test wrap the result themselves.
        var first = And(asArgument);
        Blank();
        if (Cur != '|' || Peek() != '|')
        {
            return first;
        }

        // Once || appears, every part must be a test. The node takes the first part's position for
        // errors.
        var node = new BoolExpr { IsOr = true, Pos = first.Pos };
        node.Parts.Add(AsTest(first));
        while (Cur == '|' && Peek() == '|')
        {
            _i += 2;
            Blank();
            // Later parts are read with And(false). Because Or reads each operand with And, &&
            // binds tighter: "@.a || @.b && @.c" gives an or of @.a and (@.b && @.c).
            node.Parts.Add(AsTest(And(false)));
            Blank();
        }

        if (Cur == '|')
        {
            throw Fail("Write || for \"or\".", _i);
        }

        return node;
    }

    private PathExpr And(bool asArgument)
    {
        var first = Basic(asArgument);
        Blank();
        // A single | is caught here, right after an operand, before the && check runs.
        if (Cur == '|' && Peek() != '|')
        {
            throw Fail("Write || for \"or\".", _i);
        }

        if (Cur != '&' || Peek() != '&')
        {
            if (Cur == '&')
            {
                throw Fail("Write && for \"and\".", _i);
            }

            return first;
        }

        var node = new BoolExpr { Pos = first.Pos };
        node.Parts.Add(AsTest(first));
        while (Cur == '&' && Peek() == '&')
        {
            _i += 2;
            Blank();
            node.Parts.Add(AsTest(Basic(false)));
            Blank();
        }

        if (Cur == '&')
        {
            throw Fail("Write && for \"and\".", _i);
        }

        return node;
    }

    private PathExpr Basic(bool asArgument)
    {
        // Parentheses and ! recurse through Group, Or, And and Basic. Very deep nesting therefore
        // throws InsufficientExecutionStackException here instead of overflowing the stack.
        RuntimeHelpers.EnsureSufficientExecutionStack();
        var pos = _i;
        // The Peek keeps "!=" out, though a filter operand cannot start with != anyway.
        if (Cur == '!' && Peek() != '=')
        {
            _i++;
            Blank();
            var start = _i;
            PathExpr not;
            if (Cur == '(')
            {
                not = Group();
            }
            else
            {
                not = Primary();
                Blank();
                // A primary followed by a comparison after ! is rejected, so "!@.a == 1" must be
                // written "!(@.a == 1)".
                if (CompareOp() is not null)
                {
                    throw Fail("To negate a comparison put it in brackets: !(@.a == 1), or use != instead.", start);
                }

                // Only the check matters: it throws for "!1", and the returned value is discarded.
                AsTest(not);
            }

            return new NotExpr { Inner = not, Pos = pos };
        }

        if (Cur == '(')
        {
            return Group();
        }

        var left = Primary();
        Blank();
        var opAt = _i;
        var op = CompareOp();
        if (op is null)
        {
            if (Cur == '=')
            {
                throw Fail("Write == to compare two values.", _i);
            }

            return left;
        }

        // CompareOp only looks ahead, so the operator's one or two chars are skipped here.
        _i += op.Length;
        Blank();
        if (Cur == '(')
        {
            throw Fail("A comparison cannot have brackets around one side.", _i);
        }

        // No second comparison is read. In "@.a == 1 == 2" the second == is left over, and Bracket
        // reports it as an unexpected '='.
        var right = Primary();
        // The node's position is the operator's, and both sides must pass Comparable.
        return new CompareExpr { Op = op, Left = Comparable(left), Right = Comparable(right), Pos = opAt };
    }

    private PathExpr Group()
    {
        var open = _i++;
        Blank();
        var inner = AsTest(Or(false));
        Blank();
        if (Cur != ')')
        {
            // At the end of the text the error points at the unclosed (; otherwise it points at
            // the char found in its place.
            throw Fail(End ? "This ( is never closed. A ) is missing." : $"Unexpected '{Cur}'. A ) was expected.", End ? open : _i);
        }

        _i++;
        return new GroupExpr { Inner = inner, Pos = open };
    }

    /// <summary>
    /// Two-char operators come before their one-char prefixes, so "&lt;=" is never read as "&lt;"
    /// followed by '='.
    /// </summary>
    private string? CompareOp() => (Cur, Peek()) switch
    {
        ('=', '=') => "==",
        ('!', '=') => "!=",
        ('<', '=') => "<=",
        ('<', _) => "<",
        ('>', '=') => ">=",
        ('>', _) => ">",
        _ => null,
    };

    private PathExpr Comparable(PathExpr e)
    {
        // Singular is a property of PathQuery, so a path with *, .., a slice or a filter can only
        // be tested, not compared.
        if (e is QueryExpr { Query.Singular: false })
        {
            throw Fail("Only a path that leads to a single value can be compared (names and positions only, no *, .., slices or filters). To test many values use a nested filter.", e.Pos);
        }

        if (e is FuncExpr { Type: not ExprType.Value } fn)
        {
            throw Fail($"{fn.Name}() already gives yes or no, so it cannot be compared with a value.", e.Pos);
        }

        return e;
    }

    private PathExpr Primary()
    {
        var pos = _i;
        switch (Cur)
        {
            case '@' or '$':
                // A path may have zero segments: "@" alone is the current item and "$" the whole
                // document.
                var relative = Cur == '@';
                _i++;
                var query = new PathQuery { Relative = relative };
                Segments(query.Segments);
                return new QueryExpr { Query = query, Pos = pos };
            case '\'' or '"':
                return new LitExpr { Value = PathValue.String(StringLiteral()), Pos = pos };
            // Only '-' or a digit starts a number, so ".5" is never read as one.
            case '-' or >= '0' and <= '9':
                return new LitExpr { Value = PathValue.Number(NumberLiteral()), Pos = pos };
        }

        if (char.IsAsciiLetterLower(Cur))
        {
            // Only lowercase ASCII starts a word, so "True" falls through to the "Unexpected 'T'"
            // error.
            while (char.IsAsciiLetterLower(Cur) || char.IsAsciiDigit(Cur) || Cur == '_')
            {
                _i++;
            }

            var word = _s[pos.._i];
            // The ( must follow the name directly: "length (@)" reads the word length on its own
            // and fails as an unknown word.
            if (Cur == '(')
            {
                return Function(word, pos);
            }

            return word switch
            {
                "true" => new LitExpr { Value = PathValue.Bool(true), Pos = pos },
                "false" => new LitExpr { Value = PathValue.Bool(false), Pos = pos },
                "null" => new LitExpr { Value = PathValue.Null, Pos = pos },
                _ => throw Fail($"Unknown word '{word}'. Inside a filter use @ for the item being tested, $ for the whole document, a quoted text, a number, true, false or null.", pos),
            };
        }

        if (End)
        {
            throw Fail("The filter is not finished. A value or a path starting with @ or $ is missing.", pos);
        }

        throw Fail($"Unexpected '{Cur}' in the filter. A path starting with @ or $, a quoted text, a number, true, false or null was expected.", pos);
    }

    /// <summary>Digits with their point and exponent, RFC 9535's number: 01, .5 and 1. are not numbers.</summary>
    private string NumberLiteral()
    {
        var start = _i;
        if (Cur == '-')
        {
            _i++;
        }

        var digits = _i;
        while (char.IsAsciiDigit(Cur))
        {
            _i++;
        }

        if (_i == digits)
        {
            // Unlike Int, "-0" and fractions are allowed here, and the raw text is returned for
            // PathValue.Number to convert.
            throw Fail("A digit must follow the minus sign.", _i);
        }

        if (_s[digits] == '0' && _i - digits > 1)
        {
            throw Fail("A number cannot have extra zeros in front.", digits);
        }

        if (Cur == '.')
        {
            _i++;
            var frac = _i;
            while (char.IsAsciiDigit(Cur))
            {
                _i++;
            }

            if (_i == frac)
            {
                throw Fail("A digit must follow the decimal point.", _i);
            }
        }

        // The exponent's sign is optional but a digit must follow it: "-1.5e+3" uses all seven
        // chars, while "1e" fails.
        if (Cur is 'e' or 'E')
        {
            _i++;
            if (Cur is '+' or '-')
            {
                _i++;
            }

            var exp = _i;
            while (char.IsAsciiDigit(Cur))
            {
                _i++;
            }

            if (_i == exp)
            {
                throw Fail("A digit must follow the exponent.", _i);
            }
        }

        return _s[start.._i];
    }

    private PathExpr Function(string name, int at)
    {
        // Each char is one argument. A 'N' argument must be a path; a 'V' argument must be a
        // singular path or an expression whose Type is Value.
        var args = name switch
        {
            "length" => "V",
            "count" => "N",
            "match" => "VV",
            "search" => "VV",
            "value" => "N",
            _ => null,
        };
        if (args is null)
        {
            throw Fail($"There is no function called {name}(). The functions are length, count, match, search and value.", at);
        }

        var open = _i++;
        var fn = new FuncExpr { Name = name, Pos = at };
        Blank();
        if (Cur != ')')
        {
            while (true)
            {
                Blank();
                // Arguments are read with Or(true), which does not call AsTest on a lone operand,
                // so a literal such as 'x' in match(@.a, 'x') is accepted.
                fn.Args.Add(Or(true));
                Blank();
                if (Cur != ',')
                {
                    break;
                }

                _i++;
            }

            if (Cur != ')')
            {
                throw Fail(End ? "This ( is never closed. A ) is missing." : $"Unexpected '{Cur}'. A comma or ) was expected.", End ? open : _i);
            }
        }

        // Steps past the ). The empty-arguments case jumps here directly, so "count()" has no
        // arguments and fails the count check below.
        _i++;
        // The count is checked before the types, so a wrong-length list is reported without
        // looking at what its arguments are.
        if (fn.Args.Count != args.Length)
        {
            throw Fail($"{name}() takes {args.Length} {(args.Length == 1 ? "value" : "values")} in its brackets, not {fn.Args.Count}.", at);
        }

        for (var k = 0; k < args.Length; k++)
        {
            var a = fn.Args[k];
            if (args[k] == 'N')
            {
                // Any path passes here, singular or not, so count(@.*) is accepted.
                if (a is not QueryExpr)
                {
                    throw Fail($"{name}() needs a path (starting with @ or $) in its brackets.", a.Pos);
                }

                continue;
            }

            // A path is checked for Singular, and anything else for its Type.
            if (a is QueryExpr q ? !q.Query.Singular : a.Type != ExprType.Value)
            {
                throw Fail($"{name}() needs a single value here: a text, a number, or a path that leads to one value (no *, .., slices or filters).", a.Pos);
            }
        }

        return fn;
    }
}
