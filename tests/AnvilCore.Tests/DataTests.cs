/*
 * Round-trips sample documents between JSON, YAML, XML, TOML and CSV through Converter.Convert
 * with the convert tool's starting options, and checks the exact text each way, down to line
 * endings and indentation. XML formatting, minifying, shape reporting and XPath are checked
 * through Xml directly. Bad input must throw InputException carrying the 1-based line and column
 * of the fault.
 */
using Anvil.Core.Data;

namespace Anvil.Core.Tests;

public class DataTests
{
    // The convert tool's options as it starts: two spaces, comma found when reading, header row, types guessed.
    static readonly ConvertOptions Tool = new() { Indent = JsonIndent.Two, CsvDelimiter = CsvDelimiter.Auto, CsvHeader = true, CsvGuessTypes = true };

    /// <summary>
    /// Every conversion here shares the Tool options and Work.None, so the expected texts depend on
    /// the two-space indent and on CSV type guessing.
    /// </summary>
    static ConvertResult Convert(string text, DataFormat from, DataFormat to) => Converter.Convert(text, from, to, Tool, Work.None);

    [Fact]
    public void JsonToYamlAndBack()
    {
        var yaml = Convert("""{"name":"Anvil","tags":["a","b"],"n":2,"on":true}""", DataFormat.Json, DataFormat.Yaml);

        // "n" and "on" are quoted: YAML 1.1 readers take them for booleans.
        Assert.Equal("name: Anvil\ntags:\n  - a\n  - b\n\"n\": 2\n\"on\": true\n", yaml.Text);
        // Reading the YAML back gives the original values again, with the number and the boolean
        // keeping their types.
        Assert.Equal("{\n  \"name\": \"Anvil\",\n  \"tags\": [\n    \"a\",\n    \"b\"\n  ],\n  \"n\": 2,\n  \"on\": true\n}", Convert(yaml.Text, DataFormat.Yaml, DataFormat.Json).Text);
    }

    [Fact]
    public void JsonToXmlAndBack()
    {
        // The "@id" key becomes an attribute of book rather than a child element.
        var xml = Convert("""{"book":{"@id":"b1","title":"Forge","price":12.5}}""", DataFormat.Json, DataFormat.Xml);

        Assert.Equal("<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<book id=\"b1\">\n  <title>Forge</title>\n  <price>12.5</price>\n</book>", xml.Text);
        var json = Convert(xml.Text, DataFormat.Xml, DataFormat.Json);
        // XML carries no types, so the number 12.5 returns as the string "12.5", while the
        // attribute returns under its "@id" key.
        Assert.Equal("{\n  \"book\": {\n    \"@id\": \"b1\",\n    \"title\": \"Forge\",\n    \"price\": \"12.5\"\n  }\n}", json.Text);
        Assert.Single(json.Warnings);
    }

    [Fact]
    public void JsonToTomlAndBack()
    {
        var toml = Convert("""{"title":"Anvil","owner":{"name":"Ann","age":40}}""", DataFormat.Json, DataFormat.Toml);

        // The nested object becomes an [owner] table, written after the top-level keys and a blank
        // line.
        Assert.Equal("title = \"Anvil\"\n\n[owner]\nname = \"Ann\"\nage = 40\n", toml.Text);
        Assert.Equal("{\n  \"title\": \"Anvil\",\n  \"owner\": {\n    \"name\": \"Ann\",\n    \"age\": 40\n  }\n}", Convert(toml.Text, DataFormat.Toml, DataFormat.Json).Text);
    }

    [Fact]
    public void CsvToJsonAndBack()
    {
        var json = Convert("name,age,member\nAnn,40,true\nBo,007,false\n", DataFormat.Csv, DataFormat.Json);

        // 007 is not a JSON number, so it stays text.
        Assert.Equal("[\n  {\n    \"name\": \"Ann\",\n    \"age\": 40,\n    \"member\": true\n  },\n  {\n    \"name\": \"Bo\",\n    \"age\": \"007\",\n    \"member\": false\n  }\n]", json.Text);
        // Writing back gives \r\n row endings where the input had \n, and the guessed numbers and
        // booleans print as they were read.
        Assert.Equal("name,age,member\r\nAnn,40,true\r\nBo,007,false\r\n", Convert(json.Text, DataFormat.Json, DataFormat.Csv).Text);
    }

