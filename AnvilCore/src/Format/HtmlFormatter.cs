using System;
using System.Collections.Generic;
using System.Text;

namespace Anvil.Core.Format
{
	/// <summary>
	/// Re-indents and minifies HTML. The element tree is not built; it is approximated by a stack of open
	/// names that follows the browser's implied end tags, so indentation tracks where elements really close.
	/// </summary>
	public static class HtmlFormatter
	{
		// Void tags never open an element, raw tags hold unparsed text up to their close tag, and block tags
		// are laid out on lines of their own.
		private static readonly HashSet<string> VoidTags = Set("area base br col embed hr img input link meta param source track wbr keygen frame basefont bgsound command");
		private static readonly HashSet<string> RawTags = Set("script style textarea title pre xmp listing iframe noembed noframes plaintext");
		private static readonly HashSet<string> BlockTags = Set("html head body div p section article header footer nav main aside ul ol li dl dt dd table thead tbody tfoot tr td th caption colgroup col h1 h2 h3 h4 h5 h6 form fieldset legend blockquote hr figure figcaption address details summary option optgroup menu hgroup search center frameset frame pre xmp listing plaintext");

		// Implied end tags: <c>p</c> closes on the listed opening tags, <c>li</c> on a following <c>li</c>
		// within its list, <c>dt</c>/<c>dd</c> within their <c>dl</c>, <c>tr</c>/<c>td</c>/<c>th</c> within
		// their table, <c>thead</c>/<c>tbody</c>/<c>tfoot</c> among themselves, and options within their select.
		private static readonly HashSet<string> ClosesParagraph = Set("address article aside blockquote center details dialog dir div dl fieldset figcaption figure footer form h1 h2 h3 h4 h5 h6 header hgroup hr main menu nav ol p pre section summary table ul li dd dt listing xmp plaintext search");
		private static readonly HashSet<string> ListItem = Set("li");
		private static readonly HashSet<string> ListScope = Set("ul ol menu");
		private static readonly HashSet<string> Definition = Set("dt dd");
		private static readonly HashSet<string> DefinitionScope = Set("dl");
		private static readonly HashSet<string> Row = Set("tr td th");
		private static readonly HashSet<string> RowScope = Set("table thead tbody tfoot");
		private static readonly HashSet<string> Cell = Set("td th");
		private static readonly HashSet<string> CellScope = Set("tr table");
		private static readonly HashSet<string> RowGroup = Set("thead tbody tfoot tr td th");
		private static readonly HashSet<string> TableScope = Set("table");
		private static readonly HashSet<string> OptionSet = Set("option");
		private static readonly HashSet<string> OptionScope = Set("select datalist optgroup");
		private static readonly HashSet<string> OptGroup = Set("optgroup option");
		private static readonly HashSet<string> SelectScope = Set("select datalist");
		private static readonly HashSet<string> Paragraph = Set("p");
		private static readonly HashSet<string> ScopeEdge = Set("table td th caption template object marquee applet html");
		private static readonly HashSet<string> TableScopeEdge = Set("table template html");
		private static readonly HashSet<string> TableParts = Set("table caption thead tbody tfoot tr td th");

		private const byte Inline = 0, Block = 1, Through = 2;
		private const int MaxLevel = 60, MaxLookBack = 256;
		// A block whose inline content holds a line break or is longer than this keeps block layout.
		private const int OneLineLimit = 80;

		/// <summary>
		/// Re-indents <paramref name="html"/>. <see cref="HtmlFormatOptions.ReindentOnly"/> keeps the source's
		/// own line breaks and only fixes indentation. Returns an empty string for an empty or whitespace-only
		/// document.
		/// </summary>
		public static string Format(string html, HtmlFormatOptions? options = null, Work? work = null)
		{
			ArgumentNullException.ThrowIfNull(html);
			return new Run(html, options ?? new HtmlFormatOptions(), work ?? Work.None).Go();
		}

		/// <summary>
		/// The minifier's token stream with its script and style bodies handed to <paramref name="rawBody"/>
		/// (tag name, type, start, text); everything else is written with its inner whitespace collapsed.
		/// </summary>
		internal static string Minify(string html, bool removeComments, bool removeSpaceAroundBlocks,
			Func<string, string?, int, string, string>? rawBody, Work work)
			=> new Run(html, new HtmlFormatOptions(), work).GoMinify(removeComments, removeSpaceAroundBlocks, rawBody);

		private static HashSet<string> Set(string names) => new HashSet<string>(names.Split(' '), StringComparer.Ordinal);

		private static bool IsSpace(char c) => c is ' ' or '\t' or '\n' or '\r' or '\f' or '\v';

