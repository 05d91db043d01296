namespace Anvil.Core.Format;

/// <summary>Formatter knobs.</summary>
public sealed record SqlFormatOptions
{
    /// <summary>How SQL keywords are recased.</summary>
    public SqlKeywordCase KeywordCase { get; init; }

    /// <summary>Spaces per indent level when <see cref="UseTabs"/> is false.</summary>
    public int IndentSize { get; init; } = 2;

    /// <summary>Indent with tab characters instead of spaces.</summary>
    public bool UseTabs { get; init; }

    /// <summary>Recognize <c>\'</c>, <c>\"</c>, <c>\\</c> escapes inside string literals
    /// (MySQL-style). Default false — treats <c>\</c> as a literal character per ANSI SQL.</summary>
    public bool BackslashEscapes { get; init; }

    /// <summary>Treat <c>#</c> as starting a line comment (MySQL-style). Default false.</summary>
    public bool HashComments { get; init; }
}
