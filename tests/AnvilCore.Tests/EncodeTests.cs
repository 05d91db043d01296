/*
 * Checks the codecs: Base64 in standard and URL alphabets with content detection, URL parsing,
 * building and percent coding, hex with separators and prefixes, Unicode escape styles and
 * quoted-string literals per language. Decoders must throw InputException with the 1-based
 * position of the first bad character.
 */
using System.Text;
using Anvil.Core.Encode;

namespace Anvil.Core.Tests;

public class EncodeTests
{
    [Fact]
    public void Base64EncodesInBothAlphabets()
    {
        byte[] data = [0xFB, 0xFF, 0xFE, 0x01];

        // The bytes FB FF FE map to "+//+" in the standard alphabet and "-__-" in the URL
        // alphabet; the first options pad with "==", the second leave padding off.
        Assert.Equal("+//+AQ==", Base64Codec.Encode(data, new Base64Options(false, true, false)));
        Assert.Equal("-__-AQ", Base64Codec.Encode(data, new Base64Options(true, false, false)));
    }

    [Fact]
    public void Base64DecodesEitherAlphabetAndSaysWhereItBreaks()
    {
        Assert.Equal("Hello, Anvil! 🔨", Encoding.UTF8.GetString(Base64Codec.Decode("SGVsbG8sIEFudmlsISDwn5So")));
        // Decode accepts the URL alphabet and missing padding, giving the same bytes as the padded
        // standard form.
        Assert.Equal(Base64Codec.Decode("+//+AQ=="), Base64Codec.Decode("-__-AQ"));
        var e = Assert.Throws<InputException>(() => Base64Codec.Decode("SGV$bG8"));
        Assert.Equal((1, 4), (e.Line, e.Column));
    }

    [Fact]
    public void Base64DetectsContentAndWritesDataUri()
    {
        var png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg==");

        var kind = Base64Codec.Detect(png);
        Assert.Equal((ContentKind.Image, "image/png", "png", "PNG image"), (kind.Kind, kind.MediaType, kind.Extension, kind.Name));
        // Bytes with no known signature fall back to text with a .txt extension.
        Assert.Equal(("text", "txt"), (Base64Codec.Detect("plain"u8.ToArray()).Name, Base64Codec.Detect("plain"u8.ToArray()).Extension));
        // These eight bytes are detected as GIF, and the media type found is what goes into the
        // data URI.
        Assert.Equal("data:image/gif;base64,R0lGODlhAAA=", Base64Codec.ToDataUri([0x47, 0x49, 0x46, 0x38, 0x39, 0x61, 0, 0]));
    }

    [Fact]
    public void UrlParseAndBuild()
    {
        var parts = UrlCodec.Parse("https://user@example.invalid:8443/search/caf%C3%A9?q=offline+tools&lang=en&lang=fr&debug#results");

        Assert.Equal(("https", "user", "example.invalid", 8443, "/search/café", "results"), (parts.Scheme, parts.UserInfo, parts.Host, parts.Port, parts.DecodedPath, parts.Fragment));
        // The query keeps its pairs in order, with the repeated "lang" kept twice and "debug",
        // which has no "=", given a null value.
        Assert.Equal([new("q", "offline tools"), new("lang", "en"), new("lang", "fr"), new QueryPair("debug", null!)], parts.Query);
        // Build re-encodes the parts: the path keeps its UTF-8 percent escapes, the space read
        // from "+" comes back as %20, and "debug" is written without "=".
        Assert.Equal("https://user@example.invalid:8443/search/caf%C3%A9?q=offline%20tools&lang=en&lang=fr&debug#results", UrlCodec.Build(parts));
    }

    [Fact]
    public void UrlDecodeWithAndWithoutPlus()
    {
        const string text = "caf%C3%A9%20%26%20cr%C3%A8me+br%C3%BBl%C3%A9e";

        Assert.Equal("café & crème+brûlée", UrlCodec.Decode(text, UrlForm.Component, false));
        // The last argument decides whether "+" means a space; without it "+" stays as it is.
        Assert.Equal("café & crème brûlée", UrlCodec.Decode(text, UrlForm.Component, true));
        var e = Assert.Throws<InputException>(() => UrlCodec.Decode("%E9%ZZ", UrlForm.Component, false));
        // Column 4 is where "%ZZ", the escape that is not hex, begins.
        Assert.Equal(4, e.Column);
    }

