/*
 * Reports a text's line-ending style and rewrites every line break to the one chosen. One mode
 * first measures the input with LineEndings.Detect, then converts with LineEndings.Convert. It
 * reports the old style, the new style and, for mixed input, the count of each kind.
 */
using Anvil.Core.Text;
using Anvil.Ui;

namespace Anvil.Tools;

/// <summary>See which line endings a text uses, and convert between CRLF, LF and CR.</summary>
public sealed class EolTool : TextTool
{
    public override string Id => "eol";
    public override string Name => "Line endings";
    public override string Category => "Text";
    public override string Glyph => "\uE751";
    public override string Summary => "See which line endings a text uses and convert them";
    public override string[] Keywords => new[]
    { "crlf", "lf", "cr", "newline", "unix", "windows", "dos2unix", "eol", "carriage return" };

    protected override Spec Build() => new()
    {
        Modes = new[]
        {
            new Mode
            {
                Id = "convert", Label = "Convert",
                Sample = "first line, ending CRLF\r\nsecond line, ending LF\nthird line",
                Options = new Opt[]
                {
                    new Choice("to", "Convert to", new[] { ("lf", "LF (Unix, macOS)"), ("crlf", "CRLF (Windows)"), ("cr", "CR (old Mac)") }),
                },
                Run = a =>
                {
                    // Detection runs on the unconverted input so the "Was" part of the info line
                    // describes the original.
                    var report = LineEndings.Detect(a.Text, a.Work);
                    // Any value other than "crlf" or "cr" falls back to LF, the first and default
                    // choice.
                    var to = a.Choice("to") switch { "crlf" => Eol.CrLf, "cr" => Eol.Cr, _ => Eol.Lf };
                    var r = Result.Of(LineEndings.Convert(a.Text, to, a.Work),
                        "Was: " + report.Description + "   ·   Now: " + LineEndings.Name(to));
                    // The per-kind counts only matter when the input was mixed. Otherwise the
                    // Description is enough.
                    if (report.Kind == EolKind.Mixed)
                        r.Note($"The input mixed its line endings: {report.Lf:N0} LF, {report.CrLf:N0} CRLF, {report.Cr:N0} CR. All are now the same.");
                    return r;
                },
            },
        },
    };
}
