using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;

namespace Anvil.Core.Data;

/// <summary>Options for turning one data format into another. What matters depends on the two formats.</summary>
public sealed record ConvertOptions
{
	/// <summary>How the output is laid out. This decides what JSON and XML look like.</summary>
	public JsonIndent Indent { get; init; }

	/// <summary>Whether to accept common mistakes in JSON: trailing commas, comments, single quotes.</summary>
	public bool JsonLenient { get; init; }

	/// <summary>The delimiter for CSV input or output.</summary>
	public CsvDelimiter CsvDelimiter { get; init; }

	/// <summary>Whether the CSV has a header row.</summary>
	public bool CsvHeader { get; init; } = true;

	/// <summary>Whether to turn unquoted CSV values that look like numbers or true/false into numbers and booleans.</summary>
	public bool CsvGuessTypes { get; init; } = true;

	/// <summary>The name of the outermost XML element.</summary>
	public string XmlRootName { get; init; } = "root";

	/// <summary>Whether to write the XML instruction line at the start.</summary>
	public bool XmlDeclaration { get; init; } = true;
}

/// <summary>The result of a conversion. The warnings are things that were lost or changed, worded the way the user needs to hear them.</summary>
public sealed record ConvertResult(string Text, IReadOnlyList<string> Warnings);

/// <summary>Converts between the formats the Data converter handles.</summary>
public static partial class Converter
{
	/// <summary>
	/// Matches the JSON number grammar exactly: no leading zeros ("007" stays text), no leading
	/// plus, no bare ".5" or "5.", no hex. CSV reading and writing share it, so what one side
	/// guesses as a number the other side quotes.
	/// </summary>
	[GeneratedRegex("^-?(0|[1-9][0-9]*)(\\.[0-9]+)?([eE][-+]?[0-9]+)?$")]
	private static partial Regex JsonNumber();

	/// <summary>Converts <paramref name="text"/> from one format to another.</summary>
	/// <exception cref="InputException">The text cannot be read as <paramref name="from"/>, or there is nothing to convert.</exception>
	/// <exception cref="OperationCanceledException">The user stopped the conversion.</exception>
	public static ConvertResult Convert(string text, DataFormat from, DataFormat to, ConvertOptions? options = null, Work? work = null)
	{
		ArgumentNullException.ThrowIfNull(text);
		options ??= new ConvertOptions();
		work ??= Work.None;
		// The mark is stripped only for this test, so input made of nothing but a mark and
		// whitespace counts as empty for every format, CSV included.
		if (string.IsNullOrWhiteSpace(text.TrimStart('\uFEFF')))
		{
			throw new InputException("There is nothing to convert: the input is empty.", 1, 1);
		}
		// A byte order mark at the start would end up inside the first key.
		if (from != DataFormat.Csv && text.Length > 0 && text[0] == '\uFEFF')
		{
			text = text[1..];
		}

		Notes notes = new();
		bool datesInToml = false;
		DataNode root;
		switch (from)
		{
			case DataFormat.Json:
				(root, JsonReport report) = DataNodeJson.Parse(text, options.JsonLenient, false, work);
				if (report.Comments > 0)
				{
					notes.Add(report.Comments == 1 ? "1 comment in the JSON was lost." : $"{report.Comments:N0} comments in the JSON were lost.");
				}
				if (report.DuplicateKeys > 0)
				{
					// Only JSON reports duplicates up front. The whole tree is deduplicated, not
					// just the objects that had them, because the report gives a count and no
					// positions.
					DedupeTree(root);
					notes.Add(DuplicateNote(report.DuplicateKeys));
				}
				break;
			case DataFormat.Yaml:
				root = YamlData.Read(text, notes, work);
				break;
			case DataFormat.Xml:
				root = XmlData.Read(text, notes, work);
				if (to != DataFormat.Xml)
				{
					notes.Add("XML has no types: every value was read as text (\"42\", \"true\"), and attributes became names starting with @.");
				}
				break;
			case DataFormat.Toml:
				root = TomlData.Read(text, notes, work, out datesInToml);
				break;
			default:
				root = ReadCsv(text, options, notes, work);
				break;
		}

		// Checked once between reading and writing, so a stop during a long read does not go on
		// into the write.
		work.Check();
		// A TOML date becomes text in a format that has no date type. Say so, once.
		if (datesInToml && to != DataFormat.Toml && to != DataFormat.Yaml)
		{
			notes.Add("TOML dates and times have no type of their own in the target format. They were written as text.");
		}

		string output;
		try
		{
			output = to switch
			{
				DataFormat.Json => DataNodeJson.Write(root, JsonText.IndentText(options.Indent), work, notes),
				DataFormat.Yaml => YamlData.Write(root, notes, work),
				DataFormat.Xml => XmlData.Write(root, JsonText.IndentText(options.Indent), options.XmlRootName, options.XmlDeclaration, notes, work),
				DataFormat.Toml => TomlData.Write(root, notes, work),
				_ => WriteCsv(root, options, notes, work),
			};
		}
		catch (InsufficientExecutionStackException)
		{
			throw new InputException("The data is nested too deeply to be converted.", 0, 0);
		}

		work.Report(1);
		return new ConvertResult(output, notes.List);
	}

