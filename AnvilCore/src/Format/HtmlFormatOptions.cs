namespace Anvil.Core.Format;

/// <summary>Settings for <see cref="HtmlFormatter"/>.</summary>
public sealed record HtmlFormatOptions
{
    /// <summary>Spaces per indent (0–16) when <see cref="UseTabs"/> is off.</summary>
    public int IndentSize { get; init; } = 2;

    /// <summary>Indent with tabs instead of spaces.</summary>
    public bool UseTabs { get; init; }

    /// <summary>Only <b>re-indent</b>: every existing line break is kept as-is and only its leading
    /// indent is normalised.</summary>
    public bool ReindentOnly { get; init; }
}
