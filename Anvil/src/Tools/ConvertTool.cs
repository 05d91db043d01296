/*
 * Converts structured text from one of five forms to another through Converter.Convert and reports
 * how faithful the result was. Build returns a single mode whose Run reads the options and
 * resolves an "auto" source with Guess. Run stores the chosen source in a captured variable, so
 * SwapOptions can move a guessed source into the "to" box. Warnings from the conversion are
 * counted in the info line and attached as notes.
 */
using Anvil.Core;
using Anvil.Core.Data;
using Anvil.Core.Detect;

namespace Anvil.Tools;

/// <summary>
/// Between the five forms structured data is stored in: JSON, YAML, XML, CSV and TOML.
///
/// Whatever could not be carried over exactly is reported as a warning, with a count.
/// </summary>
public sealed class ConvertTool : TextTool
{
	public override string Id => "convert";
	public override string Name => "Convert data";
	public override string Category => "Data";
	public override string Glyph => "\uE8AB";
	public override string Summary => "Between JSON, YAML, XML, CSV and TOML, saying when it cannot be faithful";

	public override string[] Keywords =>
		["yaml", "yml", "toml", "csv", "xml", "json to yaml", "yaml to json", "csv to json", "transform"];

	private static readonly (string Id, string Label)[] Formats =
	[
		("json", "JSON"), ("yaml", "YAML"), ("xml", "XML"), ("csv", "CSV"), ("toml", "TOML")
	];

	/// <summary>
	/// Throws InvalidOperationException from First when the id is not one of the five in Formats.
	/// </summary>
	internal static string Label(string id) => Formats.First(f => f.Id == id).Label;

	/// <summary>
	/// Any id other than the four named becomes JSON, so "json" and unknown ids alike map to
	/// DataFormat.Json.
	/// </summary>
	private static DataFormat Format(string id) => id switch
	{
		"yaml" => DataFormat.Yaml,
		"xml" => DataFormat.Xml,
		"csv" => DataFormat.Csv,
		"toml" => DataFormat.Toml,
		_ => DataFormat.Json
	};

	/// <summary>
	/// What the text is, for the "work it out" choice. Asks smart paste first, then falls back
	/// to a plain look at the first character.
	/// </summary>
	private static string Guess(string text)
	{
		// The first candidate whose kind has a mapping wins; candidates of any other kind are
		// skipped, and HTML is treated as XML.
		foreach (var candidate in SmartPaste.Detect(text).Candidates)
		{
			switch (candidate.Kind)
			{
				case PasteKind.Json: return "json";
				case PasteKind.Xml: case PasteKind.Html: return "xml";
				case PasteKind.Yaml: return "yaml";
				case PasteKind.Toml: return "toml";
				case PasteKind.Csv: return "csv";
			}
		}
		// When no candidate maps, a leading { or [ means JSON and < means XML; anything else,
		// empty text included, is taken as YAML.
		var first = text.TrimStart();
		if (first.StartsWith('{') || first.StartsWith('['))
		{
			return "json";
		}
		return first.StartsWith('<') ? "xml" : "yaml";
	}

	protected override Spec Build()
	{
		// What was worked out, so that "↔" puts it the other way round.
		var last = "json";

		return new()
		{
			Sample = "{\"store\":{\"name\":\"Anvil Books\",\"open\":true,\"book\":[{\"title\":\"Forging Ahead\",\"price\":12.5,\"tags\":[\"craft\",\"metal\"]},{\"title\":\"Offline First\",\"price\":8,\"tags\":[]}],\"owner\":null}}",
			Modes =
			[
				new Mode
				{
					Id = "convert", Label = "Convert", Reverse = "convert",
					Options =
					[
						new Choice("from", "From", [("auto", "Work it out"), .. Formats]),
						new Choice("to", "To", Formats, "yaml"),
						new Choice("indent", "Indent", JsonTool.Indents),
						new Choice("delim", "CSV separator",
							[("auto", "Comma (detect when reading)"), ("comma", "Comma"),
							("semi", "Semicolon"), ("tab", "Tab")]),
						new Flag("header", "CSV has a header row", true),
						new Flag("types", "Guess numbers and true/false in CSV", true)
					],
					SwapOptions = v =>
					{
						var to = (string)v["to"];
						// After an automatic run the guessed source moves into "to": from auto
						// guessed as csv with to yaml becomes from yaml, to csv. Before any run,
						// last is json.
						v["to"] = (string)v["from"] == "auto" ? last : v["from"];
						v["from"] = to;
					},
					Run = a =>
					{
						var from = a.Choice("from") == "auto" ? Guess(a.Text) : a.Choice("from");
						// Set on every run before converting, so a later swap sees the source even
						// if the conversion then throws.
						last = from;
						ConvertOptions options = new()
						{
							Indent = JsonTool.Indent(a),
							CsvHeader = a.Flag("header"),
							CsvGuessTypes = a.Flag("types"),
							CsvDelimiter = a.Choice("delim") switch
							{
								"comma" => CsvDelimiter.Comma,
								"semi" => CsvDelimiter.Semicolon,
								"tab" => CsvDelimiter.Tab,
								_ => CsvDelimiter.Auto
							}
						};
						var result = Converter.Convert(a.Text, Format(from), Format(a.Choice("to")), options, a.Work);
						var r = new Result
						{
							Text = result.Text,
							Syntax = a.Choice("to") is "json" or "xml" ? a.Choice("to") : "",
							Info = $"{Label(from)}{(a.Choice("from") == "auto" ? " (worked out)" : "")} to {Label(a.Choice("to"))}"
								+ (result.Warnings.Count == 0 ? ", nothing lost"
								: $", {result.Warnings.Count} {(result.Warnings.Count == 1 ? "thing" : "things")} could not be carried over exactly")
						};
						return r.Note(result.Warnings);
					}
				}
			]
		};
	}
}