		private sealed class Run
		{
			private readonly string _s;
			private readonly HtmlFormatOptions _opt;
			private readonly Work _work;
			private readonly int _n;
			private readonly string _nl;
			private readonly string _unit;
			private readonly Dictionary<string, string> _names = new Dictionary<string, string>(StringComparer.Ordinal);
			private readonly List<(int nameStart, int nameEnd, int valueStart, int valueEnd, bool newLine)> _attrs = new List<(int, int, int, int, bool)>();
			private bool _endNl;

			public Run(string s, HtmlFormatOptions opt, Work work)
			{
				_s = s;
				_opt = opt;
				_work = work;
				_n = _s.Length;
				_nl = WebText.NewLineOf(_s);
				_unit = WebText.IndentUnit(_opt.UseTabs, _opt.IndentSize);
			}

			public string Go()
			{
				List<Node> nodes = Tokenise();
				// The nearest layout on each side of every token, skipping tokens that are Through; a break
				// falls where either side is a block.
				int n = nodes.Count;
				if (n == 0) return "";
				// Both passes start from Block, so the document's first and last tokens count as
				// having a block beyond the edge.
				byte[] gapLeft = new byte[n], gapRight = new byte[n];
				byte left = Block;
				for (int i = 0; i < n; i++)
				{
					gapLeft[i] = left;
					if (nodes[i].Left != Through) left = nodes[i].Left;
				}
				left = Block;
				for (int i = n - 1; i >= 0; i--)
				{
					if (nodes[i].Right != Through) left = nodes[i].Right;
					gapRight[i] = left;
				}
				// A block whose content is short inline content without line breaks stays on one line.
				bool[] flat = new bool[n];
				List<string> open = new List<string>(1);
				for (int i = 0; i < n; i++)
				{
					Node o = nodes[i];
					if (o.Kind != NodeKind.Open || o.Left != Block || o.Right != Block
						|| o.SelfClosing || VoidTags.Contains(o.Name)) continue;
					int size = 0, scan = n - 1;
					for (int j = i + 1; j < n; j++)
					{
						Node t = nodes[j];
						// A matching close tag preceded by a line break keeps the block in block
						// layout; otherwise the block runs through that close tag.
						if (t.Kind == NodeKind.Close && t.Name == o.Name) { scan = t.Nl > 0 ? -1 : j; break; }
						if ((t.Kind <= NodeKind.Comment) || t.Left != Block && t.Right != Block) // text, verbatim, comment, inline tags
						{
							// Each gap of whitespace counts as one character: `<p>a <b>bc</b></p>`
							// counts 1 for "a", then 1 plus 3 for the space and `<b>`, and so on
							// up to the limit of 80.
							size += t.End - t.Start + (t.Ws ? 1 : 0);
							if (t.Nl <= 0 && size <= OneLineLimit && _s.AsSpan(t.Start, t.End - t.Start).IndexOfAny('\n', '\r') < 0)
								continue;
							scan = -1;
							break;
						}
						// Any other block token keeps the block flat only if it ends it: a close tag, or an
						// opening tag that implicitly closes it.
						scan = -1;
						// Another block's close tag ends the flat run just before itself; scan is
						// j - 1, so that close tag gets its normal break.
						if (t.Kind == NodeKind.Close) { scan = j - 1; break; }
						if (t.Kind != NodeKind.Open && t.Kind != NodeKind.Raw) break;
						open.Clear();
						open.Add(o.Name);
						// The trial stack holds only this block, so an empty stack afterwards
						// means the tag would implicitly close it, as a second li closes the
						// first.
						ImpliedEnd(open, t.Name);
						if (open.Count != 0) break;
						scan = j - 1;
						break;
					}
					// flat covers the tokens after the opening tag through the last one in the
					// run, so the opening tag keeps the break before it while its content and
					// close tag stay on its line.
					for (int j = i + 1; j <= scan; j++)
						flat[j] = true;
				}
				StringBuilder sb = new StringBuilder(_n + _n / 4 + 16);
				List<string> stack = new List<string>();
				for (int i = 0; i < n; i++)
				{
					if ((i & 255) == 0)
					{
						_work.Check();
						_work.Report(0.4 + 0.6 * i / n);
					}
					Node node = nodes[i];
					// An opening tag takes the level left after its implied end tags, a close tag the level of
					// the element it closes.
					int level = stack.Count, popAt = -1;
					if (node.Kind == NodeKind.Open || node.Kind == NodeKind.Raw) { ImpliedEnd(stack, node.Name); level = stack.Count; }
					else if (node.Kind == NodeKind.Close) { popAt = FindOpen(stack, node.Name); if (popAt >= 0) level = popAt; }
					level = Math.Min(level, MaxLevel);
					if (i > 0)
					{
						// The gap before token i is a break when the nearest non-Through layout on
						// either side is a block.
						bool breakAhead = (gapLeft[i] == Block || gapRight[i] == Block) && !flat[i];
						Node previous = nodes[i - 1];
						// An open tag followed at once by its own close tag stays on one line, as
						// `<div></div>`.
						bool hug = previous.Kind == NodeKind.Open && node.Kind == NodeKind.Close && previous.Name == node.Name;
						// With whitespace in the source, a break is kept wherever the source had
						// one, even in ReindentOnly mode; with no whitespace, a break is added
						// only in full layout and never between a hugging pair, because adding
						// whitespace there would change the text.
						if (node.Ws
							? breakAhead && !_opt.ReindentOnly || node.Nl > 0
							: breakAhead && !_opt.ReindentOnly && !hug)
						{
							sb.Append(_nl);
							// Nl is capped at 2 when tokens are read, so a run of blank lines
							// becomes at most one blank line.
							if (node.Nl >= 2) sb.Append(_nl);
							Indent(sb, level);
						}
						else if (node.Ws)
							sb.Append(' ');
					}
					switch (node.Kind)
					{
						case NodeKind.Text: WriteText(sb, node, level); break;
						case NodeKind.Open: case NodeKind.Close: WriteTag(sb, node.Start, level); break;
						case NodeKind.Raw:
							WriteTag(sb, node.Start, level);
							sb.Append(_s, node.TagEnd, node.End - node.TagEnd);
							break;
						default: sb.Append(_s, node.Start, node.End - node.Start); break;
					}
					if (node.Kind == NodeKind.Open && !node.SelfClosing && !VoidTags.Contains(node.Name))
						stack.Add(node.Name);
					else if (popAt >= 0)
						stack.RemoveRange(popAt, stack.Count - popAt); // drop the names of any children left open
				}
				if (_endNl) sb.Append(_nl);
				_work.Report(1);
				return sb.ToString();
			}

