using ICSharpCode.AvalonEdit.Highlighting;

namespace Anvil.Ui;

/// <summary>The tools' names for a kind of text, and the editor's colouring for each.</summary>
public static class Syntax
{
    /// <summary>Plain text, with no colouring.</summary>
    public const string None = "";

    /// <summary>The colouring for a tool's syntax name, or null for plain text or a name without one.</summary>
    public static IHighlightingDefinition? Get(string? name) => name switch
    {
        "json" => "Json", "xml" => "XML", "html" => "HTML", "css" => "CSS",
        "js" => "JavaScript", "sql" => "TSQL", "md" => "MarkDown",
        _ => null,
    } is { } editorName ? HighlightingManager.Instance.GetDefinition(editorName) : null;
}
