/*
 * Offers nine letter-case conversions of a text, one mode for each style. Every mode runs the same
 * CaseConverter.Convert call over the whole input and differs only in the style it passes.
 */
using Anvil.Core.Text;
using Anvil.Ui;

namespace Anvil.Tools;

/// <summary>
/// Convert the letter case of a text.
/// </summary>
public sealed class CaseTool : TextTool
{
    public override string Id => "case";
    public override string Name => "Change case";
    public override string Category => "Text";
    public override string Glyph => "\uE8D2";
    public override string Summary => "camelCase, PascalCase, snake_case, kebab-case, Title Case, upper, lower";
    public override string[] Keywords => new[]
    { "camel", "pascal", "snake", "kebab", "title", "upper", "lower", "uppercase", "lowercase", "constant", "rename" };

    /// <summary>
    /// Each pair links a CaseStyle to the short id its mode gets. Select turns each pair into a
    /// Mode labelled with CaseConverter.StyleName. The array order is the mode order. The three
    /// sample lines give one input each as spaced words, as an acronym run into words and as
    /// kebab-case.
    /// </summary>
    protected override Spec Build() => new()
    {
        Sample = "user account id\nHTTPServerError\nmax-retry-count",
        Modes = new[]
        {
            (CaseStyle.Camel, "camel"), (CaseStyle.Pascal, "pascal"), (CaseStyle.Snake, "snake"),
            (CaseStyle.Kebab, "kebab"), (CaseStyle.Constant, "constant"), (CaseStyle.Title, "title"),
            (CaseStyle.Sentence, "sentence"), (CaseStyle.Upper, "upper"), (CaseStyle.Lower, "lower"),
        }.Select(m => new Mode
        {
            Id = m.Item2,
            Label = CaseConverter.StyleName(m.Item1),
            Run = a => Result.Of(CaseConverter.Convert(a.Text, m.Item1, a.Work)),
        }).ToArray(),
    };
}