			// The minifier writes the document token by token: a whitespace run collapses to a single space,
			// or to a line break where the run held one, and nothing is indented.
			public string GoMinify(bool removeComments, bool removeSpaceAroundBlocks, Func<string, string?, int, string, string>? rawBody)
			{
				List<Node> nodes = Tokenise();
				int n = nodes.Count;
				byte[] gapLeft = new byte[n], gapRight = new byte[n];
				byte left = Block;
				for (int i = 0; i < n; i++) // the break sizes, as in format
				{
					gapLeft[i] = left;
					if (nodes[i].Left != Through) left = nodes[i].Left;
				}
				left = Block;
				for (int i = n - 1; i >= 0; i--)
				{
					if (nodes[i].Right != Through) left = nodes[i].Right;
					gapRight[i] = left;
				}
				// The leading run of frame and head tokens and the trailing run of comments and `</html>`,
				// `</body>` tokens get no whitespace before them.
				int headEnd = 0;
				for (; headEnd < n && IsFrameOrHead(nodes[headEnd], false); headEnd++) { }
				int bodyStart = n;
				for (; bodyStart > 0 && IsFrameOrHead(nodes[bodyStart - 1], true); bodyStart--) { }
				StringBuilder sb = new StringBuilder(_n);
				bool spaceBefore = false, breakBefore = false;
				int lastWritten = -1; // the last token written, for a close tag to hug
				for (int i = 0; i < n; i++)
				{
					if ((i & 255) == 0)
					{
						_work.Check();
						_work.Report(0.4 + 0.6 * i / n);
					}
					Node node = nodes[i];
					bool space = node.Ws | spaceBefore, lineBreak = node.Nl > 0 | breakBefore;
					// Conditional comments (`<!--[`), `<!--!` and `<!--<![` are always kept; when
					// a comment is dropped, its whitespace and line break carry over to the next
					// token.
					if (removeComments && node.Kind == NodeKind.Comment && At(node.Start, "<!--") && !At(node.Start, "<!--[") && !At(node.Start, "<!--!") && !At(node.Start, "<!--<!["))
					{
						spaceBefore = space;
						breakBefore = lineBreak;
						continue;
					}
					spaceBefore = breakBefore = false;
					bool hug = node.Kind == NodeKind.Close && lastWritten >= 0 && nodes[lastWritten].Kind == NodeKind.Open && nodes[lastWritten].Name == node.Name;
					bool outside = i <= headEnd || i >= bodyStart;
					bool block = removeSpaceAroundBlocks && !hug && (gapLeft[i] == Block || gapRight[i] == Block);
					// A line break where the source had one, a single space otherwise; none at the edges of
					// the document and, if asked, none against a block.
					if (space && sb.Length > 0 && !outside && !block)
						sb.Append(lineBreak ? '\n' : ' ');
					lastWritten = i;
					switch (node.Kind)
					{
						case NodeKind.Text:
						{
							// run records a whitespace run and runHasBreak whether it held a line break;
							// the text's trailing whitespace was already left to the next token,
							// so a run is flushed only before a non-space character.
							bool run = false, runHasBreak = false;
							for (int j = node.Start; j < node.End; j++)
							{
								char c = _s[j];
								if (IsSpace(c)) { run = true; runHasBreak |= c == '\n' || c == '\r'; }
								else
								{
									if (run) sb.Append(runHasBreak ? '\n' : ' ');
									run = runHasBreak = false;
									sb.Append(c);
								}
							}
							break;
						}
						case NodeKind.Open: case NodeKind.Close:
							WriteTag(sb, node.Start, -1);
							break;
						case NodeKind.Raw:
							WriteTag(sb, node.Start, -1);
							int bodyEnd = node.End;
							bool js = rawBody is not null && node.Name is "script" or "style";
							// RawEnd is called again here to split the body from the close tag,
							// which is copied unchanged after the minifier's output; a script
							// without a close tag falls to the else branch and is copied as it
							// stands.
							if (js && (bodyEnd = RawEnd(node.Name, node.TagEnd)) >= 0)
							{
								string? type = null;
								// _attrs still holds the attributes of this script or style tag,
								// because WriteTag just parsed it; if type appears more than once,
								// the last one wins.
								foreach (var attr in _attrs)
									if (attr.nameEnd - attr.nameStart == 4 && AtIgnoreCase(attr.nameStart, "type") && attr.valueStart >= 0)
										type = _s.Substring(attr.valueStart, attr.valueEnd - attr.valueStart).Trim('"', '\'', ' ', '\t', '\n', '\r').ToLowerInvariant();
								sb.Append(rawBody!(node.Name, type, node.TagEnd, _s.Substring(node.TagEnd, bodyEnd - node.TagEnd)));
								sb.Append(_s, bodyEnd, node.End - bodyEnd);
							}
							else
								sb.Append(_s, node.TagEnd, node.End - node.TagEnd);
							break;
						default:
							sb.Append(_s, node.Start, node.End - node.Start);
							break;
					}
				}
				_work.Report(1);
				return sb.ToString();
			}

