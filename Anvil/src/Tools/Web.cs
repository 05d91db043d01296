/*
 * Offers HTML, CSS and JavaScript formatting and minifying as one text tool, and passes the input
 * to a formatter or minifier picked by language. The language comes from the "lang" choice or,
 * when that choice is "auto", from a guess made over the input text. The same choice also picks
 * which sample is shown. Both modes tag their result with the language as its syntax and give it a
 * label that marks a guessed language. Minify also adds the size change and any warnings the
 * minifier returns.
 */
namespace Anvil.Tools;

using System.Text.RegularExpressions;

using Anvil.Core.Format;


/// <summary>HTML, CSS and JavaScript. Format and minify, neither of which changes what the code means.</summary>
public sealed class WebTool : TextTool
{
    /// <summary>
    /// The "auto" key is never passed on as a language, because Lang swaps it for Guess's answer.
    /// </summary>
    static readonly Choice Language = new("lang", "Language", [("auto", "Work it out"), ("html", "HTML"), ("css", "CSS"), ("js", "JavaScript")]);

    const string Html = """
<!doctype html><html><head><title>Anvil</title><style>body{margin:0;font:14px/1.4 sans-serif}.card>h2{color:#1f5f9e}</style></head><body><!-- a comment --><div class="card"><h2>Offline</h2><p>Nothing <b>leaves</b> this PC.</p><pre>  kept
    as is</pre></div><script>const tools=35;document.title=`Anvil: ${tools} tools`;</script></body></html>
""";
    const string Css = """
:root{--accent:#1f5f9e;--gap:calc(1rem + 2px)}.card{display:grid;gap:var(--gap);&:hover{border-color:var(--accent)}}@media (min-width:40rem){.card,.panel{grid-template-columns:1fr 2fr}}/* a comment */a[href^="https://"]::after{content:" \2197"}
""";
    const string Js = """
class Tool{#runs=0;static from(o){return Object.assign(new Tool,o)}async run(input){this.#runs++;const{text="",...rest}=input??{};return rest?.upper?text.toUpperCase():`${text} (${this.#runs})`}}const pick=(list,n=1)=>list.filter((x,i)=>i%2===0).slice(0,n);// a comment
export default Tool;
""";

    public override string Id => "web";
    public override string Name => "HTML, CSS and JavaScript";
    public override string Category => "Code";
    public override string Glyph => "\uE774";
    public override string Summary => "Format and minify, without ever changing what the code means";
    public override string[] Keywords => ["html", "css", "javascript", "js", "beautify", "prettier", "minify", "uglify", "format", "indent"];

    /// <summary>
    /// Any key other than css or js, "auto" and "html" included, gets the HTML sample.
    /// </summary>
    static string Sample(string lang) => lang switch { "css" => Css, "js" => Js, _ => Html };

    /// <summary>Best effort when the language is left on automatic. A leading tag is HTML, CSS-looking code without JavaScript keywords is CSS, anything else is taken as JavaScript.</summary>
    static string Guess(string text)
    {
        var head = text.TrimStart();
        if (head.StartsWith('<')) return "html";
        // Only the first 4000 characters are scanned, which keeps the regex cost bounded on large
        // input.
        var window = head.Length > 4000 ? head[..4000] : head;
        // The lookahead on var stops CSS calls such as var(--gap) from counting as JavaScript, and
        // a bare => or === counts even without keywords.
        var js = Regex.IsMatch(window, @"\b(function|const|let|var(?!\s*\()|return|import|export|class|=>|async|await)\b|=>|===");
        var css = Regex.IsMatch(window, @"(^|[}\s])[.#@:\[\w-][^{};]*\{[^{}]*:[^{}]*[;}]|^\s*[\w-]+\s*:\s*[^;{}]+;", RegexOptions.Multiline);
        // JavaScript wins ties and is also the fallback. For example, ".card{display:grid}"
        // matches only the CSS pattern and gives "css", while text that matches neither pattern,
        // or both, gives "js".
        return css && !js ? "css" : "js";
    }

