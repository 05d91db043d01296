/*
 * Turns a .NET regular expression pattern into a flat list of described parts, each with its
 * position, nesting depth, kind and whether it is a problem. A Parser walks the pattern by
 * recursive descent: Sequence reads parts up to a closing parenthesis, Atom hands each part to
 * Group, CharClass, Escape or Literal, and a repeat mark is folded into the part before it.
 * Explain reads the pattern twice. The first pass, with no known groups, collects the group names
 * and numbers the pattern defines, and the second pass checks backreferences, balancing groups and
 * conditions against them. Options such as ignore case travel down the reading as a copied Opts
 * value, and adjacent plain characters are gathered into one part whose wording is written only
 * when the part is settled.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Anvil.Core.Regexp;

/// <summary>Describes what each part of a .NET regular expression does, in English.</summary>
public static class RegexExplainer
{
    /// <summary>How deep groups may nest before the pattern is described as being nested too deeply.</summary>
    public const int MaxNesting = 250;

    /// <summary>
    /// Returns the parts in the order the parser added them: a group comes before the parts inside
    /// it, and a repeat mark is usually merged into the part it repeats rather than listed on its
    /// own.
    /// </summary>
    public static IReadOnlyList<RegexPart> Explain(string pattern, RegexFlags flags = RegexFlags.None)
    {
        ArgumentNullException.ThrowIfNull(pattern);
        // The first read only gathers which groups exist. A reference such as \2 or \k<x> can
        // point to a group defined later in the pattern, so it cannot be checked until the whole
        // pattern has been read once.
        var first = Read(pattern, flags, known: null);
        // The second read sees the known groups, so references to missing groups become problems.
        // In ECMAScript mode a number such as \12 can also be cut down to the longest group number
        // that exists.
        var parser = Read(pattern, flags, first.Known());
        var parts = new List<RegexPart>(parser.Nodes.Count);
        foreach (var node in parser.Nodes)
        {
            // Each part's text is cut from the pattern by the node's Index and Length, so those
            // must stay inside the pattern for every node.
            parts.Add(new RegexPart(node.Index, node.Length, pattern.Substring(node.Index, node.Length), node.Meaning, node.Depth, node.Kind, node.Problem));
        }

        return parts;
    }

    /// <summary>True when the pattern is too nested to describe (the explanation is then not available).</summary>
    public static bool NestsTooDeeply(string pattern, RegexFlags flags = RegexFlags.None)
    {
        ArgumentNullException.ThrowIfNull(pattern);
        // One read is enough here, because the depth limit does not depend on which groups exist.
        // TooDeep is set by Group or CharClass when they reach MaxDepth, and they then skip the
        // rest of the pattern.
        return Read(pattern, flags, known: null).TooDeep;
    }

    /// <summary>Reads a pattern. When <paramref name="known"/> is given, it supplies the names the pattern itself does not define.</summary>
    private static Parser Read(string pattern, RegexFlags flags, Groups? known)
    {
        // ECMAScript changes how some escapes are read (\d, \w, \k, numbered references and base-8
        // codes), so the flag goes to the parser rather than into Opts.
        var parser = new Parser(pattern, (flags & RegexFlags.EcmaScript) != 0, known);
        // The starting options come from the flags. Inline options such as (?i) change copies of
        // these later, never the flags themselves.
        var options = new Opts(
            (flags & RegexFlags.IgnoreCase) != 0,
            (flags & RegexFlags.Multiline) != 0,
            (flags & RegexFlags.Singleline) != 0,
            (flags & RegexFlags.ExplicitCapture) != 0,
            (flags & RegexFlags.IgnorePatternWhitespace) != 0);
        // Sequence at depth 0 stops only at the end or at a ")". A ")" there cannot close
        // anything, so it is reported and skipped and reading resumes. A pattern such as "a)b"
        // therefore still yields parts for a and for b.
        while (parser.Pos < pattern.Length)
        {
            parser.Sequence(depth: 0, ref options);
            if (parser.Pos < pattern.Length)
            {
                // A ")" with no "(" before it.
                parser.Add(parser.Pos, 1, "a closing ) that has no opening ( before it", depth: 0, RegexPartKind.Problem, problem: true);
                parser.Pos++;
            }
        }

        // Literal runs are extended in place and their wording is refreshed only on demand, so
        // every run still marked as changed is written out before the parts are returned.
        foreach (var node in parser.Nodes)
        {
            Parser.Settle(node);
        }

        return parser;
    }

    /// <summary>The explanation as text: one part to a line, indented by how deep it is nested.</summary>
    public static string ExplainAsText(string pattern, RegexFlags flags = RegexFlags.None)
    {
        var sb = new StringBuilder();
        foreach (var part in Explain(pattern, flags))
        {
            // Each part takes one line: two spaces per level of nesting, then the part's own text
            // with line breaks turned into spaces, then its meaning. Line breaks can appear in the
            // text as literal characters or as blanks in x mode. Example: at depth 1, "a*" is
            // written after two spaces, followed by two more spaces and its meaning.
            sb.Append(' ', part.Depth * 2)
                .Append(part.Text.Replace("\r", " ").Replace("\n", " "))
                .Append("  ")
                .Append(part.IsProblem ? "(problem) " : "")
                .Append(part.Meaning)
                .Append('\n');
        }

        return sb.ToString();
    }

    /// <summary>The names and numbers a pattern actually uses.</summary>
    private sealed record Groups(HashSet<int> Numbers, HashSet<string> Names)
    {
        public bool Has(string nameOrNumber)
        {
            // A name is looked up as written; the set passed in compares ordinally, so case
            // matters. Otherwise the text is tried as a plain number (NumberStyles.None: no sign,
            // no spaces) among the group numbers. Example: "2" and "02" are both found when group
            // 2 exists. "+2" is not found, and neither is a number too large for an int.
            return Names.Contains(nameOrNumber) || (int.TryParse(nameOrNumber, NumberStyles.None, CultureInfo.InvariantCulture, out var number) && Numbers.Contains(number));
        }
    }

    /// <summary>The options in effect where a part stands. Each branch of a group starts from the ones outside it.</summary>
    private record struct Opts(bool I, bool M, bool S, bool N, bool X);

    /// <summary>
    /// One described part while it is still being read. Unlike RegexPart it stays open to change. A
    /// literal run grows, a repeat mark lengthens it and adds to its meaning, and a group's length
    /// is known only once its ")" has been read.
    /// </summary>
    internal sealed class Node
    {
        /// <summary>
        /// Where the part starts in the pattern, in UTF-16 units. Together with Length it gives the
        /// text the part covers, including any repeat mark folded into it.
        /// </summary>
        public int Index;

        public int Length;

        public string Meaning = "";

        /// <summary>
        /// 0 at the top level, and one more inside each group, including the condition of a
        /// conditional.
        /// </summary>
        public int Depth;

        public RegexPartKind Kind;

        public bool Problem;

        /// <summary>
        /// Set once a repeat mark has been applied. It keeps Literal from joining further
        /// characters to the part.
        /// </summary>
        public bool Quantified;

        /// <summary>Set on a part that a repeat mark after it cannot apply to, such as inline options.</summary>
        public bool NoRepeat;

        /// <summary>The text of a run of plain characters.</summary>
        public StringBuilder? Lit;

        /// <summary>Whether <see cref="Lit"/> has changed since its meaning was last written.</summary>
        public bool LitDirty;

        /// <summary>
        /// The ignore-case option in effect when the run started. Settle uses it when it rewrites
        /// the run's wording.
        /// </summary>
        public bool LitIgnoreCase;

        /// <summary>Where the run's last character starts. A repeat mark after it applies to that character alone, not to the rest of the run.</summary>
        public int LastUnit;

        /// <summary>
        /// How many characters of Lit the last unit added: 2 for a surrogate pair, otherwise 1.
        /// This can differ from that unit's length in the pattern; for example, "\." covers two
        /// pattern characters but adds one.
        /// </summary>
        public int LastUnitChars;
    }

    /// <summary>
    /// Reading state for one pass over the pattern: the position, the parts found so far and the
    /// groups defined so far. A new Parser is made for each pass, so nothing carries over between
    /// passes except the Groups given to the constructor.
    /// </summary>
    private sealed class Parser
    {
        /// <summary>
        /// Checked by both Group and CharClass, so neither recursion goes deeper than this.
        /// </summary>
        public const int MaxDepth = MaxNesting;

        private readonly string _pattern;

        private readonly bool _ecmaScript;

        /// <summary>
        /// Null on the first pass, when references are taken on trust. On the second pass it holds
        /// every group of the pattern, as given by Known from the first pass.
        /// </summary>
        private readonly Groups? _known;

        /// <summary>Set when groups or character classes nest more than <see cref="MaxDepth"/> deep.</summary>
        public bool TooDeep;

        /// <summary>
        /// Kept in the order they were added. A group's node is added before its contents and gets
        /// its length after them.
        /// </summary>
        public readonly List<Node> Nodes = [];

        /// <summary>
        /// The next pattern index to read. Each reading method moves it past what it consumed.
        /// </summary>
        public int Pos;

        /// <summary>
        /// How many unnamed capturing groups have been opened so far; the next one gets this plus
        /// one.
        /// </summary>
        private int _groupNumber;

        private readonly HashSet<string> _names = new(StringComparer.Ordinal);

        /// <summary>
        /// Numbers given explicitly as group names, as in (?&lt;3&gt;...).
        /// </summary>
        private readonly HashSet<int> _numbered = [];

        /// <summary>Whether we are inside a conditional's condition; "(?imn)" there is an error in .NET.</summary>
        private bool _insideConditional;

        public Parser(string pattern, bool ecmaScript, Groups? known)
        {
            _pattern = pattern;
            _ecmaScript = ecmaScript;
            _known = known;
        }

        /// <summary>Everything in the pattern that a reference could point at.</summary>
        public Groups Known()
        {
            // Example: for "(a)(?<x>b)(?<3>c)", the numbers start as {3, 1}, and x then takes 2,
            // the first free number after the one positional group. Each name just takes the next
            // free number, so the resulting set is the same whatever order the names come in.
            var numbers = new HashSet<int>(_numbered);
            for (var i = 1; i <= _groupNumber; i++)
            {
                numbers.Add(i);
            }

            // .NET numbers the named groups after the positional ones.
            var n = _groupNumber + 1;
            foreach (var name in _names)
            {
                while (numbers.Contains(n))
                {
                    n++;
                }

                numbers.Add(n);
            }

            return new Groups(numbers, _names);
        }

        private void Define(string name)
        {
            // A name made only of digits is a group number, as in (?<3>...). A number too large
            // for an int is not recorded.
            if (name.All(char.IsAsciiDigit))
            {
                if (int.TryParse(name, out var number))
                {
                    _numbered.Add(number);
                }
            }
            else
            {
                _names.Add(name);
            }
        }

        private static bool IsWordChar(char c)
        {
            // Letters of every letter category and non-spacing marks count, because those values
            // come first in UnicodeCategory, up to NonSpacingMark. Decimal digits and connector
            // punctuation such as underscore also count. The result decides where group names end
            // and whether an escaped character is a letter or a symbol.
            if (c is '\u200C' or '\u200D')
            {
                return true; // .NET counts these as word characters even though Unicode does not
            }
            var category = char.GetUnicodeCategory(c);
            return category <= UnicodeCategory.NonSpacingMark || category == UnicodeCategory.DecimalDigitNumber || category == UnicodeCategory.ConnectorPunctuation;
        }

        /// <summary>
        /// Appends the node to Nodes and also returns it, so callers can lengthen it or change its
        /// meaning afterwards.
        /// </summary>
        public Node Add(int index, int length, string meaning, int depth, RegexPartKind kind, bool problem = false)
        {
            var node = new Node
            {
                Index = index,
                Length = length,
                Meaning = meaning,
                Depth = depth,
                Kind = kind,
                Problem = problem,
            };
            Nodes.Add(node);
            return node;
        }

        // ---- Reading ----
        private static bool IsBlank(char c) => c is ' ' or (>= '\t' and <= '\r');

        /// <summary>
        /// A sequence of parts, up to the ")" that closes the group it is in, or to the end of the pattern at the top level.
        /// With the options "x" it does not read blanks and does read comments.
        /// </summary>
        public void Sequence(int depth, ref Opts o)
        {
            // The part a repeat mark would apply to. It is null at the start, after "|", after a
            // repeat mark, and after parts that cannot be repeated.
            Node? last = null;
            var lastWasQuantifier = false;

            // Whether a comment stands between the last part and what follows it.
            var stood = false;

            while (Pos < _pattern.Length)
            {
                var c = _pattern[Pos];
                // The ")" is left for the caller: Group consumes it as its own close, and Read
                // reports it as unmatched at the top level.
                if (c == ')')
                {
                    return;
                }

                // With the options "x", blanks are not read at all, and a blank does not separate parts.
                if (o.X && IsBlank(c))
                {
                    Pos++;
                    continue;
                }

                // An x-mode comment runs up to the line feed but not through it; the line feed is
                // then skipped as a blank. The comment leaves last unchanged, so in "a #note\n*"
                // the * still repeats a, but as a part of its own because stood is set.
                if (o.X && c == '#')
                {
                    var start = Pos;
                    while (Pos < _pattern.Length && _pattern[Pos] != '\n')
                    {
                        Pos++;
                    }

                    Add(start, Pos - start, "a comment; it matches nothing", depth, RegexPartKind.Comment);
                    stood = true;
                    continue;
                }

                if (c == '|')
                {
                    // "|" starts a new branch, so a repeat mark right after it has nothing to
                    // repeat.
                    Add(Pos++, 1, "or: either what is before this or what is after it", depth, RegexPartKind.Alternation);
                    last = null;
                    lastWasQuantifier = false;
                    stood = false;
                    continue;
                }

                // Repeat marks are tried before Atom, so "*" or "{2}" never reaches Atom. A "{"
                // that does not begin a full repeat mark gives 0 here and is then read as a plain
                // character.
                var quantifierLength = QuantifierLength(Pos, o.X, out var coreLength);
                if (quantifierLength > 0)
                {
                    if (last is null)
                    {
                        Add(
                            Pos,
                            quantifierLength,
                            lastWasQuantifier
                                ? "a second repeat mark straight after another; .NET does not allow this (it has no possessive marks such as *+; use an atomic group (?>...) instead)"
                                : "a repeat mark with nothing before it to repeat",
                            depth,
                            RegexPartKind.Problem,
                            problem: true);
                    }
                    else
                    {
                        Repeat(last, quantifierLength, coreLength, stood, depth, o);
                    }

                    Pos += quantifierLength;
                    // Set only when a mark was actually applied. In "a*++" the first "+" is
                    // reported as a second mark, and the next "+" as having nothing to repeat.
                    lastWasQuantifier = last is not null;
                    last = null;
                    continue;
                }

                var atom = Atom(depth, ref o);
                // A well-formed (?#...) comment does not replace last, so a repeat mark after it
                // still reaches the part before the comment. An unclosed one is a problem and is
                // treated like any other part.
                if (atom.Kind == RegexPartKind.Comment && !atom.Problem)
                {
                    stood = true;
                    continue;
                }

                // Inline options such as (?i) set NoRepeat, so in "(?i)*" the * is reported as
                // having nothing to repeat.
                last = atom.NoRepeat ? null : atom;
                lastWasQuantifier = false;
                stood = false;
            }
        }

        /// <summary>Past blanks and comments, when they are not significant.</summary>
        private int SkipBlank(int i, bool x)
        {
            // Used only when looking for the lazy "?" of a repeat mark, so "a* ?" in x mode and
            // "a*(?#note)?" are both lazy. The repeat mark's length then includes whatever was
            // skipped.
            while (i < _pattern.Length)
            {
                if (x && IsBlank(_pattern[i]))
                {
                    i++;
                }
                else if (x && _pattern[i] == '#')
                {
                    while (i < _pattern.Length && _pattern[i] != '\n')
                    {
                        i++;
                    }
                }
                else if (i + 2 < _pattern.Length && _pattern[i] == '(' && _pattern[i + 1] == '?' && _pattern[i + 2] == '#')
                {
                    // A "(?#...)" comment is passed over whether or not the options "x" are on.
                    var close = _pattern.IndexOf(')', i);
                    if (close < 0)
                    {
                        // An unclosed "(?#" is not skipped, so the search for the "?" stops there.
                        break;
                    }

                    i = close + 1;
                }
                else
                {
                    break;
                }
            }

            return i;
        }

        /// <summary>
        /// The length of the repeat mark at <paramref name="i"/> (which may be followed by the mark "?"), or 0 when there is none.
        /// <paramref name="core"/> is the length of the count itself; a "?" after it asks for the shortest repeat instead of the longest.
        /// </summary>
        private int QuantifierLength(int i, bool x, out int core)
        {
            // Example: at "{2,5}?" the count is five characters, so core is 5 and the result is 6.
            // At "{,5}" or "{3" the result is 0, and those characters are read as plain text.
            core = 0;
            if (i >= _pattern.Length)
            {
                return 0;
            }

            var n = i;
            if (_pattern[n] is '*' or '+' or '?')
            {
                n++;
            }
            else if (_pattern[n] == '{')
            {
                n++;
                var start = n;
                while (n < _pattern.Length && char.IsAsciiDigit(_pattern[n]))
                {
                    n++;
                }

                // No digit right after "{", as in "{,5}" or "{a}", means there is no repeat mark.
                if (n == start)
                {
                    return 0;
                }

                if (n < _pattern.Length && _pattern[n] == ',')
                {
                    n++;
                    while (n < _pattern.Length && char.IsAsciiDigit(_pattern[n]))
                    {
                        n++;
                    }
                }

                if (n >= _pattern.Length || _pattern[n] != '}')
                {
                    return 0; // "{...}" that is not a repeat mark is read as plain text
                }

                n++;
            }
            else
            {
                return 0;
            }

            core = n - i;

            // A "?" straight after the repeat mark asks for the shortest way to repeat instead of the longest.
            var q = SkipBlank(n, x);
            if (q < _pattern.Length && _pattern[q] == '?')
            {
                n = q + 1;
            }

            return n - i;
        }

        /// <summary>
        /// Called with Pos at the repeat mark; it does not move Pos, which Sequence does
        /// afterwards. It words the count and notes counts the engine would reject. It then either
        /// lengthens the target to cover the mark or, when a comment stands between them, gives the
        /// mark a part of its own.
        /// </summary>
        private void Repeat(Node target, int len, int coreLen, bool apart, int depth, Opts o)
        {
            // An explanation still being filled in (a literal run being joined up) is settled first,
            // so the repeat is added to it and not lost.
            Settle(target);
            // The mark is lazy exactly when QuantifierLength counted a "?" beyond the count.
            var lazy = len > coreLen;
            var core = _pattern.Substring(Pos, coreLen);
            string howMany;
            string? problem = null;
            if (core == "*")
            {
                howMany = "zero or more times";
            }
            else if (core == "+")
            {
                howMany = "one or more times";
            }
            else if (core == "?")
            {
                howMany = "optional (zero or one time)";
            }
            else
            {
                // {n}, {n,} or {n,m}
                var digits = core[1..^1];
                var comma = digits.IndexOf(',');
                howMany = comma < 0
                    ? "exactly " + Times(digits)
                    : comma == digits.Length - 1
                        ? digits[..comma] + " or more times"
                        : "between " + digits[..comma] + " and " + digits[(comma + 1)..] + " times";

                // For "{n}" and "{n,}" both ends are the same number, so only "{n,m}" can be the
                // wrong way round. Example: "{5,2}" parses 5 and 2, and 2 < 5 gives the wrong-way
                // problem. A number too large for an int, as in "{99999999999}", is reported
                // instead.
                var first = comma < 0 ? digits : digits[..comma];
                var second = comma >= 0 && comma != digits.Length - 1 ? digits[(comma + 1)..] : first;
                if (!int.TryParse(first, out var low) || !int.TryParse(second, out var high))
                {
                    problem = "the count is too large for the engine";
                }
                else if (high < low)
                {
                    problem = "the counts are the wrong way round; put the smaller number first";
                }
            }

            // An exact count such as "{3}" is not marked as greedy, since it can match only one
            // way. "?" has its own wording in both its greedy and lazy forms.
            if (lazy)
            {
                howMany += core == "?" ? ", preferring to leave it out" : ", as few as possible";
            }
            else if (core != "?" && (core[0] != '{' || core.Contains(',')))
            {
                howMany += " (as many as possible)";
            }

            if (apart)
            {
                // A comment stands between the repeat mark and what it repeats, so the mark gets a part of its own.
                var thing = target.Lit is { } run
                    ? LiteralMeaning(run.ToString(run.Length - target.LastUnitChars, target.LastUnitChars), o.I)
                    : "the piece before the comment";
                Add(Pos, len, "a repeat mark for " + thing + ": " + howMany + (problem is { } apartProblem ? " (" + apartProblem + ")" : ""), depth, problem is null ? RegexPartKind.Repeat : RegexPartKind.Problem, problem is not null);
                target.Quantified = true;
                target.Lit = null;
                return;
            }

            // Example: in "abc*" the run "abc" (index 0, length 3, last unit at 2) becomes "ab"
            // with length 2. A new part for "c" at index 2 becomes the target, and below it is
            // lengthened to 2 so that it covers "c*".
            if (target.Lit is { } text && target.LastUnit > target.Index)
            {
                // The repeat applies to the run's last character only, so split it there: the run keeps what came
                // before, and its last character becomes a part of its own to repeat.
                var end = target.Index + target.Length;
                var last = text.ToString(text.Length - target.LastUnitChars, target.LastUnitChars);
                text.Length -= target.LastUnitChars;
                target.Length = target.LastUnit - target.Index;
                target.Meaning = LiteralMeaning(text.ToString(), o.I);
                target.LitDirty = false;
                target = Add(target.LastUnit, end - target.LastUnit, LiteralMeaning(last, o.I), depth, RegexPartKind.Literal);
            }

            // The target now reaches to the end of the mark, including any blanks skipped between
            // them in x mode.
            target.Length = Pos + len - target.Index;
            target.Meaning += ", " + howMany;
            if (problem is { } targetProblem)
            {
                target.Meaning += " (" + targetProblem + ")";
                target.Problem = true;
            }

            target.Quantified = true;
            // Clearing Lit ends the run, so a character after the mark starts a new part, and
            // Settle leaves this meaning alone.
            target.Lit = null;
        }

        /// <summary>
        /// Used only for an exact count, so "{1}" reads "exactly 1 time".
        /// </summary>
        private static string Times(string n) => n == "1" ? "1 time" : n + " times";

        /// <summary>
        /// Reads one part starting at Pos, which Sequence has already found is not ")", "|", a
        /// repeat mark or an x-mode blank or comment. For a plain character the node returned may
        /// be an existing run that the character joined.
        /// </summary>
        private Node Atom(int depth, ref Opts o)
        {
            var start = Pos;
            var c = _pattern[Pos];
            switch (c)
            {
                case '(':
                    return Group(depth, ref o);

                case '[':
                {
                    string? bad = null;
                    // bad keeps the first problem found inside the class, including nested
                    // subtractions. A missing "]" is reported instead of it, since the class then
                    // runs to the end of the pattern.
                    var described = CharClass(out var closed, ref bad);
                    if (!closed)
                    {
                        described += " (the closing ] is missing)";
                    }
                    else if (bad is not null)
                    {
                        described += " (" + bad + ")";
                    }

                    return Add(start, Pos - start, described, depth, RegexPartKind.CharacterClass, !closed || bad is not null);
                }

                case '.':
                    Pos++;
                    return Add(start, 1, o.S ? "any character, line breaks included" : "any character except a line break", depth, RegexPartKind.Any);

                case '^':
                    Pos++;
                    // The wording follows the multiline option in effect at this point, which may
                    // come from an inline (?m) earlier in the group.
                    return Add(start, 1, o.M ? "the start of a line" : "the start of the text", depth, RegexPartKind.Anchor);

                case '$':
                    Pos++;
                    return Add(start, 1, o.M ? "the end of a line" : "the end of the text (or just before a final line break)", depth, RegexPartKind.Anchor);

                case '\\':
                    return Escape(depth, o);

                default:
                {
                    // A surrogate pair is taken as one character, so a repeat mark after it
                    // applies to the whole pair and not only to its low half.
                    var unitLength = char.IsHighSurrogate(c) && Pos + 1 < _pattern.Length && char.IsLowSurrogate(_pattern[Pos + 1]) ? 2 : 1;
                    Pos += unitLength;
                    return Literal(start, Pos - start, _pattern.Substring(start, unitLength), depth, o);
                }
            }
        }

        /// <summary>
        /// A literal character, joining up with any run of them right before it, so that the run is
        /// explained once as a whole.
        /// </summary>
        private Node Literal(int start, int length, string value, int depth, Opts o)
        {
            // Joins only when the last node added is an unrepeated run at the same depth that ends
            // exactly where this character starts. A blank in x mode, a comment or any other part
            // in between starts a new run. Example: "ab" becomes one run "ab", but "a b" in x mode
            // becomes two.
            if (Nodes.Count > 0 && Nodes[^1] is { Lit: not null, Quantified: false } last && last.Depth == depth && last.Index + last.Length == start)
            {
                last.Lit.Append(value);
                // The wording is not rewritten here. The run is only marked as changed, and Settle
                // writes the wording when it is needed.
                last.LitDirty = true;
                // The last unit is recorded so that a following repeat mark can split it off.
                last.LastUnit = start;
                last.LastUnitChars = value.Length;
                last.Length += length;
                return last;
            }

            var node = Add(start, length, LiteralMeaning(value, o.I), depth, RegexPartKind.Literal);
            node.Lit = new StringBuilder(value);
            node.LitIgnoreCase = o.I;
            node.LastUnit = start;
            node.LastUnitChars = value.Length;
            return node;
        }

        /// <summary>Writes the explanation of a run of literals that has grown since it was last written.</summary>
        public static void Settle(Node n)
        {
            if (n.Lit is not null && n.LitDirty)
            {
                // The ignore-case setting from when the run started is used, not the current one.
                n.Meaning = LiteralMeaning(n.Lit.ToString(), n.LitIgnoreCase);
                n.LitDirty = false;
            }
        }

        private static string LiteralMeaning(string value, bool ignoreCase)
        {
            // Example: a run of 100 characters is shown by its first 60 and described as 100
            // characters. The cut moves back to 59 when the 60th character is the first half of a
            // surrogate pair.
            if (value.Length > 80)
            {
                var cut = char.IsHighSurrogate(value[59]) ? 59 : 60; // never split a surrogate pair
                return $"the text {Show(value[..cut])} and so on ({value.Length} characters of plain text)" + (ignoreCase && value.Any(char.IsLetter) ? " (in either case)" : "");
            }

            // A surrogate pair counts as one character. If Show named the character, as "a tab",
            // that name is used as it is; otherwise the quoted text gets "the character" or "the
            // text" in front. Example: "a" gives "the character 'a'" and "ab" gives "the text
            // 'ab'". With ignore case, "ab" adds "(in either case)" but "12" does not.
            var oneCharacter = value.Length == 1 || value.Length == 2 && char.IsSurrogatePair(value, 0);
            var text = Show(value);
            return (text[0] != '\'' ? text : oneCharacter ? "the character " + text : "the text " + text) + (ignoreCase && value.Any(char.IsLetter) ? " (in either case)" : "");
        }

        private static string Show(string value)
        {
            // A single character is shown by name, including the ones that are easy to overlook.
            if (value.Length == 1)
            {
                switch (value[0])
                {
                    case '\t': return "a tab";
                    case '\n': return "a line feed";
                    case '\r': return "a carriage return";
                    case '\f': return "a form feed";
                    case '\v': return "a vertical tab";
                    case '\a': return "a bell character";
                    case '\b': return "a backspace";
                    case '\x1B': return "an escape character";
                    case '\0': return "the NUL character";
                    case ' ': return "a space";
                }

                // Other invisible single characters are given as U+ and four hexadecimal digits
                // instead of being quoted.
                if (char.IsControl(value[0]) || char.GetUnicodeCategory(value[0]) is UnicodeCategory.Format or UnicodeCategory.OtherNotAssigned)
                {
                    return "the character U+" + ((int)value[0]).ToString("X4");
                }
            }

            var sb = new StringBuilder("'");
            foreach (var c in value)
            {
                switch (c)
                {
                    case '\t': sb.Append("\\t"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    default:
                        sb.Append(char.IsControl(c) ? "\\u" + ((int)c).ToString("X4") : c.ToString());
                        break;
                }
            }

            return sb.Append('\'').ToString();
        }

        /// <summary>
        /// Pos is at the backslash. Returns the node for the escape; for an escaped symbol such as
        /// \. this may be a literal run it joined.
        /// </summary>
        private Node Escape(int depth, Opts o)
        {
            var start = Pos;
            if (Pos + 1 >= _pattern.Length)
            {
                Pos++;
                return Add(start, 1, "a backslash at the very end with nothing after it", depth, RegexPartKind.Problem, true);
            }

            var c = _pattern[Pos + 1];
            Pos += 2;

            if (Shorthand(c) is { } shorthand)
            {
                return Add(start, 2, shorthand, depth, RegexPartKind.Escape);
            }

            switch (c)
            {
                case 'b':
                    return Add(start, 2, "a word boundary: the place between a word character and a non-word character", depth, RegexPartKind.Anchor);

                case 'B':
                    return Add(start, 2, "a place that is not a word boundary", depth, RegexPartKind.Anchor);

                case 'A':
                    return Add(start, 2, "the start of the text (never the start of a later line)", depth, RegexPartKind.Anchor);

                case 'Z':
                    return Add(start, 2, "the end of the text (or just before a final line break)", depth, RegexPartKind.Anchor);

                case 'z':
                    return Add(start, 2, "the very end of the text", depth, RegexPartKind.Anchor);

                case 'G':
                    return Add(start, 2, "the place where the previous match ended", depth, RegexPartKind.Anchor);

                case 'P' or 'p':
                {
                    var description = UnicodeProperty(c == 'P');
                    return description is null
                        ? Add(start, Pos - start, @"\" + c + " must be followed by a Unicode category or block name in braces, such as \\p{L} or \\p{IsGreek}", depth, RegexPartKind.Problem, true)
                        : Add(start, Pos - start, description, depth, RegexPartKind.Escape);
                }

                case '\'' or '<' or 'k':
                {
                    // A named reference: \k<name>, \k'name', \<name> or \'name'.
                    var i = c == 'k' ? Pos : Pos - 1;
                    if (i + 1 < _pattern.Length && _pattern[i] is '\'' or '<')
                    {
                        var close = _pattern[i] == '<' ? '>' : '\'';
                        var nameStart = i + 1;
                        var nameEnd = nameStart;
                        while (nameEnd < _pattern.Length && IsWordChar(_pattern[nameEnd]))
                        {
                            nameEnd++;
                        }

                        var name = _pattern[(i + 1)..nameEnd];
                        // A name starting with a digit must be all digits, so \k<1a> is not read
                        // as a reference.
                        if (name.Length > 0 && nameEnd < _pattern.Length && _pattern[nameEnd] == close && (!char.IsAsciiDigit(name[0]) || name.All(char.IsAsciiDigit)))
                        {
                            Pos = nameEnd + 1;
                            // On the first pass _known is null, and every well-formed reference is
                            // accepted.
                            return _known is not null && !_known.Has(name)
                                ? Add(start, Pos - start, "a reference to group '" + name + "', but the pattern has no group with that name", depth, RegexPartKind.Problem, problem: true)
                                : Add(start, Pos - start, "the same text that group '" + name + "' matched earlier", depth, RegexPartKind.Backreference);
                        }
                    }

                    if (c == 'k')
                    {
                        // In ECMAScript, a \k that does not form a valid reference is read as the
                        // letter k. What follows it is then read as ordinary pattern text.
                        if (_ecmaScript && i + 1 < _pattern.Length && _pattern[i] is '\'' or '<')
                        {
                            return Add(start, 2, LiteralMeaning("k", o.I), depth, RegexPartKind.Escape);
                        }

                        return Add(start, Pos - start, @"\k must be followed by a group name, as in \k<name>", depth, RegexPartKind.Problem, true);
                    }

                    // A "\<" or "\'" that does not form a reference falls through and is read as
                    // an escaped symbol.
                    break;
                }
            }

            if (c is >= '1' and <= '9')
            {
                // Either a reference to a group ("\1" or "\12"), or a character code in base 8 ("\077").
                var digitsEnd = Pos;
                while (digitsEnd < _pattern.Length && char.IsAsciiDigit(_pattern[digitsEnd]))
                {
                    digitsEnd++;
                }

                // Example: in "\12" the number is "12", read from the first digit through the last
                // of the digits that follow one another.
                var number = _pattern[(start + 1)..digitsEnd];
                // ECMAScript drops digits from the end until a group with that number exists.
                // Example: with two groups, "\12" becomes a reference to group 1, and the "2" is
                // read later as plain text. With no groups, the number becomes empty.
                if (_ecmaScript && _known is not null)
                {
                    while (number.Length > 0 && !_known.Has(number))
                    {
                        number = number[..^1];
                    }

                    digitsEnd = start + 1 + number.Length;
                }

                if (_known is null || (number.Length > 0 && _known.Has(number)))
                {
                    Pos = digitsEnd;
                    return Add(start, Pos - start, "the same text that group " + number + " matched earlier", depth, RegexPartKind.Backreference);
                }

                // Outside ECMAScript, a single-digit reference to a missing group is an error,
                // while longer numbers fall through to base 8 below.
                if (!_ecmaScript && number.Length == 1)
                {
                    return Add(start, 2, "a reference to group " + number + ", but the pattern has no such group", depth, RegexPartKind.Problem, problem: true);
                }

                // Example: "\12" with fewer than 12 groups is read as base 8: 1*8+2 = 10, a line
                // feed. At most three digits are read, and the result is cut to its low eight
                // bits, so "\777" (511) gives 255. In ECMAScript reading stops once the value
                // reaches 32; "\41" stops after two digits at 33.
                if (c <= '7')
                {
                    var value = 0;
                    var len = 0;
                    Pos = start + 1;
                    while (Pos < _pattern.Length && len < 3)
                    {
                        var digit = _pattern[Pos];
                        if (digit is < '0' or > '7')
                        {
                            break;
                        }

                        value = value * 8 + (digit - '0');
                        len++;
                        Pos++;
                        if (_ecmaScript && value >= 32)
                        {
                            break;
                        }
                    }

                    return Add(start, Pos - start, LiteralMeaning(((char)(value & 0xFF)).ToString(), false) + " (a character code in base 8, because there is no group with this number)", depth, RegexPartKind.Escape);
                }
            }

            // Everything else is an escaped character.
            Pos = start;
            var literal = EscapedChar(out var problem);
            if (literal is null)
            {
                return Add(start, Pos - start, problem!, depth, RegexPartKind.Problem, true);
            }

            // An escape written with a letter or digit (\t, \x41) is a part of its own; an escaped symbol joins the run of plain characters.
            return IsWordChar(c) ? Add(start, Pos - start, LiteralMeaning(literal, false), depth, RegexPartKind.Escape) : Literal(start, Pos - start, literal, depth, o);
        }

        /// <summary>
        /// The negated forms have the same wording in both modes; only \d and \w are narrowed to
        /// ASCII by ECMAScript.
        /// </summary>
        private string? Shorthand(char c)
            => c switch
            {
                'd' => _ecmaScript ? "a digit (0-9)" : "a digit (0-9 and the digits of other scripts)",
                'D' => "any character that is not a digit",
                'w' => _ecmaScript ? "a word character (a-z, A-Z, 0-9 or _)" : "a word character (a letter, digit or underscore, in any script)",
                'W' => "any character that is not a word character",
                's' => "a whitespace character (space, tab, line break ...)",
                'S' => "any character that is not whitespace",
                _ => null,
            };

        /// <summary>
        /// Whether the engine accepts <paramref name="name"/> as a Unicode category or block. Only names made of
        /// letters, digits, hyphens and underscores are put to it.
        /// </summary>
        private static bool PropertyExists(string name)
        {
            // Only names of ASCII letters, digits, hyphens and underscores, up to 64 characters,
            // are placed into the test pattern, so the name cannot change what "\p{...}" means
            // there. The engine then decides: constructing the Regex throws ArgumentException for
            // a name it does not know.
            if (name.Length == 0 || name.Length > 64 || name.AsSpan().IndexOfAnyExcept("abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789-_") >= 0)
            {
                return false;
            }

            try
            {
                _ = new Regex(@"\p{" + name + "}");
                return true;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        private string? UnicodeProperty(bool negated)
        {
            // Pos is just after \p or \P. With no "{", Pos stays there. With no "}", the rest of
            // the pattern is taken. For an unknown name Pos is moved past the "}", so the whole
            // \p{...} becomes one problem part.
            if (Pos >= _pattern.Length || _pattern[Pos] != '{')
            {
                return null;
            }

            var close = _pattern.IndexOf('}', Pos);
            if (close < 0)
            {
                Pos = _pattern.Length;
                return null;
            }

            var name = _pattern[(Pos + 1)..close];
            Pos = close + 1;
            if (!PropertyExists(name))
            {
                return null;
            }

            // The general categories have their own wording. Any other known name starting with
            // "Is" is taken as a block, as in \p{IsGreek}; the rest are worded generally.
            var what = name == "L" ? "a letter in any script"
                : name == "Lu" ? "an uppercase letter"
                : name == "Ll" ? "a lowercase letter"
                : name == "Lt" ? "a titlecase letter"
                : name == "Lm" ? "a modifier letter"
                : name == "Lo" ? "a letter without case (such as Chinese or Arabic)"
                : name == "M" ? "a combining mark"
                : name == "Mn" ? "a non-spacing mark"
                : name == "Mc" ? "a spacing mark"
                : name == "Me" ? "an enclosing mark"
                : name == "N" ? "a number of any kind"
                : name == "Nd" ? "a decimal digit in any script"
                : name == "Nl" ? "a letter-like number (such as a Roman numeral)"
                : name == "No" ? "another kind of number (such as a fraction)"
                : name == "P" ? "a punctuation character"
                : name == "Pc" ? "a connector such as underscore"
                : name == "Pd" ? "a dash"
                : name == "Ps" ? "an opening bracket"
                : name == "Pe" ? "a closing bracket"
                : name == "Pi" ? "an opening quote"
                : name == "Pf" ? "a closing quote"
                : name == "Po" ? "other punctuation"
                : name == "S" ? "a symbol"
                : name == "Sm" ? "a mathematics symbol"
                : name == "Sc" ? "a currency symbol"
                : name == "Sk" ? "a modifier symbol"
                : name == "So" ? "another kind of symbol"
                : name == "Z" ? "a separator"
                : name == "Zs" ? "a space separator"
                : name == "Zl" ? "a line separator"
                : name == "Zp" ? "a paragraph separator"
                : name == "C" ? "a control or other invisible character"
                : name == "Cc" ? "a control character"
                : name == "Cf" ? "a formatting character"
                : name == "Cs" ? "half of a surrogate pair"
                : name == "Co" ? "a private-use character"
                : name == "Cn" ? "an unassigned code point"
                : name.StartsWith("Is", StringComparison.Ordinal) && name.Length > 2 ? "a character in the Unicode block '" + name[2..] + "'"
                : "a character in the Unicode category or block '" + name + "'";

            return negated ? "any character that is not " + what : what;
        }

        /// <summary>A character written after a backslash (\* or \u00E9), or null with an explanation in <paramref name="problem"/>.</summary>
        private string? EscapedChar(out string? problem)
        {
            // Pos is at the backslash. The method returns the character as a string, or two
            // characters for a surrogate pair, and leaves Pos after the escape. Callers must have
            // checked that a character follows the backslash.
            problem = null;
            var c = _pattern[Pos + 1];
            Pos += 2;
            switch (c)
            {
                case 't': return "\t";
                case 'n': return "\n";
                case 'r': return "\r";
                case 'f': return "\f";
                case 'v': return "\v";
                case 'e': return "\x1B";
                case 'a': return "\a";
                case 'x':
                    return Hex(2, ref problem);
                case 'u':
                    return Hex(4, ref problem);
                case 'c':
                    // Example: \cM is 'M' (0x4D) minus '@' (0x40), which is 0x0D, a carriage
                    // return. A lowercase letter is made uppercase first, so \cm gives the same
                    // result.
                    if (Pos < _pattern.Length && (char.IsAsciiLetter(_pattern[Pos]) || _pattern[Pos] is >= '@' and <= '_'))
                    {
                        return ((char)(char.ToUpperInvariant(_pattern[Pos++]) - '@')).ToString();
                    }

                    problem = @"\c must be followed by a letter, as in \cM";
                    return null;
                // \0 takes at most two more base-8 digits, so "\012" is 1*8+2 = 10, and "\0" alone
                // is NUL.
                case '0':
                {
                    var value = 0;
                    var len = 0;
                    while (Pos < _pattern.Length && len < 2)
                    {
                        var digit = _pattern[Pos];
                        if (digit is < '0' or > '7')
                        {
                            break;
                        }

                        value = value * 8 + (digit - '0');
                        len++;
                        Pos++;
                    }

                    return ((char)value).ToString();
                }
                default:
                    // Outside ECMAScript, an escaped letter, digit or underscore with no meaning
                    // of its own is an error, as in \q. In ECMAScript it stands for the character
                    // itself.
                    if (IsWordChar(c) && !_ecmaScript)
                    {
                        problem = $"a backslash followed by '{c}', which has no meaning here";
                        return null;
                    }

                    // A high surrogate followed by its low half is returned as the pair, and Pos
                    // moves past both.
                    return char.IsHighSurrogate(c) && Pos < _pattern.Length && char.IsLowSurrogate(_pattern[Pos])
                        ? _pattern.Substring(Pos++ - 1, 2)
                        : c.ToString();
            }
        }

        private string? Hex(int digits, ref string? problem)
        {
            if (Pos + digits <= _pattern.Length)
            {
                var text = _pattern.AsSpan(Pos, digits);
                if (text.IndexOfAnyExcept("0123456789abcdefABCDEF") < 0)
                {
                    var value = int.Parse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                    Pos += digits;
                    return ((char)value).ToString();
                }
            }

            problem = $"\\{(digits == 2 ? 'x' : 'u')} must be followed by exactly {digits} hexadecimal digits";
            return null;
        }

        /// <summary>
        /// Pos is at "[". On return it is after the "]" that closes the class, or at the end of the
        /// pattern when there is none. The method calls itself only for a subtraction, and nesting
        /// counts those levels.
        /// </summary>
        private string CharClass(out bool closed, ref string? bad, int nesting = 0)
        {
            closed = false;
            if (nesting >= MaxDepth)
            {
                TooDeep = true;
                bad ??= "nested too deeply";
                Pos = _pattern.Length;
                return "character classes nested too deeply to explain";
            }

            // Each item is described on its own; a wrong range or a misplaced subtraction is noted as the class's problem.
            Pos++; // the "["
            var items = new List<string>();
            var negated = false;
            if (Pos < _pattern.Length && _pattern[Pos] == '^')
            {
                negated = true;
                Pos++;
            }

            string? minus = null;

            // Example: "[^a-c]" is described as "any one character except: 'a' to 'c'", and a
            // subtraction adds its own description after "but not when it is".
            string Describe()
            {
                var text = (negated ? "any one character except: " : "any one character of: ") + (items.Count == 0 ? "(nothing)" : string.Join(", ", items));
                return minus is null ? text : text + "; " + "but not when it is " + minus;
            }

            var first = true; // the character right after "[" (or after "[^") is read as itself, even "]"
            while (Pos < _pattern.Length)
            {
                var c = _pattern[Pos];
                // In ECMAScript, "[^]" closes at once and so allows any character. Otherwise a "]"
                // in first place is a member, as in "[]a]".
                if (c == ']' && (!first || _ecmaScript && negated))
                {
                    Pos++;
                    closed = true;
                    break;
                }

                var atStart = first;
                first = false;

                // A subtraction: what the class allows, minus what is inside: [0-9-[3]]. It must be the last thing
                // before the close bracket.
                if (c == '-' && !atStart && Pos + 1 < _pattern.Length && _pattern[Pos + 1] == '[')
                {
                    Pos++;
                    minus = CharClass(out var bracketClosed, ref bad, nesting + 1);
                    // If the inner class never closes, neither does this one, so closed stays
                    // false.
                    if (!bracketClosed)
                    {
                        return Describe();
                    }

                    // Anything but "]" after the subtraction is a problem. Reading goes on, so
                    // those characters still appear as members.
                    if (Pos < _pattern.Length && _pattern[Pos] != ']')
                    {
                        bad ??= "a subtraction -[...] must be the last thing inside [ ]";
                    }

                    continue;
                }

                // "\-" is a plain hyphen.
                if (c == '\\' && Pos + 1 < _pattern.Length && _pattern[Pos + 1] == '-')
                {
                    Pos += 2;
                    items.Add("'-'");
                    continue;
                }

                var atom = ClassAtom(out var description, out var broken);
                if (broken)
                {
                    bad ??= description!;
                }

                // A hyphen between two characters is a range; a hyphen that cannot be a range is just a character.
                if (atom is not null && Pos + 1 < _pattern.Length && _pattern[Pos] is '-' && _pattern[Pos + 1] != ']' && _pattern[Pos + 1] != '[')
                {
                    var hyphen = Pos;
                    Pos++;
                    var end = ClassAtom(out var endDescription, out var endBroken);
                    if (end is not null)
                    {
                        // Only single UTF-16 characters are compared, so a range with a surrogate
                        // pair at either end is not checked for order. Example: "[z-a]" is
                        // reported because 'z' comes after 'a'.
                        if (atom.Length == 1 && end.Length == 1 && atom[0] > end[0])
                        {
                            bad ??= "the range " + ShowIn(atom) + " to " + ShowIn(end) + " is the wrong way round";
                        }

                        items.Add(ShowIn(atom) + " to " + ShowIn(end));
                        continue;
                    }

                    // end is null but not broken only for a shorthand or \p item, which cannot end
                    // a range, as in "[a-\d]".
                    if (!endBroken) // a class, which cannot be part of a range
                    {
                        bad ??= "a range cannot end with a class such as \\d";
                        items.Add(ShowIn(atom));
                        items.Add("'-'");
                        items.Add(endDescription!);
                        continue;
                    }

                    // The range end was broken, so Pos returns to the hyphen. The hyphen becomes a
                    // member on the next turn, and the broken item after it is read again and
                    // reported then.
                    Pos = hyphen; // the range ended at the hyphen, which is then a character of its own
                }

                items.Add(atom is not null ? ShowIn(atom) : description!);
            }

            return Describe();
        }

        /// <summary>A class item of up to two characters; a surrogate pair is matched by a class one half at a time.</summary>
        private static string ShowIn(string ch) => ch.Length == 2 ? Show(ch) + " (as its two halves; a class matches one half at a time)" : Show(ch);

        /// <summary>
        /// One item of a character class. Returns the character it stands for, or null for a shorthand such as \d
        /// (described in <paramref name="description"/>) or for an item that is broken (<paramref name="broken"/> set).
        /// </summary>
        private string? ClassAtom(out string? description, out bool broken)
        {
            description = null;
            broken = false;
            var c = _pattern[Pos];
            if (c != '\\')
            {
                var unitLength = char.IsHighSurrogate(c) && Pos + 1 < _pattern.Length && char.IsLowSurrogate(_pattern[Pos + 1]) ? 2 : 1;
                Pos += unitLength;
                return _pattern.Substring(Pos - unitLength, unitLength);
            }

            if (Pos + 1 >= _pattern.Length)
            {
                Pos++;
                description = "a backslash with nothing after it";
                broken = true;
                return null;
            }

            var next = _pattern[Pos + 1];

            // Shorthands such as \d keep their meaning inside a class.
            if (Shorthand(next) is { } shorthand)
            {
                Pos += 2;
                description = shorthand;
                return null;
            }

            if (next is 'P' or 'p')
            {
                Pos += 2;
                description = UnicodeProperty(next == 'P');
                if (description is null)
                {
                    description = @"\p must be followed by a Unicode category or block name in braces";
                    broken = true;
                }

                return null;
            }

            // Inside a class, \b is a backspace rather than a word boundary.
            if (next == 'b')
            {
                Pos += 2;

                // Inside a class, \b is a backspace character.
                return "\b";
            }

            // Inside a class, \1 to \7 are never group references. Up to three base-8 digits are
            // read, so "[\101]" holds the character 'A' (1*64 + 0*8 + 1 = 65).
            if (next is >= '1' and <= '7')
            {
                // A character code in base 8.
                Pos++;
                var value = 0;
                var len = 0;
                while (Pos < _pattern.Length && len < 3)
                {
                    var digit = _pattern[Pos];
                    if (digit is < '0' or > '7')
                    {
                        break;
                    }

                    value = value * 8 + (digit - '0');
                    len++;
                    Pos++;
                }

                return ((char)value).ToString();
            }

            var escaped = EscapedChar(out var problem);
            if (escaped is null)
            {
                description = problem;
                broken = true;
                return null;
            }

            return escaped;
        }

        /// <summary>
        /// Whether <paramref name="name"/> is a capturing group's name ("x"), a balancing group's ("x-y"), or that of
        /// a group that only removes a capture ("-y").
        /// </summary>
        private static bool ValidGroupName(ReadOnlySpan<char> name)
        {
            // Example: "x", "x-y" and "-y" are accepted. "x-", "-" and "x-y-z" are not, because
            // each side must be a valid part and a second hyphen is not a word character.
            var dash = name.IndexOf('-');
            if (dash >= 0)
            {
                return (dash == 0 || ValidGroupNamePart(name[..dash])) && ValidGroupNamePart(name[(dash + 1)..]);
            }

            return ValidGroupNamePart(name);
        }

        /// <summary>
        /// Pos is at "(". The method reads the group's kind, then its contents at depth+1 up to the
        /// matching ")", then sets the node's length and sums up the contents. Inline options such
        /// as "(?i)" are the exception: they change o, the options of the enclosing sequence, and
        /// return at once with no contents.
        /// </summary>
        private Node Group(int depth, ref Opts o)
        {
            var start = Pos;
            if (depth >= MaxDepth)
            {
                TooDeep = true;
                // Reading stops at this depth: the rest of the pattern becomes this one problem
                // part.
                Pos = _pattern.Length;
                return Add(start, Pos - start, "groups nested too deeply to explain", depth, RegexPartKind.Problem, true);
            }

            Pos++;
            // inner starts as a copy, so options set inside this group, by "(?i)" among its
            // contents or "(?i:" on the group itself, do not reach the parts after it.
            var inner = o; // the options each part inside is read with
            string meaning;
            var kind = RegexPartKind.Group;
            var broken = false;
            // The caller's conditional state is saved and restored after the contents, because the
            // contents are read with it cleared.
            var insideCondition = _insideConditional;
            if (Pos < _pattern.Length && _pattern[Pos] == '?')
            {
                Pos++;
                var next = Pos < _pattern.Length ? _pattern[Pos] : '\0';
                var next2 = Pos + 1 < _pattern.Length ? _pattern[Pos + 1] : '\0';
                if (next == '#')
                {
                    // A (?#...) comment runs to the first ")"; nothing inside it can nest or
                    // escape that ")".
                    var close = _pattern.IndexOf(')', Pos);
                    Pos = close < 0 ? _pattern.Length : close + 1;
                    return Add(start, Pos - start, close < 0 ? "a comment that is never closed with )" : "a comment; it matches nothing", depth, RegexPartKind.Comment, close < 0);
                }

                if (next == ':')
                {
                    Pos++;
                    meaning = "a group that does not capture";
                }
                else if (next == '=')
                {
                    Pos++;
                    kind = RegexPartKind.Lookaround;
                    meaning = "lookahead: the text from here on must match this, but it is not taken";
                }
                else if (next == '!')
                {
                    Pos++;
                    kind = RegexPartKind.Lookaround;
                    meaning = "negative lookahead: the text from here on must not match this";
                }
                else if (next == '<' && next2 == '=')
                {
                    Pos += 2;
                    kind = RegexPartKind.Lookaround;
                    meaning = "lookbehind: the text just before here must match this";
                }
                else if (next == '<' && next2 == '!')
                {
                    Pos += 2;
                    kind = RegexPartKind.Lookaround;
                    meaning = "negative lookbehind: the text just before here must not match this";
                }
                else if (next == '>')
                {
                    Pos++;
                    meaning = "atomic group: once it has matched, the engine does not come back to try it another way";
                }
                else if (next == '\'' || next == '<')
                {
                    var close = next == '<' ? '>' : '\'';
                    var end = _pattern.IndexOf(close, Pos + 1);
                    var closeParen = _pattern.IndexOf(')', Pos + 1);

                    // With no name, or no closing quote or bracket before the next ")", the name is not complete.
                    if (end < 0 || (closeParen >= 0 && closeParen < end) || end == Pos + 1)
                    {
                        meaning = $"a group whose name is not complete";
                        broken = true;
                        Pos++;
                    }
                    else if (!ValidGroupName(_pattern.AsSpan(Pos + 1, end - Pos - 1)))
                    {
                        meaning = "a group whose name is not valid; names use letters, digits and underscores, and a number cannot be 0";
                        broken = true;
                        Pos++;
                    }
                    else
                    {
                        var text = _pattern[(Pos + 1)..end];
                        Pos = end + 1;
                        var dash = text.IndexOf('-');
                        if (dash == 0)
                        {
                            meaning = $"balancing group: removes the latest capture of group '{text[1..]}' (fails if there is none)";
                        }
                        else if (dash > 0)
                        {
                            meaning = $"balancing group: removes the latest capture of group '{text[(dash + 1)..]}' and stores the text in between as group '{text[..dash]}'";
                        }
                        else
                        {
                            // A name made only of digits gives a numbered group, as in (?<3>...).
                            meaning = text.All(char.IsAsciiDigit) ? "capturing group " + text : "named group '" + text + "'";
                        }

                        // A balancing group "x-y" defines x. A group "-y" only removes a capture
                        // and defines nothing.
                        if (dash > 0)
                        {
                            Define(text[..dash]);
                        }
                        else if (dash < 0)
                        {
                            Define(text);
                        }

                        // The group that a balancing group removes from must exist. This is
                        // checked only on the second pass.
                        if (dash >= 0 && _known is not null && !_known.Has(text[(dash + 1)..]))
                        {
                            meaning += " (but the pattern has no group '" + text[(dash + 1)..] + "')";
                            broken = true;
                        }
                    }
                }
                else if (next == '(')
                {
                    kind = RegexPartKind.Conditional;
                    meaning = "conditional: if the condition holds, match the part before |, otherwise the part after it";
                }
                else
                {
                    // Options: (?i) (?-i) (?im), or (?i-m). They apply to the rest of this part of the pattern.
                    var p = Pos;
                    var on = true;
                    var o2 = inner;
                    var turnedOn = new List<string>();
                    var turnedOff = new List<string>();
                    void Note(string what) => (on ? turnedOn : turnedOff).Add(what);
                    // Letters are accepted in either case, and "-" switches the letters after it
                    // to off. Example: "(?i-m)" turns on ignore case and turns off multiline.
                    // "(?-)" changes nothing but is still read as options.
                    while (p < _pattern.Length && (_pattern[p] == '-' || "imnsxIMNSX".Contains(_pattern[p])))
                    {
                        if (_pattern[p] == '-')
                        {
                            on = false;
                            p++;
                            continue;
                        }

                        switch (char.ToLowerInvariant(_pattern[p]))
                        {
                            case 'i':
                                o2.I = on;
                                Note("ignore case");
                                break;
                            case 'm':
                                o2.M = on;
                                Note("multiline (^ and $ work per line)");
                                break;
                            case 'n':
                                o2.N = on;
                                Note("explicit capture (plain groups do not capture)");
                                break;
                            case 's':
                                o2.S = on;
                                Note("single line (the dot matches line breaks)");
                                break;
                            case 'x':
                                o2.X = on;
                                Note("ignore spaces in the pattern");
                                break;
                        }

                        p++;
                    }

                    var turned = (turnedOn.Count > 0 ? "turns on " + string.Join(", ", turnedOn) : "") + (turnedOn.Count > 0 && turnedOff.Count > 0 ? "; " : "") + (turnedOff.Count > 0 ? "turns off " + string.Join(", ", turnedOff) : "");
                    if (turned.Length == 0)
                    {
                        turned = "nothing is changed";
                    }

                    // Options are not allowed directly inside a conditional's condition, whether they are
                    // followed by ")" or by ":".
                    if (p > Pos && insideCondition && p < _pattern.Length && _pattern[p] is ')' or ':')
                    {
                        meaning = "options set directly inside a conditional, which the engine does not allow; put them before the conditional";
                        broken = true;
                        Pos = _pattern[p] == ':' ? p + 1 : p;
                    }
                    else if (p > Pos && p < _pattern.Length && _pattern[p] == ')')
                    {
                        // Inline options that apply to the rest of the enclosing group (or pattern).
                        Pos = p + 1;
                        // Through the ref, the caller's options change for the rest of the
                        // enclosing sequence, and the group has no contents.
                        o = o2;
                        var options = Add(start, Pos - start, "options from here to the end of the enclosing group: " + turned, depth, RegexPartKind.Options);
                        options.NoRepeat = true;
                        return options;
                    }
                    else if (p > Pos && p < _pattern.Length && _pattern[p] == ':')
                    {
                        Pos = p + 1;
                        inner = o2;
                        kind = RegexPartKind.Options;
                        meaning = "a group that does not capture, with its own options: " + turned;
                    }
                    else
                    {
                        // Anything else, such as "(?)" or "(?z)", is a broken group. Pos stays
                        // after "(?", and what follows is read as its contents.
                        meaning = "a group that starts with (? followed by something that is not a known kind of group";
                        broken = true;
                    }
                }
            }
            else if (inner.N)
            {
                // With explicit capture on, a plain "(" does not capture and takes no number.
                meaning = "a group that does not capture (explicit capture is on)";
            }
            else
            {
                // Groups are numbered in the order their "(" is read: in "((a)b)" the outer group
                // is 1 and the inner group is 2.
                meaning = "capturing group " + ++_groupNumber;
            }

            // Added before the contents so that it comes first among them; its length is set once
            // the ")" is found.
            var node = Add(start, 0, meaning, depth, broken ? RegexPartKind.Problem : kind, broken); // Length fixed below
            var firstChild = Nodes.Count;
            _insideConditional = false;
            // For a conditional, Condition reads the "(...)" condition first, so the Sequence that
            // follows reads only the yes and no branches.
            _insideConditional = kind == RegexPartKind.Conditional && Condition(depth + 1, ref inner);
            Sequence(depth + 1, ref inner);
            _insideConditional = insideCondition;
            // An unclosed group runs to the end of the pattern.
            var closed = Pos < _pattern.Length && _pattern[Pos] == ')';
            if (closed)
            {
                Pos++;
            }

            node.Length = Pos - start;
            var children = 0;
            var branches = 1; // the number of parts separated by |
            // Only direct contents are counted, since deeper parts have greater depths. A
            // conditional's condition counts as one of its contents.
            for (var i = firstChild; i < Nodes.Count; i++)
            {
                if (Nodes[i].Depth == depth + 1)
                {
                    children++;
                    if (Nodes[i].Kind == RegexPartKind.Alternation)
                    {
                        branches++;
                    }
                }
            }

            // Example: "(?(1)a|b|c)" has three branches and is marked as a problem.
            if (kind == RegexPartKind.Conditional && branches > 2)
            {
                node.Meaning += " (it has more than two parts separated by |; only a 'yes' part and a 'no' part are allowed)";
                node.Problem = true;
            }

            // Example: "(ab)" becomes "capturing group 1: the text 'ab'". The group's wording
            // takes in its content only when that content is its one node, with no parts of its
            // own and no problem. The content is settled first so that the copied wording is
            // current.
            if (children == 1 && Nodes.Count == firstChild + 1 && !Nodes[firstChild].Problem && kind != RegexPartKind.Conditional)
            {
                Settle(Nodes[firstChild]);
                node.Meaning = node.Meaning + ": " + Nodes[firstChild].Meaning;
            }
            else if (children == 0 && kind != RegexPartKind.Conditional)
            {
                // Example: "()" is described as "capturing group 1 (empty)".
                node.Meaning += " (empty)";
            }

            if (!closed)
            {
                node.Meaning += " (the closing ) is missing)";
                node.Problem = true;
            }

            return node;
        }

        /// <summary>
        /// The condition of a conditional ("(?(name)yes|no)"): a group number, a group name, or a group that the
        /// text from here on must match. Returns whether the condition was read as a group.
        /// </summary>
        private bool Condition(int depth, ref Opts o)
        {
            // Pos is at the "(" of the condition. The method tries, in order, a group number, a
            // group name, a comment or named group (which is not allowed), and finally any group
            // read as a test of the text ahead. It returns true only when a group was read, and
            // Group has then consumed that group's ")".
            var start = Pos;
            var nameEnd = Pos + 1;
            while (nameEnd < _pattern.Length && IsWordChar(_pattern[nameEnd]))
            {
                nameEnd++;
            }

            var name = _pattern[(Pos + 1)..nameEnd];
            var closed = nameEnd < _pattern.Length && _pattern[nameEnd] == ')';
            if (name.Length > 0 && char.IsAsciiDigit(name[0]))
            {
                var digits = 0;
                while (digits < name.Length && char.IsAsciiDigit(name[digits]))
                {
                    digits++;
                }

                var wellFormed = digits == name.Length && closed;
                // Example: "(?(12)" is well formed, and Pos moves past the ")". "(?(1a)" is not,
                // and Pos stops after "(1", so the rest is read as the first branch.
                Pos = wellFormed ? nameEnd + 1 : Pos + 1 + digits;
                if (!wellFormed)
                {
                    Add(start, Pos - start, "condition: a group number that is not closed with )", depth, RegexPartKind.Problem, problem: true);
                }
                else if (_known is not null && !_known.Has(name))
                {
                    Add(start, Pos - start, "condition: group " + name + " has matched, but the pattern has no group " + name, depth, RegexPartKind.Problem, problem: true);
                }
                else
                {
                    Add(start, Pos - start, "condition: group " + name + " has matched", depth, RegexPartKind.Conditional);
                }

                return false;
            }

            // On the first pass any closed word is accepted as a name; on the second pass only
            // names of existing groups are. So "(?(abc)...)" with no group abc falls through, and
            // "(abc)" is read as a group the text must match.
            if (name.Length > 0 && closed && (_known is null || _known.Has(name)))
            {
                // (?(name)yes|no): the condition is that the named group has matched.
                Pos = nameEnd + 1;
                Add(start, Pos - start, $"condition: group '{name}' has matched" + (_known is null ? $" (if there is no such group, the text from here must match '{name}')" : ""), depth, RegexPartKind.Conditional);
                return false;
            }

            // Example: "(?(?#c)...)", "(?(?'x'...)" and "(?(?<x>...)" are read as groups and
            // reported. "(?(?<=...)" and "(?(?<!...)" are lookbehinds and are allowed.
            var commentOrNamedGroup = Pos + 2 < _pattern.Length && _pattern[Pos + 1] == '?'
                && (_pattern[Pos + 2] == '#'
                    || _pattern[Pos + 2] == '\''
                    || (_pattern[Pos + 2] == '<' && Pos + 3 < _pattern.Length && _pattern[Pos + 3] is not '!' and not '='));
            if (commentOrNamedGroup)
            {
                var notAllowed = Group(depth, ref o);
                notAllowed.Meaning = "condition: this cannot be a comment or a named group: " + notAllowed.Meaning;
                notAllowed.Kind = RegexPartKind.Problem;
                notAllowed.Problem = true;
                return true;
            }

            var before = Nodes.Count;
            // The flag tells the Group call below that it reads a condition, so options at its
            // start are reported there.
            _insideConditional = true;
            var condition = Group(depth, ref o);
            if (condition.Kind == RegexPartKind.Group && Nodes[before] == condition && !condition.Problem)
            {
                condition.Kind = RegexPartKind.Conditional;
                var colon = condition.Meaning.IndexOf(": ", StringComparison.Ordinal);
                // Example: with no group ab on the second pass, "(?(ab)x|y)" gives "condition: the
                // text from here on must match this: the text 'ab'", keeping the summary after the
                // group's number.
                condition.Meaning = "condition: the text from here on must match this" + (colon > 0 && condition.Meaning.StartsWith("capturing group", StringComparison.Ordinal) ? condition.Meaning[colon..] : "");

                // A group used as the condition does not capture, so its number is given back.
                if (!o.N)
                {
                    // With explicit capture on, Group took no number, so there is nothing to give
                    // back.
                    _groupNumber--;
                }
            }
            else
            {
                condition.Meaning = "condition: " + condition.Meaning;
            }

            return true;
        }

        /// <summary>One part of a group name: word characters only, and a number that is not 0.</summary>
        internal static bool ValidGroupNamePart(ReadOnlySpan<char> part)
        {
            // Example: "name_1", "12" and "01" (read as 1) are valid. "0", "1a", an empty part and
            // a number too large for an int are not.
            if (part.Length == 0)
            {
                return false;
            }

            foreach (var c in part)
            {
                if (!IsWordChar(c))
                {
                    return false;
                }
            }

            return !char.IsAsciiDigit(part[0]) || (part.IndexOfAnyExcept("0123456789") < 0 && int.TryParse(part, out var value) && value != 0);
        }
    }
}