			// Whether a node belongs to the document's frame: a `<!--` comment either way; counting from the
			// end, an `</html>` or `</body>` close tag; counting from the front, a doctype or a tag of
			// `html`, `head`, `body` or an element that sits in the head.
			private bool IsFrameOrHead(Node n, bool closingOnly)
			{
				if (n.Kind == NodeKind.Comment) return At(n.Start, "<!--");
				if (closingOnly) return n.Kind == NodeKind.Close && n.Name is "html" or "body";
				if (n.Kind == NodeKind.Doctype) return true;
				// The `&&` binds more tightly than the pattern `or`, so the kind check covers only
				// the html, head and body names, while the head-element names match with any kind
				// of token.
				return n.Kind is NodeKind.Open or NodeKind.Close or NodeKind.Raw && n.Name is "html" or "head" or "body"
					or "meta" or "link" or "base" or "title" or "style" or "script";
			}

			private void Indent(StringBuilder sb, int level)
			{
				for (int i = 0; i < level; i++) sb.Append(_unit);
			}

			private void WriteText(StringBuilder sb, Node node, int level)
			{
				int i = node.Start;
				while (i < node.End)
				{
					int lineEnd = i;
					while (lineEnd < node.End && _s[lineEnd] != '\n' && _s[lineEnd] != '\r') lineEnd++;
					int trimLeft = lineEnd;
					while (trimLeft > i && IsSpace(_s[trimLeft - 1])) trimLeft--;
					sb.Append(_s, i, trimLeft - i);
					if (lineEnd >= node.End) break;
					int blanks = 0;
					i = lineEnd;
					while (i < node.End && IsSpace(_s[i]))
					{
						// A lone CR and a CRLF pair each count as one line break; two or more line
						// breaks in the whitespace keep one blank line.
						if (_s[i] == '\n' || (_s[i] == '\r' && (i + 1 >= node.End || _s[i + 1] != '\n'))) blanks++;
						i++;
					}
					sb.Append(_nl);
					if (blanks >= 2) sb.Append(_nl);
					Indent(sb, level);
				}
			}

