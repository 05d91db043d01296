/*
 * Checks the JavaScript formatter's layout for each indent choice and the minifier's handling of
 * comments, strings, template literals, regex literals and the line breaks that automatic
 * semicolon insertion depends on, including scripts inside HTML.
 */
using Anvil.Core.Format;

namespace Anvil.Core.Tests;

public class JsFormatterTests
{
    // The web tool's JavaScript sample.
    const string Sample = """
class Tool{#runs=0;static from(o){return Object.assign(new Tool,o)}async run(input){this.#runs++;const{text="",...rest}=input??{};return rest?.upper?text.toUpperCase():`${text} (${this.#runs})`}}const pick=(list,n=1)=>list.filter((x,i)=>i%2===0).slice(0,n);// a comment
export default Tool;
""";

    static readonly JsMinifyOptions Keep = new() { KeepImportantComments = true };

    [Theory]
    [InlineData("2", "  ")]
    [InlineData("4", "    ")]
    [InlineData("tab", "\t")]
    public void FormatLaysTheSampleOutByIndentChoice(string choice, string unit)
    {
        var output = JsFormatter.Format(Sample, new JsFormatOptions { IndentSize = choice == "4" ? 4 : 2, UseTabs = choice == "tab" }, Work.None);

        // Each "~" stands for one indent unit and is replaced with the unit under test; the
        // trailing comment stays on its statement's line.
        var expected = """
class Tool {
~#runs = 0;
~static from(o) {
~~return Object.assign(new Tool, o)
~}
~async run(input) {
~~this.#runs++;
~~const { text = "", ...rest } = input ?? {};
~~return rest?.upper ? text.toUpperCase() : `${text} (${this.#runs})`
~}
}
const pick = (list, n = 1) => list.filter((x, i) => i % 2 === 0).slice(0, n); // a comment
export default Tool;
""";
        Assert.Equal(expected.Replace("~", unit), output);
    }

    [Fact]
    public void MinifyDropsCommentsAndSpaceOnly()
    {
        var result = WebMinifier.Js(Sample, Keep, Work.None);

        // The sample has no spare space, so minifying only drops the line comment and its line
        // break.
        Assert.Equal(Sample.Replace("// a comment\n", ""), result.Text);
        Assert.Empty(result.Warnings);
    }

    [Fact]
    public void MinifiesTheScriptInsideAnHtmlPage()
    {
        var page = "<p>Hi</p><script>\n  const tools = 35; // count\n  document.title = `Anvil: ${tools} tools`;\n</script>";

        var result = WebMinifier.Html(page, new HtmlMinifyOptions { RemoveComments = true, RemoveSpaceAroundBlocks = false, Js = Keep, Css = new() }, Work.None);

        // The line comment goes and the template literal keeps its spaces.
        Assert.Equal("<p>Hi</p><script>const tools=35;document.title=`Anvil: ${tools} tools`;</script>", result.Text);
    }

    [Fact]
    public void StringsAndTemplatesAreKeptWhole()
    {
        var code = """x = "a  //  b" + 'it\'s /* c */' + `t ${ f(`u ${ "}" }`, '`') } v`""";

        // Spaces and comment-like text inside strings, nested templates, and "}" or "`" in quoted
        // strings inside ${} are all kept; only the spaces between tokens go.
        Assert.Equal("""x="a  //  b"+'it\'s /* c */'+`t ${ f(`u ${ "}" }`, '`') } v`""", WebMinifier.Js(code).Text);
    }

    /// <summary>
    /// A slash after a name, a number or an expression's closing parenthesis means division; after
    /// the ")" closing an if condition it starts a regex, whose inner spaces are kept.
    /// </summary>
    [Theory]
    [InlineData("x = a / b / c", "x=a/b/c")]
    [InlineData("""s.replace(/ [/"] +\//g, "")""", """s.replace(/ [/"] +\//g,"")""")]
    [InlineData("if (ok) / x /.test(s)", "if(ok)/ x /.test(s)")]
    [InlineData("y = (a) / 2 / (b)", "y=(a)/2/(b)")]
    public void SlashIsRegexOrDivisionByTheTokenBefore(string code, string expected)
    {
        Assert.Equal(expected, WebMinifier.Js(code).Text);
    }

    /// <summary>
    /// A line break before "(", "[" or "++", or after return, would change the meaning if removed,
    /// so it stays; the other line breaks go.
    /// </summary>
    [Theory]
    [InlineData("let a = b\n(c || d).run()", "let a=b\n(c||d).run()")]
    [InlineData("a = b\n[1, 2].map(f)", "a=b\n[1,2].map(f)")]
    [InlineData("a = b\n++c", "a=b\n++c")]
    [InlineData("return\nx", "return\nx")]
    [InlineData("a = 1;\n\nb = {\n  c: 2\n}", "a=1;b={c:2}")]
    public void LineBreaksStayWhereSemicolonInsertionNeedsThem(string code, string expected)
    {
        Assert.Equal(expected, WebMinifier.Js(code).Text);
    }

    [Fact]
    public void FormatKeepsTheLineBreakBeforeAParenthesis()
    {
        // The formatter keeps that break too, so b is not called as a function.
        Assert.Equal("let a = b\n(c || d).run()", JsFormatter.Format("let a=b\n(c||d).run()", new JsFormatOptions(), Work.None));
    }

    [Theory]
    [InlineData(true, "/*! (c) me */\nvar a=1;")]
    [InlineData(false, "var a=1;")]
    public void ImportantCommentsStayWhenAsked(bool keep, string expected)
    {
        var code = "/*! (c) me */\nvar a = 1; /* gone */";

        Assert.Equal(expected, WebMinifier.Js(code, new JsMinifyOptions { KeepImportantComments = keep }).Text);
    }

    [Fact]
    public void UnclosedRegexIsLeftAsWrittenWithAWarning()
    {
        var result = WebMinifier.Js("if (a) /b\nc()");

        // Finding no end to the regex on its line, the minifier leaves the whole text as written
        // and warns about the line where it starts.
        Assert.Equal("if (a) /b\nc()", result.Text);
        Assert.Contains(result.Warnings, w => w.Contains("regular expression that starts on line 1"));
    }
}
