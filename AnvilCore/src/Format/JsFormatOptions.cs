namespace Anvil.Core.Format;

/// <summary>
/// Record type: equality compares both values, and "with" copies with changes.
/// </summary>
public sealed record JsFormatOptions
{
    /// <summary>Spaces per indent level. Default 2.</summary>
    public int IndentSize { get; init; } = 2;
    /// <summary>Use tabs instead of spaces for indentation. Default false.</summary>
    public bool UseTabs   { get; init; } = false;
}