	internal static string DuplicateNote(int n)
	{
		return n == 1
			? "A name appears twice in the same object. Only its last value was kept."
			: $"{n:N0} names appear more than once in the same object. Only the last value of each was kept.";
	}

	#region Shared rules

	/// <summary>Makes the names in one object unique by keeping the last value of each at the position of the first, and returns how many were dropped.</summary>
	internal static int Dedupe(DataNode obj)
	{
		List<DataMember> m = obj.Members;
		if (m.Count < 2)
		{
			return 0;
		}
		Dictionary<string, int> seen = new(m.Count, StringComparer.Ordinal);
		List<DataMember>? kept = null;
		for (int i = 0; i < m.Count; i++)
		{
			DataMember member = m[i];
			if (seen.TryGetValue(member.Name, out int at))
			{
				// The copy holds everything before i. Up to that point no name repeated, so every
				// entry is kept.
				kept ??= m.GetRange(0, i);
				kept[at] = new DataMember(member.Name, member.Value);
			}
			else
			{
				// Once a copy exists, positions refer to it and no longer to the original, because
				// dropped members shift everything after them.
				seen[member.Name] = kept?.Count ?? i;
				kept?.Add(member);
			}
		}
		if (kept == null)
		{
			return 0;
		}
		int dropped = m.Count - kept.Count;
		obj.Members = kept;
		return dropped;
	}

	private static void DedupeTree(DataNode root)
	{
		// An explicit stack, so a deeply nested document cannot overflow the call stack here.
		Stack<DataNode> stack = new();
		stack.Push(root);
		while (stack.Count > 0)
		{
			DataNode node = stack.Pop();
			if (node.Kind == DataKind.Object)
			{
				Dedupe(node);
				foreach (DataMember member in node.Members)
				{
					if (!member.Value.IsScalar)
					{
						stack.Push(member.Value);
					}
				}
			}
			else if (node.Kind == DataKind.Array)
			{
				foreach (DataNode item in node.Items)
				{
					if (!item.IsScalar)
					{
						stack.Push(item);
					}
				}
			}
		}
	}

	#endregion

	#region CSV in