    [Fact]
    public void UrlEncodeComponentOrWholeAddress()
    {
        // As a component, "/" and "?" are escaped too, and the flag turns a space into "+" instead
        // of %20.
        Assert.Equal("caf%C3%A9%20%26%20cr%C3%A8me%2Fx%3F", UrlCodec.Encode("café & crème/x?", UrlForm.Component, false));
        Assert.Equal("a+b", UrlCodec.Encode("a b", UrlForm.Component, true));
        // As a whole URL the separators ":", "/", "?", "=", "&" and "#" are left alone and only
        // the spaces and the "é" are escaped.
        Assert.Equal("https://ex.com/a%20b/caf%C3%A9?q=a%20b&x=1#f", UrlCodec.Encode("https://ex.com/a b/café?q=a b&x=1#f", UrlForm.WholeUrl, false));
    }

    [Fact]
    public void HexEncodesAndDecodesAnySeparator()
    {
        var data = Encoding.UTF8.GetBytes("Hi é");

        // The first options give lower case split by spaces, the second give "0x", colons and
        // upper case.
        Assert.Equal("48 69 20 c3 a9", HexCodec.Encode(data, new HexOptions(false, HexSeparator.Space, false)));
        Assert.Equal("0x48:0x69:0x20:0xC3:0xA9", HexCodec.Encode(data, new HexOptions(true, HexSeparator.Colon, true)));
        Assert.Equal(data, HexCodec.Decode("0x48:0x69:0x20:0xC3:0xA9"));
        // In "48 6g" the bad digit "g" is the fifth character, hence column 5.
        Assert.Equal(5, Assert.Throws<InputException>(() => HexCodec.Decode("48 6g")).Column);
    }

    [Fact]
    public void UnicodeEscapeEachStyleAndBack()
    {
        // The four-digit style writes the hammer, which lies above U+FFFF, as a surrogate pair;
        // the braces, U+ and HTML styles write its code point whole.
        Assert.Equal(@"Na\u00EFve \u65E5 \uD83D\uDD28", UnicodeEscapes.Escape("Naïve 日 🔨", UnicodeEscapeStyle.BackslashU4, false, upperCase: true));
        Assert.Equal(@"\u{e9}\u{1f528}", UnicodeEscapes.Escape("é🔨", UnicodeEscapeStyle.BackslashUBraces, false, upperCase: false));
        Assert.Equal("U+00E9 U+1F528", UnicodeEscapes.Escape("é🔨", UnicodeEscapeStyle.UPlus, false, upperCase: true));
        Assert.Equal("&#xE9;&#x1F528;", UnicodeEscapes.Escape("é🔨", UnicodeEscapeStyle.HtmlHex, false, upperCase: true));
        // With that flag set, even the plain "a" is escaped.
        Assert.Equal(@"\U00000061\U0001F528", UnicodeEscapes.Escape("a🔨", UnicodeEscapeStyle.BackslashU8, true, upperCase: true));
        // Unescape reads all the styles mixed in one string and joins the surrogate pair back into
        // one character.
        Assert.Equal("Naïve 日本 🔨 🔨 🔨", UnicodeEscapes.Unescape(@"Na\u00EFve \u{65E5}\u{672C} \uD83D\uDD28 U+1F528 &#x1F528;"));
    }

    [Theory]
    [InlineData(QuoteLanguage.JavaScript, "\"It's \\\"q\\\" C:\\\\t\\nx\"")]
    [InlineData(QuoteLanguage.Sql, "'It''s \"q\" C:\\t\nx'")]
    [InlineData(QuoteLanguage.Bash, "'It'\\''s \"q\" C:\\t\nx'")]
    public void QuotedStringsEscapeAndUnescape(QuoteLanguage language, string literal)
    {
        // The text holds an apostrophe, double quotes, a backslash before "t" and a line break:
        // JavaScript escapes the quotes, backslash and line break, SQL only doubles the
        // apostrophe, and Bash closes the single quotes around an escaped apostrophe.
        const string text = "It's \"q\" C:\\t\nx";

        Assert.Equal(literal, QuotedStrings.Escape(text, language));
        Assert.Equal(text, QuotedStrings.Unescape(literal, language));
    }

    [Fact]
    public void UnclosedLiteralIsRefused()
    {
        Assert.Throws<InputException>(() => QuotedStrings.Unescape("\"abc", QuoteLanguage.CSharp));
    }
}