			private void WriteTag(StringBuilder sb, int start, int level)
			{
				ParseTag(start, out int nameEnd, out bool selfClosing, out bool spaceBeforeSlash, _attrs);
				sb.Append(_s, start, nameEnd - start);
				bool xmlClosed = false;
				foreach (var (nameStart, attributeNameEnd, valueStart, valueEnd, newLine) in _attrs)
				{
					// A negative level, as the minifier passes, writes every attribute after a
					// single space; in layout mode an attribute that started on a new line gets
					// its own line, indented two levels below the tag.
					if (newLine && level >= 0)
					{
						sb.Append(_nl);
						Indent(sb, level + 2);
					}
					else
						sb.Append(' ');
					sb.Append(_s, nameStart, attributeNameEnd - nameStart);
					if (valueStart >= 0)
						sb.Append('=').Append(_s, valueStart, valueEnd - valueStart);
					// A bare `/` that is the last attribute comes before `>` in the source, and
					// this keeps a space between them.
					xmlClosed = attributeNameEnd - nameStart == 1 && _s[nameStart] == '/' && valueStart < 0;
				}
				if (selfClosing)
					sb.Append(spaceBeforeSlash ? " />" : "/>");
				else
					sb.Append(xmlClosed ? " >" : ">");
			}

			// Fills `attrs` with (nameStart, nameEnd, valueStart, valueEnd, newLine) and returns the
			// index past `>`, or -1 if the tag is unclosed. A stray `/` inside the tag becomes a nameless
			// attribute; newLine tells whether a line break preceded the attribute.
			private int ParseTag(int start, out int nameEnd, out bool selfClosing, out bool spaceBeforeSlash,
				List<(int, int, int, int, bool)>? attrs)
			{
				attrs?.Clear();
				spaceBeforeSlash = selfClosing = false;
				int p = start + 1;
				if (p < _n && _s[p] == '/') p++;
				while (p < _n && !IsSpace(_s[p]) && _s[p] is not '/' and not '>') p++;
				nameEnd = p;
				while (true)
				{
					int sep = p;
					bool newLine = false;
					while (p < _n && IsSpace(_s[p]))
					{
						if (_s[p] is '\n' or '\r') newLine = true;
						p++;
					}
					if (p >= _n) return -1;
					if (_s[p] == '>') return p + 1;
					if (_s[p] == '/')
					{
						if (p + 1 < _n && _s[p + 1] == '>')
						{
							selfClosing = true;
							// The space before `/>` is kept as it was in the source.
							spaceBeforeSlash = p > sep;
							return p + 2;
						}
						attrs?.Add((p, p + 1, -1, -1, newLine));
						p++;
						continue;
					}
					int nameStart = p++;
					while (p < _n && !IsSpace(_s[p]) && _s[p] is not ('/' or '=' or '>')) p++;
					int attributeNameEnd = p;
					int q = p;
					while (q < _n && IsSpace(_s[q])) q++;
					if (q >= _n || _s[q] != '=')
					{
						attrs?.Add((nameStart, attributeNameEnd, -1, -1, newLine));
						continue;
					}
					q++;
					while (q < _n && IsSpace(_s[q])) q++;
					int valueStart = q;
					if (q < _n && _s[q] is '"' or '\'')
					{
						// A quoted value that is never closed makes the whole tag unclosed, and
						// the caller then treats the rest of the input as verbatim.
						int end = _s.IndexOf(_s[q], q + 1);
						if (end < 0) return -1;
						q = end + 1;
					}
					else
						while (q < _n && !IsSpace(_s[q]) && _s[q] != '>') q++;
					attrs?.Add((nameStart, attributeNameEnd, valueStart, q, newLine));
					p = q;
				}
			}

			private bool IsHiddenOrRestyled()
			{
				foreach (var (nameStart, nameEnd, valueStart, valueEnd, _) in _attrs)
				{
					int len = nameEnd - nameStart;
					if (len == 6 && AtIgnoreCase(nameStart, "hidden")) return true;
					if (len == 5 && AtIgnoreCase(nameStart, "style") && valueStart >= 0
						&& _s.AsSpan(valueStart, valueEnd - valueStart).Contains("display", StringComparison.OrdinalIgnoreCase)
						|| len == 5 && AtIgnoreCase(nameStart, "style") && valueStart >= 0
						&& _s.AsSpan(valueStart, valueEnd - valueStart).Contains("position", StringComparison.OrdinalIgnoreCase)
						|| len == 5 && AtIgnoreCase(nameStart, "style") && valueStart >= 0
						&& _s.AsSpan(valueStart, valueEnd - valueStart).Contains("float", StringComparison.OrdinalIgnoreCase)) return true;
				}
				return false;
			}

