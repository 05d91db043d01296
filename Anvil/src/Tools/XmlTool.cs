/*
 * Formats, minifies, checks well-formedness of, and runs XPath over XML through the Xml class. The
 * format, minify and validate modes take a streaming path when the args report a large input and a
 * whole-text path otherwise. Streamed collects streamed output in a memory buffer handed to the
 * result as bytes. The XPath mode works on the text and uses WellFormed to tell an error in the
 * query from an error in the document.
 */
using System.IO;
using System.Text;
using Anvil.Core;
using Anvil.Core.Data;
using Anvil.Ui;

namespace Anvil.Tools;

/// <summary>
/// Formats, minifies, validates and queries XML. XPath is the headline feature, because the
/// useful questions about an XML document are questions, not transformations.
///
/// Nothing here reads beyond the document in front of it: a DOCTYPE, an entity and any
/// schema reference are left alone.
/// </summary>
public sealed class XmlTool : TextTool
{
	public override string Id => "xml";
	public override string Name => "XML";
	public override string Category => "Data";
	public override string Glyph => "\uE8A4";
	public override string Summary => "Format, minify, validate and query by XPath";

	public override string[] Keywords =>
		["xpath", "pretty", "format", "minify", "validate", "well-formed", "soap", "rss", "svg", "plist"];

	private const string Example =
		"<?xml version=\"1.0\"?><catalog><book id=\"b1\" lang=\"en\"><title>Forging Ahead</title><price>12.50</price></book><book id=\"b2\" lang=\"fr\"><title>Hors ligne</title><price>8.00</price></book><!-- more to come --></catalog>";

	/// <summary>
	/// The element count is grouped with N0 by the current culture, and a count of exactly 1 reads
	/// "element" rather than "elements".
	/// </summary>
	private static string Shape(XmlReport r) =>
		$"Well-formed XML: <{r.RootName}>, {r.Elements:N0} {(r.Elements == 1 ? "element" : "elements")}, {r.Depth} deep";

	/// <summary>
	/// Runs a streaming job over the input and returns the output as UTF-8 bytes. The caller
	/// has already decided the text is too big to show.
	/// </summary>
	private static Result Streamed(Args a, Func<Stream, Stream, XmlReport> run)
	{
		// The opened input is disposed when the method returns, after run has read it.
		using var source = a.Open();
		// Initial capacity is twice the input length, capped at int.MaxValue / 2 so the cast to
		// int cannot overflow; a 3,000-byte input starts at 6,000.
		var buffer = new MemoryStream((int)Math.Min(int.MaxValue / 2, a.Length * 2));
		var report = run(source, buffer);
		// GetBuffer hands over the internal array, which can be longer than what was written, so
		// Utf8Length carries the real byte count.
		return new Result
		{
			Utf8 = buffer.GetBuffer(), Utf8Length = (int)buffer.Length, Info = Shape(report)
		}.Note(report.Warnings);
	}

	protected override Spec Build() => new()
	{
		Sample = Example, InputSyntax = "xml", OutputSyntax = "xml",
		Notice = "A DOCTYPE and anything it points to is never read or fetched: no external entity, DTD or schema is ever loaded.",
		Modes =
		[
			new Mode
			{
				Id = "format", Label = "Format", Reverse = "minify", SaveExt = "xml",
				Options = [new Choice("indent", "Indent", JsonTool.Indents)],
				Run = a =>
				{
					// Large inputs are streamed from a.Open rather than read as a.Text.
					if (a.IsLarge)
					{
						return Streamed(a, (i, o) => Xml.Format(i, o, JsonTool.Indent(a), a.Work));
					}
					var r = Xml.Format(a.Text, JsonTool.Indent(a), a.Work);
					return Result.Of(r.Text, Shape(r.Report)).Note(r.Report.Warnings);
				}
			},
			new Mode
			{
				Id = "minify", Label = "Minify", Reverse = "format", SaveExt = "xml",
				Options = [new Flag("comments", "Remove comments", false)],
				Run = a =>
				{
					if (a.IsLarge)
					{
						return Streamed(a, (i, o) => Xml.Minify(i, o, a.Flag("comments"), a.Work));
					}
					var r = Xml.Minify(a.Text, a.Flag("comments"), a.Work);
					return Result.Of(r.Text, Shape(r.Report)).Note(r.Report.Warnings);
				}
			},
			new Mode
			{
				Id = "validate", Label = "Validate", OutputTitle = "Verdict",
				Run = a =>
				{
					XmlReport report;
					if (a.IsLarge)
					{
						using var input = a.Open();
						report = Xml.Validate(input, a.Work);
					}
					else
					{
						report = Xml.Validate(a.Text, a.Work);
					}
					// The verdict says well-formed whenever Validate returns a report; any
					// exception from Validate leaves the method before this point.
					return Result.Facts(
					[
						new Section("", new List<Fact>
						{
							new("Verdict", "Well-formed XML", "good"),
							new("Root element", report.RootName),
							new("Elements", report.Elements.ToString("N0")),
							new("Deepest nesting", report.Depth.ToString())
						}, "This checks that the document is well-formed. It is not checked against a schema or DTD.")
					]).Note(report.Warnings);
				}
			},
			new Mode
			{
				Id = "xpath", Label = "XPath", OutputTitle = "Matches",
				Options =
				[
					new TextOpt("expr", "Expression", "//book[@lang='en']/title",
						"An XPath 1.0 expression. A default namespace is reached with the prefix d, as in //d:entry", 330),
					new Flag("text", "Only the text of each match", false)
				],
				Run = a =>
				{
					var expr = a.Str("expr").Trim();
					// A blank expression returns a prompt instead of running a query.
					if (expr.Length == 0)
					{
						return Result.Of("", "Type an expression, such as //book/title");
					}
					XPathResult found;
					try
					{
						found = Xml.XPath(a.Text, expr, 10000, a.Work);
					}
					catch (InputException e) when (e.Line <= 1 && WellFormed(a.Text))
					{
						// The document was found to be fine, which means the line and column
						// the query gave are about the expression and not about the document.
						var where = e.Column > 0 ? $", at character {e.Column}" : "";
						throw new InputException("In the expression" + where + ": " + e.Message, 0, 0, e);
					}

					var shown = new StringBuilder();
					foreach (var item in found.Items)
					{
						// Each match shows its outer XML unless the text flag is set or the item
						// has no outer XML, in which case its text is shown.
						shown.AppendLine(a.Flag("text") || item.OuterXml.Length == 0 ? item.Text : item.OuterXml);
					}

					var r = new Result { Text = shown.ToString().TrimEnd(),
						Info = found.Count == 0 ? "Nothing matches" : $"{found.Count:N0} {(found.Count == 1 ? "match" : "matches")}" };
					// A null hint is treated as empty and adds no note.
					if ((found.Hint ?? "") is { Length: > 0 } hint)
					{
						r.Note(hint);
					}
					if (found.Truncated)
					{
						r.Note($"Only the first {found.Items.Count:N0} matches are shown.");
					}
					// Namespace prefixes are listed only when the query found nothing.
					if (found.Namespaces.Count > 0 && found.Count == 0)
					{
						r.Note("Prefixes you can use: " + string.Join(", ",
							found.Namespaces.Select(n => n.Key + " = " + n.Value)));
					}
					return r;
				}
			}
		]
	};

	/// <summary>
	/// Parses the text once more and turns an InputException into false; other exceptions
	/// propagate.
	/// </summary>
	private static bool WellFormed(string xml)
	{
		try
		{
			Xml.Validate(xml);
			return true;
		}
		catch (InputException)
		{
			return false;
		}
	}
}
