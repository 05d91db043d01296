namespace Anvil.Core.Format;

/// <summary>One lexed SQL token.</summary>
/// <param name="Kind">Classification.</param>
/// <param name="Text">Original source text.</param>
/// <param name="Index">Char offset in source.</param>
public sealed record SqlToken(SqlTokenKind Kind, string Text, int Index);
