namespace Anvil.Core.Data;

/// <summary>One value that a JSONPath query reached.</summary>
/// <param name="Path">The path of the value.</param>
/// <param name="Value">The value itself, as text.</param>
public sealed record JsonPathMatch(string Path, string Value);