	private static DataNode ReadCsv(string text, ConvertOptions options, Notes notes, Work work)
	{
		static string Rows(int count)
		{
			return count == 1 ? "1 row has" : $"{count:N0} rows have";
		}

		CsvTable table = Csv.Parse(text, options.CsvDelimiter, work);
		foreach (string w in table.Warnings)
		{
			notes.Add(w);
		}
		if (table.Rows.Count == 0)
		{
			throw new InputException("There is nothing to convert: the CSV has no rows.", 1, 1);
		}

		bool guessed = false;
		// A quoted cell always stays text, whatever it looks like. That is what lets WriteCell's
		// quoting survive a round trip. Guessing ignores case: "TRUE" becomes a boolean.
		DataNode Cell(int r, int c)
		{
			string s = table.Rows[r][c];
			if (table.WasQuoted(r, c) || !options.CsvGuessTypes)
			{
				return DataNode.Str(s);
			}
			// With guessing on, an empty unquoted cell reads as null. An empty quoted cell ("")
			// stays the empty string.
			if (s.Length == 0)
			{
				guessed = true;
				return new DataNode { Kind = DataKind.Null };
			}
			if (s.Equals("true", StringComparison.OrdinalIgnoreCase))
			{
				guessed = true;
				return DataNode.Bool(true);
			}
			if (s.Equals("false", StringComparison.OrdinalIgnoreCase))
			{
				guessed = true;
				return DataNode.Bool(false);
			}
			if (JsonNumber().IsMatch(s))
			{
				guessed = true;
				return DataNode.Num(s);
			}
			return DataNode.Str(s);
		}

		DataNode root = DataNode.Arr();
		if (!options.CsvHeader)
		{
			for (int r = 0; r < table.Rows.Count; r++)
			{
				DataNode row = DataNode.Arr();
				for (int c = 0; c < table.Rows[r].Count; c++)
				{
					row.Items.Add(Cell(r, c));
				}
				root.Items.Add(row);
			}
			// This note is added even for a single row.
			notes.Add("The CSV was read without a header row, so each row became a list of values.");
		}
		else
		{
			// The names from the first line. Two empty cells, or two cells with the same text, cannot stay
			// apart as object keys, so they get a marked name rather than silently joining.
			List<string> names = new();
			HashSet<string> used = new(StringComparer.Ordinal);
			string Unique(string wanted)
			{
				string s = wanted;
				int n = 2;
				// "id", "id", "id" becomes id, id_2, id_3. The suffixes are checked against every
				// name already taken, so a real header "id_2" pushes the next repeat on to id_3.
				while (!used.Add(s))
				{
					s = wanted + "_" + n.ToString(CultureInfo.InvariantCulture);
					n++;
				}
				return s;
			}
			bool renamed = false;
			for (int c = 0; c < table.Rows[0].Count; c++)
			{
				string raw = table.Rows[0][c];
				// An empty header cell takes its 1-based position. The third column becomes
				// column3.
				string name = Unique(raw.Length == 0 ? "column" + (c + 1).ToString(CultureInfo.InvariantCulture) : raw);
				// Empty names always count as renamed, since "column3" never equals "".
				if (name != raw)
				{
					renamed = true;
				}
				names.Add(name);
			}

			int narrow = 0, narrowAt = 0, wider = 0, widerAt = 0;
			for (int r = 1; r < table.Rows.Count; r++)
			{
				// Cancellation is polled once every 1024 rows, to keep the check cheap.
				if ((r & 1023) == 0)
				{
					work.Check();
				}
				IReadOnlyList<string> cells = table.Rows[r];
				DataNode record = DataNode.Obj();
				for (int i = 0; i < names.Count; i++)
				{
					record.Add(names[i], i < cells.Count ? Cell(r, i) : new DataNode { Kind = DataKind.Null });
				}
				if (cells.Count < names.Count)
				{
					if (narrow++ == 0)
					{
						// Row numbers in notes are 1-based and count the header line, so r + 1 is
						// the line the user sees.
						narrowAt = r + 1;
					}
				}
				if (cells.Count > names.Count)
				{
					if (wider++ == 0)
					{
						widerAt = r + 1;
					}
					for (int i = names.Count; i < cells.Count; i++)
					{
						string extra = "column" + (i + 1).ToString(CultureInfo.InvariantCulture);
						// An extra cell is skipped if a header already uses its "columnN" name, so
						// it never overwrites a named value.
						if (record.Get(extra) == null)
						{
							record.Add(extra, Cell(r, i));
						}
					}
				}
				root.Items.Add(record);
			}

			if (renamed)
			{
				notes.Add("Some header cells were empty or repeated. Those columns were named column3, name_2 and so on.");
			}
			if (narrow > 0)
			{
				notes.Add($"{Rows(narrow)} fewer values than the header (the first is row {narrowAt}). The missing values became null.");
			}
			if (wider > 0)
			{
				notes.Add($"{Rows(wider)} more values than the header (the first is row {widerAt}). The extra values were named by their column number.");
			}
		}
		if (guessed)
		{
			notes.Add("CSV has no types. Unquoted values that look like numbers or true/false were read as such, and empty ones as null. Values in quotes stayed text.");
		}
		return root;
	}

