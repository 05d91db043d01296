/*
 * Checks the CSS and HTML pretty-printers and minifiers against exact expected strings, so any
 * change to spacing, newlines or semicolons breaks them. Each call passes Work.None, and the HTML
 * minify test reuses the shared CSS options for embedded styles.
 */
using Anvil.Core.Format;

namespace Anvil.Core.Tests;

public class WebTests
{
    [Fact]
    public void CssFormatNestsRulesAndMedia()
    {
        var text = CssFormatter.Format(".card{display:grid;&:hover{color:red}}@media (min-width:40rem){.a,.b{gap:1px}}", new CssFormatOptions { IndentSize = 2, UseTabs = false }, Work.None);

        // The nested &:hover rule is indented inside .card, each selector in a list takes its own
        // line, and a blank line separates top-level blocks. The media query text keeps its
        // original spacing.
        Assert.Equal(".card {\n  display: grid;\n  &:hover {\n    color: red\n  }\n}\n\n@media (min-width:40rem) {\n  .a,\n  .b {\n    gap: 1px\n  }\n}", text);
    }

    [Fact]
    public void HtmlFormatIndentsBlocksAndKeepsPre()
    {
        const string html = "<!doctype html><html><head><title>A</title></head><body><div class=\"card\"><p>Nothing <b>leaves</b>.</p><pre>  kept\n    as is</pre></div></body></html>";

        var text = HtmlFormatter.Format(html, new HtmlFormatOptions { IndentSize = 2, UseTabs = false, ReindentOnly = false }, Work.None);

        // The inline b stays on the p line, while block elements each get their own line. The pre
        // content keeps its spaces and inner newline.
        Assert.Equal("<!doctype html>\n<html>\n  <head>\n    <title>A</title>\n  </head>\n  <body>\n    <div class=\"card\">\n      <p>Nothing <b>leaves</b>.</p>\n      <pre>  kept\n    as is</pre>\n    </div>\n  </body>\n</html>", text);
    }

    // The minify mode's options as it starts: licence comments kept, HTML comments removed, spaces around blocks kept.
    static readonly CssMinifyOptions Css = new() { KeepImportantComments = true };

    [Fact]
    public void CssMinifyKeepsLicenceCommentsAndStrings()
    {
        var r = WebMinifier.Css("/*! licence */\n.card {\n  gap: calc(1rem + 2px);\n}\n/* note */\na::after { content: \" a  b \"; }\n@media (min-width: 40rem) { .a , .b { color : red ; } }\n", Css, Work.None);

        Assert.Equal("/*! licence */\n.card{gap:calc(1rem + 2px)}a::after{content:\" a  b \"}@media (min-width:40rem){.a,.b{color:red}}", r.Text);
    }

    [Fact]
    public void HtmlMinifyDropsCommentsAndKeepsPre()
    {
        const string html = "<html>\n  <body>\n    <!-- a comment -->\n    <div>\n      <p>Nothing   <b>leaves</b>.</p>\n      <pre>  kept\n    as is</pre>\n    </div>\n  </body>\n</html>\n";

        var r = WebMinifier.Html(html, new HtmlMinifyOptions { RemoveComments = true, RemoveSpaceAroundBlocks = false, Js = new JsMinifyOptions { KeepImportantComments = true }, Css = Css }, Work.None);

        // The three spaces in the p text collapse to one. Whitespace between tags either
        // disappears or shrinks to a single newline, as around the div's children.
        Assert.Equal("<html><body><div>\n<p>Nothing <b>leaves</b>.</p>\n<pre>  kept\n    as is</pre>\n</div></body></html>", r.Text);
    }
}