    /// <summary>
    /// Guess runs again on every call while the choice is "auto", so edited input can change the
    /// detected language.
    /// </summary>
    static string Lang(Args a) => a.Choice("lang") == "auto" ? Guess(a.Text) : a.Choice("lang");
    static string Label(string lang, bool guessed) => (lang switch { "css" => "CSS", "js" => "JavaScript", _ => "HTML" }) + (guessed ? " (worked out)" : "");

    protected override Spec Build() => new()
    {
        Sample = Html,
        SampleFor = option => Sample(option("lang")),
        Options = [Language],
        Notice = "These lay code out or squeeze it without reading it as a program: comments and white space change, nothing is renamed or rewritten. They do not report syntax errors. TypeScript, JSX, SCSS and Less are not handled.",
        Modes =
        [
            new()
            {
                Id = "format", Label = "Format", Reverse = "minify",
                Options = [
                    new Choice("indent", "Indent", JsonTool.Indents),
                    new Flag("reindent", "HTML: only re-indent, keep every line break as it is", false),
                ],
                Run = a =>
                {
                    var lang = Lang(a);
                    // Any indent choice other than "4" gives a size of 2. With "tab" the size
                    // stays 2 and UseTabs is set, so the formatter receives both values.
                    var indent = a.Choice("indent") == "4" ? 4 : 2;
                    var tabs = a.Choice("indent") == "tab";
                    var output = lang switch
                    {
                        "css" => CssFormatter.Format(a.Text, new CssFormatOptions { IndentSize = indent, UseTabs = tabs }, a.Work),
                        "js" => JsFormatter.Format(a.Text, new JsFormatOptions { IndentSize = indent, UseTabs = tabs }, a.Work),
                        _ => HtmlFormatter.Format(a.Text, new HtmlFormatOptions { IndentSize = indent, UseTabs = tabs, ReindentOnly = a.Flag("reindent") }, a.Work),
                    };
                    // The label is marked as worked out only when the user left the choice on
                    // "auto", not when the guess happens to agree.
                    var result = new Result { Text = output, Syntax = lang, Info = Label(lang, a.Choice("lang") == "auto") };
                    // The warning is added only when HTML is fully laid out, since re-indent-only
                    // mode keeps the original line breaks.
                    if (lang == "html" && !a.Flag("reindent"))
                        result.Note("HTML is laid out on the assumption that block elements (div, p, li, td ...) are shown as blocks. If the page's style sheet makes them inline, added line breaks can show as spaces: tick \"only re-indent\" to be certain nothing visible changes.");
                    return result;
                },
            },
            new()
            {
                Id = "minify", Label = "Minify", Reverse = "format",
                Options = [
                    new Flag("keep", "Keep /*! licence comments", true),
                    new Flag("htmlcomments", "HTML: remove comments", true),
                    new Flag("bold", "HTML: also remove spaces around block tags", false),
                ],
                Run = a =>
                {
                    var lang = Lang(a);
                    // Both option sets are built for every language because the HTML branch takes
                    // them as well, so the one keep flag reaches all three minifiers.
                    var js = new JsMinifyOptions { KeepImportantComments = a.Flag("keep") };
                    var css = new CssMinifyOptions { KeepImportantComments = a.Flag("keep") };
                    var r = lang switch
                    {
                        "css" => WebMinifier.Css(a.Text, css, a.Work),
                        "js" => WebMinifier.Js(a.Text, js, a.Work),
                        _ => WebMinifier.Html(a.Text, new HtmlMinifyOptions { RemoveComments = a.Flag("htmlcomments"), RemoveSpaceAroundBlocks = a.Flag("bold"), Js = js, Css = css }, a.Work),
                    };
                    var before = a.Text.Length;
                    var after = r.Text.Length;
                    // Lengths are counted in UTF-16 characters. The ratio is left out for empty
                    // input so there is no division by zero, and shrinking 1000 characters to 640
                    // shows about 64 percent, with the spacing of the percent sign set by the
                    // current culture.
                    return new Result { Text = r.Text, Syntax = lang, Info = $"{Label(lang, a.Choice("lang") == "auto")}: {before:N0} to {after:N0} characters" + (before > 0 ? $" ({(double)after / before:P0})" : "") + ", comments and white space only" }.Note(r.Warnings);
                },
            },
        ]
    };
}