	#endregion

	#region CSV out

	private static string WriteCsv(DataNode root, ConvertOptions options, Notes notes, Work work)
	{
		char d = Csv.Character(options.CsvDelimiter, ',');
		StringBuilder sb = new();
		bool flattened = false, lists = false, gaps = false, special = false;

		// One object is one row. When the data is a list wrapped in objects that each have a single
		// member, that list holds the records and is used.
		DataNode data = root;
		List<string> wrapped = new();
		DataNode probe = root;
		// {"data":{"items":[...]}} walks down to the array and notes "data.items". A single-member
		// object over a non-array becomes one row, keeping its outer shape.
		while (probe.Kind == DataKind.Object && probe.Members.Count == 1)
		{
			wrapped.Add(probe.Members[0].Name);
			probe = probe.Members[0].Value;
		}
		if (probe.Kind == DataKind.Array && wrapped.Count > 0)
		{
			data = probe;
			notes.Add("CSV holds one list of records. The list under \"" + string.Join(".", wrapped) + "\" was used.");
		}
		if (data.Kind != DataKind.Array)
		{
			notes.Add(data.Kind == DataKind.Object ? "CSV holds a list of records. The single object became one row." : "CSV holds a list of records. The single value became one cell.");
			DataNode wrap = DataNode.Arr();
			wrap.Items.Add(data);
			data = wrap;
		}
		List<DataNode> records = data.Items;

		// Rows that are all lists of values are a CSV without a header, and have to stay one.
		if (records.Count > 0 && records.All(rec => rec.Kind == DataKind.Array))
		{
			foreach (DataNode row in records)
			{
				int start = sb.Length;
				for (int i = 0; i < row.Items.Count; i++)
				{
					if (i > 0)
					{
						sb.Append(d);
					}
					WriteCell(row.Items[i], sb, d, ref lists, ref special);
				}
				// A row that came out empty is written as "", so it is not read back as a blank line
				// and dropped.
				if (sb.Length == start)
				{
					sb.Append("\"\"");
				}
				sb.Append("\r\n");
			}
			notes.Add("The data is a list of lists, so the CSV has no header row.");
		}
		else
		{
			List<string> columns = new();
			Dictionary<string, int> index = new(StringComparer.Ordinal);
			void Assign(string name, DataNode value, List<DataNode?> row)
			{
				if (!index.TryGetValue(name, out int at))
				{
					at = columns.Count;
					index[name] = at;
					columns.Add(name);
				}
				// Columns are only ever appended, so a row from an earlier record can be shorter
				// than the final column list. Padding keeps each value at its column's index.
				while (row.Count <= at)
				{
					row.Add(null);
				}
				row[at] = value;
			}
			// A record nested too deeply stops here rather than running the stack down.
			void Flatten(DataNode obj, string prefix, List<DataNode?> row)
			{
				RuntimeHelpers.EnsureSufficientExecutionStack();
				foreach (DataMember member in obj.Members)
				{
					// An empty object has no members to spread into columns, so it takes one cell.
					// Without this, its name would vanish from the header.
					if (member.Value.Kind == DataKind.Object && member.Value.Members.Count > 0)
					{
						flattened = true;
						Flatten(member.Value, prefix + member.Name + ".", row);
					}
					else
					{
						// A value, a list or an empty object takes one cell.
						Assign(prefix + member.Name, member.Value, row);
					}
				}
			}

			List<List<DataNode?>> rows = new(records.Count);
			bool mixed = false;
			long recordsSeen = 0;
			foreach (DataNode rec in records)
			{
				if ((++recordsSeen & 1023) == 0)
				{
					work.Check();
				}
				List<DataNode?> row = new();
				if (rec.Kind == DataKind.Object)
				{
					Flatten(rec, "", row);
				}
				else
				{
					// This scans the whole list for each non-object record, so the cost grows with
					// the number of records times the number of plain values.
					if (records.Any(r => r.Kind == DataKind.Object))
					{
						mixed = true;
					}
					Assign("value", rec, row);
				}
				rows.Add(row);
			}
			if (mixed)
			{
				notes.Add("The list mixes records with plain values. The plain values were put in a column named \"value\".");
			}

			if (options.CsvHeader)
			{
				for (int i = 0; i < columns.Count; i++)
				{
					if (i > 0)
					{
						sb.Append(d);
					}
					// An empty column name is quoted so the header row still has a visible cell.
					Csv.AppendCell(sb, columns[i], d, columns[i].Length == 0);
				}
				sb.Append("\r\n");
			}
			else if (columns.Count > 1 || (columns.Count == 1 && columns[0] != "value"))
			{
				notes.Add("The names of the values are lost, because no header row was written.");
			}

			foreach (List<DataNode?> row in rows)
			{
				if (row.Count < columns.Count || row.Contains(null))
				{
					gaps = true;
				}
				int start = sb.Length;
				for (int i = 0; i < columns.Count; i++)
				{
					if (i > 0)
					{
						sb.Append(d);
					}
					// Nulls and missing cells are both written as empty cells, so they cannot be
					// told apart when the CSV is read back.
					if (i < row.Count && row[i] is DataNode v)
					{
						WriteCell(v, sb, d, ref lists, ref special);
					}
				}
				if (columns.Count > 0 && sb.Length == start)
				{
					sb.Append("\"\"");
				}
				sb.Append("\r\n");
			}

			if (gaps)
			{
				notes.Add("The records do not all have the same names. Missing values were left as empty cells, which read back as null.");
			}
		}

		if (flattened)
		{
			notes.Add("CSV rows are flat. Objects inside a record were spread over columns with dotted names such as address.city.");
		}
		if (lists)
		{
			notes.Add("CSV cells hold single values. Lists (and empty objects) inside a record were written into the cell as JSON text.");
		}
		if (special)
		{
			notes.Add("Infinity and not-a-number were written as the words inf, -inf and nan.");
		}
		return sb.ToString();
	}

	private static void WriteCell(DataNode v, StringBuilder sb, char d, ref bool lists, ref bool special)
	{
		switch (v.Kind)
		{
			case DataKind.Null:
				return;
			case DataKind.Bool:
				// Booleans are written without quotes so they read back as booleans.
				sb.Append(v.Text);
				return;
			case DataKind.Number:
				if (v.IsSpecialNumber)
				{
					special = true;
				}
				sb.Append(v.Text);
				return;
			case DataKind.String:
				// A string that would read back as a number, a boolean or null is quoted, so it stays text
				// when the CSV is read again.
				bool looks = v.Text.Length == 0 || JsonNumber().IsMatch(v.Text) || v.Text.Equals("true", StringComparison.OrdinalIgnoreCase) || v.Text.Equals("false", StringComparison.OrdinalIgnoreCase);
				Csv.AppendCell(sb, v.Text, d, looks);
				return;
			default:
				lists = true;
				// Arrays and objects are written as compact JSON with no quoting forced.
				// AppendCell still decides whether the delimiter or quotes inside require it.
				Csv.AppendCell(sb, DataNodeJson.Write(v, null), d, false);
				return;
		}
	}

	#endregion
}