			private string Name(int start, int end)
			{
				string raw = _s.Substring(start, end - start);
				if (_names.TryGetValue(raw, out string? c)) return c;
				c = raw.ToLowerInvariant();
				// The cache is capped at 4096 distinct spellings; past that, names are still
				// lowered but not stored.
				if (_names.Count < 4096) _names[raw] = c;
				return c;
			}

			private bool At(int pos, string text) => string.CompareOrdinal(_s, pos, text, 0, text.Length) == 0;

			private bool AtIgnoreCase(int pos, string text)
				=> pos + text.Length <= _n && string.Compare(_s, pos, text, 0, text.Length, StringComparison.OrdinalIgnoreCase) == 0;

			private bool TagBoundary(int pos) => pos >= _n || IsSpace(_s[pos]) || _s[pos] is '/' or '>';

			private List<Node> Tokenise()
			{
				List<Node> nodes = new List<Node>();
				int position = 0, svgDepth = 0;
				while (true)
				{
					if ((nodes.Count & 255) == 0)
					{
						_work.Check();
						_work.Report(0.4 * position / Math.Max(1, _n));
					}
					int newLines = 0, gapStart = position;
					while (position < _n && IsSpace(_s[position]))
					{
						// CRLF counts once: the CR is skipped when an LF follows it.
						if (_s[position] == '\n' || (_s[position] == '\r' && (position + 1 >= _n || _s[position + 1] != '\n'))) newLines++;
						position++;
					}
					if (position >= _n) { _endNl = newLines > 0; break; }
					Node node = new Node { Start = position, Ws = position > gapStart, Nl = (byte)Math.Min(newLines, 2), Name = "" };
					char next = position + 1 < _n ? _s[position + 1] : '\0';
					if (_s[position] == '<' && next == '!')
					{
						if (At(position, "<!--"))
						{
							int end = position + 2;
							while (true)
							{
								end = _s.IndexOf("--", end, StringComparison.Ordinal);
								if (end < 0) { end = _n; break; }
								if (end + 2 < _n && _s[end + 2] == '>') { end += 3; break; }
								// `--!>` also ends a comment, but not when its `--` is the one
								// that opens the comment.
								if (end > position + 2 && end + 3 < _n && _s[end + 2] == '!' && _s[end + 3] == '>') { end += 4; break; }
								end++;
							}
							node.End = end;
							node.Kind = NodeKind.Comment;
							node.Left = node.Right = Through;
						}
						else if (At(position, "<![CDATA["))
						{
							int end = _s.IndexOf("]]>", position, StringComparison.Ordinal);
							node.End = end < 0 ? _n : end + 3;
							node.Kind = NodeKind.Verbatim;
						}
						else
						{
							int end = _s.IndexOf('>', position);
							node.End = end < 0 ? _n : end + 1;
							bool doctype = AtIgnoreCase(position + 2, "doctype");
							node.Kind = doctype ? NodeKind.Doctype : NodeKind.Comment;
							// A doctype is laid out as a block.
							node.Left = node.Right = doctype ? Block : Through;
						}
						nodes.Add(node);
						position = node.End;
						continue;
					}
					if (_s[position] == '<' && (char.IsAsciiLetter(next) || next is '/' or '!' or '?'))
					{
						// Anything matching `<name` or `</name` is a tag; processing instructions and bogus
						// `</1>` become comment tokens.
						if (next is '?' || (next == '/' && (position + 2 >= _n || !char.IsAsciiLetter(_s[position + 2]))))
						{
							int end = _s.IndexOf('>', position);
							node.End = end < 0 ? _n : end + 1;
							node.Kind = NodeKind.Comment;
							node.Left = node.Right = next == '?' ? Inline : Through;
							nodes.Add(node);
							position = node.End;
							continue;
						}
						{
							bool closing = next == '/';
							int after = ParseTag(position, out int nameEnd, out bool selfClosing, out _, closing ? null : _attrs);
							if (after < 0)
							{
								node.End = _n;
								node.Kind = NodeKind.Verbatim;
								nodes.Add(node);
								position = node.End;
								continue;
							}
							string name = Name(position + (closing ? 2 : 1), nameEnd);
							node.Name = name;
							node.TagEnd = node.End = after;
							node.SelfClosing = selfClosing;
							bool block = BlockTags.Contains(name);
							// A block that is hidden or has its display, position or float
							// restyled is laid out inline, and MarkIgnoredTags makes its close tag
							// inline to match.
							if (block && !closing && IsHiddenOrRestyled()) { block = false; node.NotABlock = true; }
							bool framing = name is "html" or "head" or "body";
							if (closing)
							{
								node.Kind = NodeKind.Close;
								if (name is "svg" or "math") svgDepth = Math.Max(0, svgDepth - 1);
								// The gap passes in Go and GoMinify read Left on the gap after a token and
								// Right on the gap before it. So a template close tag breaks only before
								// itself, and br, select, datalist and template start tags break only after
								// themselves; outside, a select or template stays inline.
								node.Left = block || name == "template" ? Block : Inline;
								node.Right = block || name is "select" or "datalist" or "template" ? Block : Inline;
								if (name == "template") node.Left = Inline;
								if (framing) node.Left = node.Right = Through;
							}
							else if (RawTags.Contains(name) && !(selfClosing && svgDepth > 0))
							{
								node.Kind = NodeKind.Raw;
								// A raw element with no close tag, and plaintext always, runs to
								// the end of input.
								int close = name == "plaintext" ? -1 : RawEnd(name, after);
								// The raw body runs through its close tag, or to the end of input if there is none.
								int end = close < 0 ? -1 : ParseTag(close, out _, out _, out _, null);
								node.End = end < 0 ? _n : end;
								node.Left = node.Right = name is "script" or "style" or "title" or "noembed" or "noframes" ? Through : block ? Block : Inline;
							}
							else
							{
								node.Kind = NodeKind.Open;
								if (name is "svg" or "math" && !selfClosing) svgDepth++;
								if (framing || name is "meta" or "link" or "base")
								{
									node.Right = node.Left = Through;
								}
								else
								{
									node.Right = block ? Block : Inline;
									node.Left = block || name is "br" or "select" or "datalist" or "template" ? Block : Inline;
								}
							}
							nodes.Add(node);
							position = node.End;
							continue;
						}
					}
					// Text runs up to the next `<` that is followed by a letter, `!`, `/` or `?`, with its
					// trailing whitespace left to the next token.
					int textEnd = position + 1;
					while (textEnd < _n && !(_s[textEnd] == '<' && textEnd + 1 < _n
						&& (char.IsAsciiLetter(_s[textEnd + 1]) || _s[textEnd + 1] is '!' or '/' or '?')))
						textEnd++;
					while (IsSpace(_s[textEnd - 1])) textEnd--;
					node.End = textEnd;
					node.Kind = NodeKind.Text;
					nodes.Add(node);
					position = node.End;
				}
				MarkIgnoredTags(nodes);
				return nodes;
			}

