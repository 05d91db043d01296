using System.Collections.Generic;

namespace Anvil.Core.Data;

/// <summary>The result of parsing CSV: rows of cell text, and for each cell whether it was written in quotes.</summary>
public sealed record CsvTable(IReadOnlyList<IReadOnlyList<string>> Rows, char Delimiter, IReadOnlyList<string> Warnings)
{
	/// <summary>
	/// Rows can be shorter than the table or missing entirely. WasQuoted treats anything out of
	/// range as unquoted.
	/// </summary>
	internal List<bool[]> Quoted { get; init; } = new();

	/// <summary>Whether the cell at <paramref name="row"/> and <paramref name="column"/> was quoted, which is how the reader knows "42" was text and not the number 42.</summary>
	public bool WasQuoted(int row, int column)
		=> row < Quoted.Count && column < Quoted[row].Length && Quoted[row][column];
}
