namespace Anvil.Core.Format;


/// <summary>
/// Options for minifying JavaScript.
/// </summary>
public sealed record JsMinifyOptions {
    /// <summary>Whether comments marked <c>/*!</c> that mention a copyright or license are left in place.</summary>
    public bool KeepImportantComments { get; init; } = true;
}

/// <summary>
/// Options for minifying CSS.
/// </summary>
public sealed record CssMinifyOptions {
    /// <summary>Whether comments marked <c>/*!</c> that mention a copyright or license are left in place.</summary>
    public bool KeepImportantComments { get; init; } = true;
}

/// <summary>
/// Options for minifying HTML. Inline scripts and styles are minified too.
/// </summary>
public sealed record HtmlMinifyOptions {
    /// <summary>Whether HTML comments are removed. Internet Explorer's conditional comments are always kept.</summary>
    public bool RemoveComments { get; init; } = true;

    /// <summary>Whether the line breaks, indentation, and spaces left around block-level markup are removed.</summary>
    public bool RemoveSpaceAroundBlocks { get; init; }

    /// <summary>Whether inline scripts are minified.</summary>
    public bool MinifyScripts { get; init; } = true;

    /// <summary>Whether inline styles are minified.</summary>
    public bool MinifyStyles { get; init; } = true;

    /// <summary>Options used when minifying inline scripts.</summary>
    public JsMinifyOptions Js { get; init; } = new();

    /// <summary>Options used when minifying inline styles.</summary>
    public CssMinifyOptions Css { get; init; } = new();
}

/// <summary>
/// The minified web code, together with anything left as written and why.
/// </summary>
/// <param name="Text">The minified code. It behaves exactly as the original did.</param>
/// <param name="Warnings">Anything that was left as written, in plain language.</param>
public sealed record MinifyResult(string Text, IReadOnlyList<string> Warnings);

/// <summary>
/// Minifies web code by removing the layout it only has for its author: blank lines, indentation, spaces around
/// operators, pointless semicolons. Comments go too, except the license notices copies of which have to travel
/// with the code. The text it produces behaves exactly the way the text it was given did.
/// </summary>
public static class WebMinifier {
    const string NothingLeft = "Nothing was left after minifying: the text held only comments.";

    /// <summary>
    /// Minifies JavaScript. Text whose meaning cannot be told apart from a regular expression or a division is
    /// returned exactly as it was written, with a warning.
    /// </summary>
    public static MinifyResult Js(string code, JsMinifyOptions? options = null, Work? work = null)
        => Js(code, options, work, 0);

    static MinifyResult Js(string code, JsMinifyOptions? options, Work? work, int lineOffset) {
        ArgumentNullException.ThrowIfNull(code);
        options ??= new JsMinifyOptions();
        work ??= Work.None;

        work.Check();
        var warnings = new List<string>();
        var text = JsFormatter.Minify(code, options.KeepImportantComments, work, warnings, lineOffset);
        // Null means the formatter declined; the original text is returned untouched along with a
        // warning.
        if (text is null) {
            warnings.Add("This text could not be minified safely, so it was left exactly as written.");
            text = code;
        }

        // Input that was only whitespace may end up empty without a warning.
        if (text.Length == 0 && !string.IsNullOrWhiteSpace(code))
            warnings.Add(NothingLeft);

        work.Report(1.0);
        return new MinifyResult(text, warnings);
    }

    /// <summary>
    /// Minifies CSS. Text that cannot be tied to its structure is returned exactly as it was written, with a warning.
    /// </summary>
    public static MinifyResult Css(string code, CssMinifyOptions? options = null, Work? work = null)
        => Css(code, options, work, 0);

    static MinifyResult Css(string code, CssMinifyOptions? options, Work? work, int lineOffset) {
        ArgumentNullException.ThrowIfNull(code);
        options ??= new CssMinifyOptions();
        work ??= Work.None;

        work.Check();
        var warnings = new List<string>();
        var text = CssFormatter.Minify(code, options.KeepImportantComments, work, warnings, lineOffset);
        if (text.Length == 0 && !string.IsNullOrWhiteSpace(code))
            warnings.Add(NothingLeft);

        work.Report(1.0);
        return new MinifyResult(text, warnings);
    }

