using Anvil.Core.Detect;

namespace Anvil.Core.Tests;

public class SmartPasteTests
{
    private static Candidate? Top(string text) => SmartPaste.Detect(text).Top;

    [Theory]
    [InlineData("eyJhbGciOiJIUzI1NiIsInR5cCI6IkpXVCJ9.eyJzdWIiOiIxMjM0NTY3ODkwIiwibmFtZSI6IkpvaG4gRG9lIiwiaWF0IjoxNTE2MjM5MDIyfQ.SflKxwRJSMeKKF2QT4fwpMeJf36POk6yJV_adQssw5c", PasteKind.Jwt, "jwt")]
    [InlineData("iVBORw0KGgoAAAANSUhEUg==", PasteKind.Base64, "base64")]
    [InlineData("SGVsbG8sIHdvcmxkISBUaGlzIGlzIHRleHQu", PasteKind.Base64, "base64")]
    [InlineData("SELECT id, name FROM users WHERE id = 1;", PasteKind.Sql, "sql")]
    [InlineData("name: anvil\nversion: 2\nitems:\n  - a\n  - b\n", PasteKind.Yaml, "convert")]
    [InlineData("title = \"Anvil\"\n\n[server]\nhost = \"localhost\"\nport = 8080\n", PasteKind.Toml, "convert")]
    [InlineData("name,age,city\nAlice,30,Paris\nBob,25,Rome\n", PasteKind.Csv, "convert")]
    [InlineData("{\"a\": 1, \"b\": [1, 2]}", PasteKind.Json, "json")]
    [InlineData("https://example.org/path?q=1", PasteKind.Url, "url")]
    [InlineData("550e8400-e29b-41d4-a716-446655440000", PasteKind.Uuid, "uuid")]
    public void OffersTheRightToolFirst(string text, PasteKind kind, string tool)
    {
        var top = Top(text)!;

        Assert.Equal((kind, tool), (top.Kind, top.ToolId));
        Assert.True(top.Confidence >= 0.85, top.Label);
    }

    [Fact]
    public void ProseIsNothingConfident()
    {
        var detection = SmartPaste.Detect("The quick brown fox jumps over the lazy dog. It was a sunny day,\nand nobody minded the wait, or the rain.");

        Assert.All(detection.Candidates, c => Assert.True(c.Confidence < 0.5, c.Label));
    }

    [Fact]
    public void JwtLabelNamesOnlyTheAlgorithmAndWeighsThePayload()
    {
        Assert.Equal("JSON Web Token (unsigned)", Top("eyJhbGciOiJub25lIn0.eyJzdWIiOiJ4In0.")!.Label);
        // A payload that is not JSON is signed data, not a token's claims.
        Assert.Equal(0.7, Top("eyJhbGciOiJIUzI1NiJ9.aGVsbG8.abc")!.Confidence);
    }

    [Theory]
    [InlineData("SGVsbG8=")]                // padded: decodes to text
    [InlineData("SGVsbG8sIHdyYXBw\nZWQgd29ybGQgb2Yg\ncGxhaW4gdGV4dCE=")] // wrapped at one width
    public void Base64AcceptsPaddedAndWrapped(string text) => Assert.Equal(PasteKind.Base64, Top(text)!.Kind);

    [Theory]
    [InlineData("SGVsbG8+d29y_bGQ")]        // both alphabets mixed
    [InlineData("SGVsbG8gd")]               // one character over a group of four
    [InlineData("U0dWc2JHOD0K\nU0dW\nc2JHOD0=")] // lines of different widths
    public void Base64RefusesWhatNoEncoderWrites(string text) =>
        Assert.DoesNotContain(SmartPaste.Detect(text).Candidates, c => c.Kind == PasteKind.Base64);

    [Fact]
    public void SqlWantsItsCompanionWordAndNoFullStop()
    {
        Assert.Equal(0.6, Top("select * from t")!.Confidence);
        Assert.Null(Top("Select the file from the menu."));
        Assert.Null(Top("UPDATE the list"));
    }

    [Fact]
    public void LineFormatsTellIniFromTomlAndRefuseTabbedYaml()
    {
        var ini = Top("[main]\nname = John\npath = C:\\x\n")!;
        Assert.Equal((PasteKind.Toml, 0.6), (ini.Kind, ini.Confidence));
        Assert.Null(Top("a: 1\n\tb: 2\n"));
        Assert.Equal("Tab-separated values with a header row", Top("a\tb\n1\t2\n3\t4")!.Label);
        Assert.Null(Top("a,b\n1,2,3\n4,5"));
    }
}
