/*
 * Offers six line-by-line edits: sorting, removing duplicates, reversing, trimming, removing empty
 * lines and numbering. Each mode turns its options into arguments for one LineTools method and
 * shows the returned text. The dedupe mode also reports how many lines it dropped, with a singular
 * "line" when exactly one goes.
 */
using Anvil.Core.Text;
using Anvil.Ui;

namespace Anvil.Tools;

/// <summary>Sort, deduplicate, reverse, trim, number and clean up lines.</summary>
public sealed class LinesTool : TextTool
{
    public override string Id => "lines";
    public override string Name => "Lines";
    public override string Category => "Text";
    public override string Glyph => "\uE8FD";
    public override string Summary => "Sort, remove duplicates, reverse, trim, number";
    public override string[] Keywords => new[]
    { "sort", "dedupe", "duplicates", "unique", "reverse", "trim", "number lines", "blank lines", "empty lines" };

    /// <summary>
    /// The sample gives every mode something to act on: a repeated "apple", a padded "banana", an
    /// empty line, and "file10" before "file2". Natural sort puts "file2" first, while plain text
    /// order leaves "file10" first. The dedupe flag uses its own id, "nocase2", separate from the
    /// sort mode's "nocase". In the number mode, "Start at" allows -1,000,000 to 1,000,000 and
    /// defaults to 1. The pad flag becomes 0 when set and -1 when not, and is passed with a space
    /// as the pad character.
    /// </summary>
    protected override Spec Build() => new()
    {
        Sample = "pear\napple\n  banana  \napple\n\nfile10\nfile2",
        Modes = new[]
        {
            new Mode
            {
                // An unknown "by" value falls back to plain text order. Both flags default to off,
                // giving ascending, case-sensitive order.
                Id = "sort", Label = "Sort",
                Options = new Opt[]
                {
                    new Choice("by", "By", new[] { ("text", "Text"), ("natural", "Text with numbers in order"), ("length", "Length") }),
                    new Flag("desc", "Descending", false), new Flag("nocase", "Ignore case", false),
                },
                Run = a => Result.Of(LineTools.Sort(a.Text, new SortOptions(
                    a.Choice("by") switch { "natural" => SortBy.NaturalNumbers, "length" => SortBy.Length, _ => SortBy.Text },
                    a.Flag("desc"), a.Flag("nocase")), a.Work)),
            },
            new Mode
            {
                Id = "dedupe", Label = "Remove duplicates",
                Options = new Opt[] { new Flag("nocase2", "Ignore case", false) },
                Run = a => Result.Of(LineTools.RemoveDuplicates(a.Text, a.Flag("nocase2"), out int removed, a.Work),
                    $"{removed:N0} {(removed == 1 ? "line" : "lines")} removed"),
            },
            new Mode
            {
                Id = "reverse", Label = "Reverse",
                Run = a => Result.Of(LineTools.Reverse(a.Text, a.Work)),
            },
            new Mode
            {
                Id = "trim", Label = "Trim",
                Options = new Opt[]
                {
                    new Choice("side", "Spaces at", new[] { ("both", "Both ends"), ("start", "The start"), ("end", "The end") }),
                },
                Run = a => Result.Of(LineTools.Trim(a.Text,
                    a.Choice("side") switch { "start" => TrimSide.Start, "end" => TrimSide.End, _ => TrimSide.Both }, a.Work)),
            },
            new Mode
            {
                Id = "empty", Label = "Remove empty lines",
                Options = new Opt[] { new Flag("blank", "Lines of only spaces count as empty", true) },
                Run = a => Result.Of(LineTools.RemoveEmpty(a.Text, a.Flag("blank"), a.Work)),
            },
            new Mode
            {
                Id = "number", Label = "Number",
                Options = new Opt[]
                {
                    new IntOpt("start", "Start at", 1, -1000000, 1000000),
                    new TextOpt("sep", "Then", ". ", "What goes between the number and the line", 60),
                    new Flag("pad", "Line the numbers up", true),
                },
                Run = a => Result.Of(LineTools.Number(a.Text, a.Int("start"),
                    a.Flag("pad") ? 0 : -1, a.Str("sep"), ' ', a.Work)),
            },
        },
    };
}