    /// <summary>
    /// Minifies HTML, including the inline scripts and styles in it. Anything that cannot be minified safely is
    /// returned exactly as it was written, with a warning.
    /// </summary>
    public static MinifyResult Html(string code, HtmlMinifyOptions? options = null, Work? work = null) {
        ArgumentNullException.ThrowIfNull(code);
        options ??= new HtmlMinifyOptions();
        work ??= Work.None;

        work.Check();
        var warnings = new List<string>();
        // Blank HTML returns an empty text straight away, with no warnings at all.
        if (string.IsNullOrWhiteSpace(code))
            return new MinifyResult("", warnings);

        var scriptNo = 0;
        var styleNo = 0;

        var text = HtmlFormatter.Minify(code, options.RemoveComments, options.RemoveSpaceAroundBlocks,
            (element, type, bodyStart, body) => {
                work.Check();
                var isScript = element == "script";
                // The number is taken before any skip, so warnings count every script or style
                // element in page order, including ones left alone.
                var number = isScript ? ++scriptNo : ++styleNo;
                // A blank body is returned unchanged, neither minified nor numbered in a warning.
                if (string.IsNullOrWhiteSpace(body))
                    return body;

                if (isScript ? !options.MinifyScripts || !IsJavaScriptType(type)
                             : !options.MinifyStyles || !IsCssType(type))
                    return body;

                // The body's line in the page, less one, is passed as the line offset for the
                // inner minify.
                var origin = InputException.Locate(code.AsSpan(), bodyStart).Line - 1;
                // Null work is passed so the inner call reports 1.0 on its own placeholder rather
                // than on the shared work, which would show the page finished early.
                var minified = isScript ? Js(body, options.Js, null, origin) : Css(body, options.Css, null, origin);

                var kind = isScript ? "Script" : "Style";
                foreach (var warning in minified.Warnings)
                    if (warning != NothingLeft)
                        warnings.Add($"{kind} element {number}: {warning}");

                // Nothing that is gone must have been holding a character sequence apart, or the page would stop
                // reading the inline code or the comment that surrounds it.
                var closingTag = isScript ? "</script" : "</style";
                // Comparisons ignore case, because the page reads "</SCRIPT" as a closing tag just
                // as it reads "</script".
                var safe = Count(minified.Text, closingTag) == Count(body, closingTag);
                if (isScript)
                    safe = safe
                        && Count(minified.Text, "<!--") == Count(body, "<!--")
                        && Count(minified.Text, "<script") == Count(body, "<script")
                        && (Count(body, "<script") == 0 || Count(minified.Text, "-->") == Count(body, "-->"));

                if (!safe) {
                    warnings.Add($"{kind} element {number} was left as written, because its minified form would not " +
                                 "be safe inside an HTML page.");
                    return body;
                }

                return minified.Text;
            }, work);

        // Here the input is known to be non-blank, so an empty result always warns.
        if (text.Length == 0)
            warnings.Add(NothingLeft);

        work.Report(1.0);
        return new MinifyResult(text, warnings);
    }

    /// <summary>
    /// An empty type is minified as JavaScript along with the listed types. Any other type is left
    /// as written.
    /// </summary>
    static bool IsJavaScriptType(string? type) => type is null or "" or "module" or "text/javascript" or "application/javascript"
        or "text/ecmascript" or "application/ecmascript" or "application/x-javascript" or "text/jscript"
        or "text/javascript1.5";

    // An inline style that is not plain CSS is a template awaiting something else, and must be left as it is.
    static bool IsCssType(string type) => type is null or "" or "text/css";

    /// <summary>
    /// Matches are counted without overlap and ignoring case. For example, "&lt;!--&lt;!--" holds
    /// two "&lt;!--".
    /// </summary>
    static int Count(string text, string what) {
        var n = 0;
        for (var at = text.IndexOf(what, StringComparison.OrdinalIgnoreCase); at >= 0;
             at = text.IndexOf(what, at + what.Length, StringComparison.OrdinalIgnoreCase))
            n++;

        return n;
    }
}