			// Adjusts the layout of tags the browser ignores or re-parents: a nested form start tag and a
			// stray close tag become Through, and the close tag of a hidden or restyled block becomes inline.
			private static void MarkIgnoredTags(List<Node> nodes)
			{
				List<string> stack = new List<string>();
				List<bool> rejected = new List<bool>(); // whether each stacked name came from a hidden or restyled block
				for (int i = 0; i < nodes.Count; i++)
				{
					Node node = nodes[i];
					if (node.Kind is NodeKind.Open or NodeKind.Raw)
					{
						ImpliedEnd(stack, node.Name);
						// Keeps rejected the same length as the stack after the implied end tags
						// have popped names.
						rejected.RemoveRange(stack.Count, rejected.Count - stack.Count);
						if (node.Kind == NodeKind.Open && node.Name == "form" && stack.Contains("form") && node.Left != Through) // a nested form is ignored
						{
							node.Right = node.Left = Through;
							nodes[i] = node;
						}
						else if (node.Kind == NodeKind.Open && !node.SelfClosing && !VoidTags.Contains(node.Name))
						{
							stack.Add(node.Name);
							rejected.Add(node.NotABlock);
						}
					}
					else if (node.Kind == NodeKind.Close)
					{
						int open = FindOpen(stack, node.Name);
						if (open >= 0)
						{
							// A block laid out inline closes inline too.
							if (rejected[open] && node.Left != Through)
							{
								node.Right = node.Left = Inline;
								nodes[i] = node;
							}
							stack.RemoveRange(open, stack.Count - open);
							rejected.RemoveRange(open, rejected.Count - open);
						}
						else if (node.Name is not ("p" or "br") && node.Left != Through) // a stray close tag
						{
							node.Right = node.Left = Through;
							nodes[i] = node;
						}
					}
				}
			}

			// Nearest open element of that name, or -1 when a scope edge comes first; table parts stop only
			// at `table`, `template` and `html`.
			private static int FindOpen(List<string> stack, string name)
			{
				HashSet<string> edges = TableParts.Contains(name) ? TableScopeEdge : ScopeEdge;
				// The search gives up after 1024 entries and returns -1, which makes the close tag
				// stray.
				for (int k = stack.Count - 1; k >= 0 && k >= stack.Count - 1024; k--)
				{
					if (stack[k] == name) return k;
					if (edges.Contains(stack[k])) return -1;
				}
				return -1;
			}

