/*
 * Adds an HTTP status-code lookup as a text tool. Its one mode also runs on empty input. It takes
 * every code or the matches for the trimmed text, and then makes one section for each category.
 */
using Anvil.Core.Net;
using Anvil.Ui;

namespace Anvil.Tools;

public sealed class HttpTool : TextTool
{
    public override string Id       => "http";
    public override string Name     => "HTTP status codes";
    public override string Category => "Network";
    public override string Glyph    => "\uE774";
    public override string Summary  => "What each status code means, by number or by word";
    public override string[] Keywords => ["status", "404", "500", "302", "response code", "error code", "rest", "api"];

    protected override Spec Build()
    {
        return new Spec
        {
            Modes =
            [
                new Mode
                {
                    Id = "find", Label = "Look up", RunsEmpty = true, Sample = "4xx",
                    InputTitle = "A number or a word (empty lists them all)", OutputTitle = "Status codes",
                    Run = a =>
                    {
                        // Empty or whitespace-only input lists everything instead of searching.
                        var codes = a.Text.Trim().Length == 0 ? HttpStatus.All : HttpStatus.Search(a.Text.Trim());

                        // When nothing matches, a single dim fact is shown instead of an empty
                        // list.
                        if (codes.Count == 0)
                            return Result.Facts([new Section("", [new Fact("", "No status code matches that.", "dim")])]);

                        // GroupBy keeps the order in which categories first appear, so the order
                        // of the sections follows the order of the codes it was given. Each fact
                        // reads code and name, then meaning with its RFC in parentheses.
                        return Result.Facts(codes.GroupBy(c => c.Category).Select(g =>
                            new Section(g.Key, g.Select(c => new Fact(c.Code + "  " + c.Name, c.Meaning + "  (" + c.Rfc + ")")).ToList())).ToArray());
                    },
                },
            ],
        };
    }
}
