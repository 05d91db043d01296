/*
 * Runs a single find-and-replace over the whole text. The options are gathered into FindOptions
 * for FindReplace.Replace, and the output pairs the new text with a count of replacements.
 */
using Anvil.Core.Text;
using Anvil.Ui;

namespace Anvil.Tools;

/// <summary>Find and replace in a text, plainly or with a regular expression.</summary>
public sealed class ReplaceTool : TextTool
{
    public override string Id => "replace";
    public override string Name => "Find and replace";
    public override string Category => "Text";
    public override string Glyph => "\uE8AB";
    public override string Summary => "Plain or regular-expression replace across a text";
    public override string[] Keywords => new[] { "find", "replace", "substitute", "search", "sed" };

    protected override Spec Build() => new()
    {
        Sample = "colour: red\ncolour: green\nColour: blue",
        Modes = new[]
        {
            new Mode
            {
                Id = "replace", Label = "Replace",
                Options = new Opt[]
                {
                    new TextOpt("find", "Find", "colour"),
                    new TextOpt("with", "Replace with", "color", "In regular-expression mode $1 and ${name} insert groups"),
                    new Flag("regex", "Regular expression", false),
                    new Flag("case", "Match case", true), new Flag("word", "Whole word", false),
                },
                Run = a =>
                {
                    // The find box defaults to "colour". The sample's "Colour" line differs only
                    // in case, so it shows what "Match case" changes.
                    string find = a.Str("find");
                    // With nothing to find, the input comes back unchanged with a prompt, and
                    // FindReplace is never called.
                    if (find.Length == 0) return Result.Of(a.Text, "Type what to find");

                    // The three flags go into FindOptions in the order regex, match case, whole
                    // word.
                    var r = FindReplace.Replace(a.Text, find, a.Str("with"),
                        new FindOptions(a.Flag("regex"), a.Flag("case"), a.Flag("word"), 2000), a.Work);
                    // Only a count of exactly 1 is singular, so 0 shows as "0 replacements".
                    string info = $"{r.Count:N0} {(r.Count == 1 ? "replacement" : "replacements")}";
                    return Result.Of(r.Text, info);
                },
            },
        },
    };
}
