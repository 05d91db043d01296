namespace Anvil.Tools;

/// <summary>The open-source libraries that let Anvil's tools read their formats.</summary>
public static class ToolLibraries
{
    /// <summary>
    /// The libraries Anvil's own tools are built on, with their licence and where each is used.
    /// </summary>
    public static readonly (string Who, string Licence, string Used)[] All =
    [
        ("YamlDotNet", "MIT", "reading and writing YAML in Convert data"),
        ("Tomlyn", "BSD-2-Clause", "reading TOML in Convert data"),
        ("Markdig", "BSD-2-Clause", "reading Markdown for the preview"),
        ("QRCoder", "MIT", "working out the squares of a QR code"),
    ];
}
