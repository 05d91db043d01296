namespace Anvil.Core.Format;

/// <summary>Options for the CSS formatter.</summary>
public sealed record CssFormatOptions
{
    /// <summary>Spaces per indent level; ignored when <see cref="UseTabs" /> is true.</summary>
    public int IndentSize { get; init; } = 2;

    /// <summary>Indent with tab characters instead of spaces.</summary>
    public bool UseTabs { get; init; }

    /// <summary>
    /// Put each selector of a selector list on its own line, rather than joining them on one line
    /// separated by a space.
    /// </summary>
    public bool SelectorPerLine { get; init; } = true;
}