			// Where a raw text body starting at `from` ends: the start of its close tag, or -1 if there is
			// none. pre and listing count nested start tags of the same name and skip comments; plaintext
			// never ends.
			private int RawEnd(string name, int from)
			{
				string close = "</" + name;
				if (name is "pre" or "listing")
				{
					string start = "<" + name;
					int depth = 0;
					for (int i = from; i < _n; i++)
						if (_s[i] == '<')
						{
							if (At(i, "<!--"))
							{
								int end = _s.IndexOf("-->", i + 4, StringComparison.Ordinal);
								if (end < 0) return -1; // an unclosed comment runs to end of input
								// i lands on the final `>` of `-->`, and the loop increment moves
								// past it, so tags inside the comment are never counted.
								i = end + 2;
							}
							else if (AtIgnoreCase(i, close) && TagBoundary(i + close.Length))
							{
								// The post-decrement tests the depth before lowering it: with one
								// nested `<pre` open, the first `</pre` lowers depth from 1 to 0
								// and the second one returns.
								if (depth-- == 0) return i;
							}
							else if (AtIgnoreCase(i, start) && TagBoundary(i + start.Length))
								depth++;
						}
					return -1;
				}
				if (name is not "script")
				{
					// Each miss moves i one past the match, so `</stylesheet` is skipped and the
					// search goes on to the next `</style`.
					for (int i = from; (i = _s.IndexOf(close, i, StringComparison.OrdinalIgnoreCase)) >= 0; i++)
						if (TagBoundary(i + close.Length)) return i;
					return -1;
				}
				// A script ends at `</script`, except where a `<script` inside a `<!--` escape consumes it.
				bool escaped = false, doubleEscaped = false;
				for (int i = from; i < _n; i++)
				{
					char c = _s[i];
					// After a match i is advanced past the marker, and the loop increment adds the
					// last step, so `-->` is skipped as a whole and never re-read.
					if (c == '-' && escaped && At(i, "-->")) { escaped = doubleEscaped = false; i += 2; }
					else if (c != '<') continue;
					else if (!escaped && At(i, "<!--")) { escaped = true; i++; }
					else if (AtIgnoreCase(i, "</script") && TagBoundary(i + 8))
					{
						if (!doubleEscaped) return i;
						doubleEscaped = false;
					}
					else if (escaped && !doubleEscaped && AtIgnoreCase(i, "<script") && TagBoundary(i + 7)) doubleEscaped = true;
				}
				return -1;
			}

			// Pops the elements that an opening tag of this name implicitly closes.
			private static void ImpliedEnd(List<string> stack, string name)
			{
				switch (name)
				{
					case "li": CloseUntil(stack, ListItem, ListScope, true, false); break;
					case "dt" or "dd": CloseUntil(stack, Definition, DefinitionScope, true, false); break;
					case "tr": CloseUntil(stack, Row, RowScope, false, false); break;
					case "td" or "th": CloseUntil(stack, Cell, CellScope, false, false); break;
					case "thead" or "tbody" or "tfoot": CloseUntil(stack, RowGroup, TableScope, false, false); break;
					case "option": CloseUntil(stack, OptionSet, OptionScope, false, false); break;
					case "optgroup": CloseUntil(stack, OptGroup, SelectScope, false, false); break;
				}
				if (ClosesParagraph.Contains(name)) CloseUntil(stack, Paragraph, null, true, true);
			}

			private static void CloseUntil(List<string> stack, HashSet<string> close, HashSet<string>? scope, bool blocksStop, bool anyBlockStops = false)
			{
				int hit = -1;
				// The look-back is capped at MaxLookBack entries, so a very deep stack costs at
				// most 256 steps per tag and an item buried deeper is left open.
				for (int i = stack.Count - 1; i >= 0 && i >= stack.Count - MaxLookBack; i--)
				{
					string name = stack[i];
					if (close.Contains(name)) { hit = i; if (!blocksStop) continue; break; }
					if (scope != null && scope.Contains(name)) break;
					// A block between the item and its list stops the search, so an li inside a
					// div inside an li does not close the outer li; address, div and p are let
					// through unless anyBlockStops is set, which the paragraph rule passes so that
					// any block stops it.
					if (blocksStop && BlockTags.Contains(name) && (anyBlockStops || name is not ("address" or "div" or "p"))) break;
				}
				if (hit >= 0) stack.RemoveRange(hit, stack.Count - hit);
			}
		}

		private enum NodeKind : byte { Text, Verbatim, Comment, Doctype, Open, Close, Raw }

		private struct Node
		{
			public int Start, End, TagEnd;
			public NodeKind Kind;
			public bool Ws, SelfClosing, NotABlock;
			public byte Nl;
			public byte Left, Right;
			public string Name;
		}
	}
}
