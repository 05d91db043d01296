using Anvil.Core.Data;

namespace Anvil.Core.Tests;

public class JsonTests
{
    [Fact]
    public void FormatIndentsAndKeepsNumbersAsWritten()
    {
        var output = Json.Format("""{"a":[1.50,true],"b":{}}""", JsonIndent.Two, false, Work.None);

        Assert.Equal("{\n  \"a\": [\n    1.50,\n    true\n  ],\n  \"b\": {}\n}", output.Text);
        Assert.Equal(JsonKind.Object, output.Report.RootKind);
    }

    [Fact]
    public void MinifyDropsWhiteSpace()
    {
        var output = Json.Minify("{ \"a\" : [ 1 , \"x y\" ] }", false, Work.None);

        Assert.Equal("""{"a":[1,"x y"]}""", output.Text);
    }

    [Fact]
    public void ValidateCountsValuesDepthAndDuplicates()
    {
        var r = Json.Validate("""{"a":{"b":[1,2]},"a":3}""", false, Work.None);

        Assert.Equal(JsonKind.Object, r.RootKind);
        Assert.Equal(6, r.ValueCount);
        Assert.Equal(3, r.Depth);
        Assert.Equal(1, r.DuplicateKeys);
    }

    [Fact]
    public void LenientAcceptsCommentsAndTrailingCommasStrictDoesNot()
    {
        const string text = "{\"a\":1, // note\n\"b\":[2,],}";

        Assert.Equal("""{"a":1,"b":[2]}""", Json.Minify(text, true, Work.None).Text);
        Assert.Throws<InputException>(() => Json.Minify(text, false, Work.None));
    }

    [Fact]
    public void SortKeysOrdersEveryLevel()
    {
        var output = Json.SortKeys("""{"b":{"z":1,"a":2},"a":[{"d":1,"c":2}]}""", JsonIndent.Four, false, Work.None);

        Assert.Equal("{\n    \"a\": [\n        {\n            \"c\": 2,\n            \"d\": 1\n        }\n    ],\n    \"b\": {\n        \"a\": 2,\n        \"z\": 1\n    }\n}", output.Text);
    }

    [Fact]
    public void EscapeAndUnescapeRoundTrip()
    {
        const string text = "He said \"hi\"\tand left.\nNew line, café.";

        Assert.Equal("\"He said \\\"hi\\\"\\tand left.\\nNew line, café.\"", Json.Escape(text, true, false));
        Assert.Equal("He said \\\"hi\\\"\\tand left.\\nNew line, caf\\u00e9.", Json.Escape(text, false, true));
        Assert.Equal(text, Json.Unescape("\"He said \\\"hi\\\"\\tand left.\\nNew line, caf\\u00e9.\""));
    }

    [Fact]
    public void BadJsonReportsLineAndColumn()
    {
        var e = Assert.Throws<InputException>(() => Json.Format("{\n  \"a\": 1,\n  \"b\" 2\n}", JsonIndent.Two, false, Work.None));

        Assert.Equal(3, e.Line);
        Assert.Equal(7, e.Column);
    }

    [Fact]
    public void TreeSearchFindsNamesAndValuesAndOpensTheirBranch()
    {
        using var tree = JsonTree.Parse("""{"store":{"name":"Anvil","book":[{"title":"Forge","tags":["craft","metal"]},{"title":"Offline"}]}}""", false, Work.None);

        var store = Assert.Single(tree.Root.Children);
        Assert.Equal(["$['store']['name']", "$['store']['book']"], store.GetChildren(0, 10).Select(c => c.Path));
        Assert.Equal(("2 items", 2), (store.Children[1].Preview, store.Children[1].ChildCount));

        var titles = tree.Search("TITLE", false, 1000, Work.None);
        Assert.Equal(["$['store']['book'][0]['title']", "$['store']['book'][1]['title']"], titles.Hits.Select(h => h.Path));
        Assert.True(titles.Hits[0].MatchKey);
        var metal = Assert.Single(tree.Search("metal", false, 1000, Work.None).Hits);
        Assert.Equal("metal", tree.NodeAt(metal.Route).Value);
        Assert.Empty(tree.Search("METAL", true, 1000, Work.None).Hits);
        Assert.True(tree.Search("e", false, 2, Work.None).Truncated);
    }
}