    [Fact]
    public void CsvKeepsQuotedDelimitersQuotesAndLineBreaks()
    {
        // Auto detection picks the semicolon from the header; the second cell is quoted, with
        // doubled quotes and a line break inside it.
        var json = Convert("a;b\n\"x;y\";\"say \"\"hi\"\"\nthere\"\n", DataFormat.Csv, DataFormat.Json);

        Assert.Equal("[\n  {\n    \"a\": \"x;y\",\n    \"b\": \"say \\\"hi\\\"\\nthere\"\n  }\n]", json.Text);
        // Written out with a comma, "x;y" needs no quotes, while the cell holding quotes and a
        // line break is quoted with its quotes doubled.
        Assert.Equal("a,b\r\nx;y,\"say \"\"hi\"\"\nthere\"\r\n", Convert(json.Text, DataFormat.Json, DataFormat.Csv).Text);
    }

    [Fact]
    public void CsvKeepsARowWhoseOnlyCellIsEmpty()
    {
        // The empty object {} has no "a" key, yet it still gets a row.
        var csv = Convert("""[{"a":1},{},{"a":2}]""", DataFormat.Json, DataFormat.Csv);

        // That row is written as "" so it is not a blank line; reading it back gives "a" as an
        // empty string rather than a missing key.
        Assert.Equal("a\r\n1\r\n\"\"\r\n2\r\n", csv.Text);
        Assert.Equal("[\n  {\n    \"a\": 1\n  },\n  {\n    \"a\": \"\"\n  },\n  {\n    \"a\": 2\n  }\n]", Convert(csv.Text, DataFormat.Csv, DataFormat.Json).Text);
    }

    [Fact]
    public void XmlFormatAndMinify()
    {
        const string xml = "<?xml version=\"1.0\"?><list><item id=\"1\">a</item><!-- c --><item/></list>";

        var f = Xml.Format(xml, JsonIndent.Two, Work.None);
        Assert.Equal("<?xml version=\"1.0\"?>\n<list>\n  <item id=\"1\">a</item>\n  <!-- c -->\n  <item/>\n</list>", f.Text);
        Assert.Equal("list", f.Report.RootName);
        // Minify with true drops the comment that Format kept and puts the whole document on one
        // line.
        Assert.Equal("<?xml version=\"1.0\"?><list><item id=\"1\">a</item><item/></list>", Xml.Minify(f.Text, true, Work.None).Text);
    }

    [Fact]
    public void XmlValidateReportsShape()
    {
        var r = Xml.Validate("<a><b><c/></b><b/></a>", Work.None);

        // Four elements (a, two b and one c) and depth 3 along a, b, c.
        Assert.Equal(("a", 4L, 3), (r.RootName, r.Elements, r.Depth));
    }

    [Fact]
    public void XPathFindsMatches()
    {
        const string xml = "<catalog><book lang=\"en\"><title>Forge</title></book><book lang=\"fr\"><title>Hors</title></book></catalog>";

        var r = Xml.XPath(xml, "//book[@lang='en']/title", 10000, Work.None);

        Assert.Equal(1, r.Count);
        // Only the English book passes the predicate, and each item carries both the node's text
        // and its outer XML.
        Assert.Equal("Forge", r.Items[0].Text);
        Assert.Equal("<title>Forge</title>", r.Items[0].OuterXml);
    }

    /// <summary>
    /// Columns are 1-based and point at the offending token: column 8 is the "c" of the mismatched
    /// XML end tag, column 4 the unclosed YAML "[", column 5 the second TOML "=".
    /// </summary>
    [Theory]
    [InlineData(DataFormat.Xml, "<a>\n  <b></c>\n</a>", 2, 8)]
    [InlineData(DataFormat.Yaml, "a: 1\nb: [2\nc: 3\n", 2, 4)]
    [InlineData(DataFormat.Toml, "a = 1\nb = = 2\n", 2, 5)]
    public void BadInputReportsLineAndColumn(DataFormat format, string text, int line, int column)
    {
        var e = Assert.Throws<InputException>(() => Convert(text, format, DataFormat.Json));

        Assert.Equal((line, column), (e.Line, e.Column));
    }
}
