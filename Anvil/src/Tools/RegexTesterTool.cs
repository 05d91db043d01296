using Anvil.Ui;

namespace Anvil.Tools;

/// <summary>
/// The regex tester, for the .NET regex engine.
///
/// This engine is the .NET flavour. JavaScript and Python have their own grammar and the difference
/// is not decoration: a lookbehind, a named group spelled differently, a Unicode property, a named
/// flag all read differently. The label says so, because a pattern that works here may not work in
/// the code it is going in.
/// </summary>
public sealed class RegexTesterTool : ITool
{
    public string Id       => "regex";
    public string Name     => "Regular expression tester";
    public string Category => "Code";
    public string Glyph    => "\uE8FD";
    public string Summary  => "Live matches, groups, replace preview and a plain-language explanation (.NET engine)";
    public string[] Keywords => ["regex", "regexp", "pattern", "match", "capture group", "replace", "explain", "re", "grep"];

    /// <summary>
    /// The pane is given this tool, so it can refer back to the tool that created it.
    /// </summary>
    public ToolView CreateView() => new RegexPane { Tool = this };
}
