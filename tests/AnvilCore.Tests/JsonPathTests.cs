using Anvil.Core.Data;

namespace Anvil.Core.Tests;

public class JsonPathTests
{
    private const string Store = """
        { "store": {
            "book": [
              { "author": "Nigel Rees", "title": "Sayings of the Century", "price": 8.95 },
              { "author": "Evelyn Waugh", "title": "Sword of Honour", "price": 12.99 },
              { "author": "Herman Melville", "title": "Moby Dick", "isbn": "0-553-21311-3", "price": 8.99 },
              { "author": "J. R. R. Tolkien", "title": "The Lord of the Rings", "isbn": "0-395-19395-8", "price": 22.99 }
            ],
            "bicycle": { "color": "red", "price": 399 } } }
        """;

    /// <summary>The paths of the matches, one line each.</summary>
    private static string Paths(string json, string path) => string.Join("\n", JsonPath.Query(json, path).Matches.Select(m => m.Path));

    [Fact]
    public void QueryGivesValuesAsArrayAndEachMatchItsPath()
    {
        var r = JsonPath.Query(Store, "$.store.book[*].author", JsonIndent.Two, false, 10000, Work.None);

        Assert.Equal("[\n  \"Nigel Rees\",\n  \"Evelyn Waugh\",\n  \"Herman Melville\",\n  \"J. R. R. Tolkien\"\n]", r.Text);
        Assert.Equal(4, r.Count);
        Assert.False(r.Truncated);
        Assert.Equal(new JsonPathMatch("$['store']['book'][3]['author']", "\"J. R. R. Tolkien\""), r.Matches[3]);
        Assert.Equal("$['store']['book'][0]['price']\n$['store']['book'][1]['price']\n$['store']['book'][2]['price']\n$['store']['book'][3]['price']\n$['store']['bicycle']['price']", Paths(Store, "$..price"));
        Assert.Equal("$['it\\'s']", Paths("""{"it's": 1}""", "$[\"it's\"]"));
    }

    [Theory]
    [InlineData("$[1:3]", "[1,2]")]
    [InlineData("$[-1]", "[4]")]
    [InlineData("$[-2:]", "[3,4]")]
    [InlineData("$[::-2]", "[4,2,0]")]
    [InlineData("$[3:0:-1]", "[3,2,1]")]
    [InlineData("$[1:4:0]", "[]")]
    [InlineData("$[-9:9]", "[0,1,2,3,4]")]
    public void SliceAndIndexFollowRfc9535(string path, string expected)
        => Assert.Equal(expected, JsonPath.Query("[0,1,2,3,4]", path, JsonIndent.Two, false, 10000, Work.None).Text.Replace("\n", "").Replace(" ", ""));

    [Theory]
    [InlineData("$..book[?@.isbn]", "2,3")]
    [InlineData("$..book[?@.price < 10]", "0,2")]
    [InlineData("$..book[?length(@.title) > 15]", "0,3")]
    [InlineData("$..book[?!(@.price < 10) && !@.isbn || @.author == 'Herman Melville']", "1,2")]
    [InlineData("$..book[?count(@.*) == 4]", "2,3")]
    [InlineData("$..book[?match(@.title, 'S.*r') || search(value(@.isbn), '-19')]", "1,3")]
    [InlineData("$..book[?@.isbn == @.color]", "0,1")]
    [InlineData("$..book[?@.title > 'Sword']", "1,3")]
    [InlineData("$..book[?@.price >= $.store.book[1].price]", "1,3")]
    public void FilterTestsEachBook(string path, string books)
        => Assert.Equal(string.Join("\n", books.Split(',').Select(b => $"$['store']['book'][{b}]")), Paths(Store, path));

    [Fact]
    public void DescendantWildcardStopsAtMax()
    {
        var r = JsonPath.Query(Store, "$..*", JsonIndent.Two, false, 3, Work.None);

        Assert.True(r.Truncated);
        Assert.Equal(["$['store']", "$['store']['book']", "$['store']['bicycle']"], r.Matches.Select(m => m.Path));
        Assert.StartsWith("[\n  {\n    \"book\": [", r.Text);
    }

    [Fact]
    public void UnclosedBracketIsAnInputErrorAtItsColumn()
    {
        var e = Assert.Throws<InputException>(() => JsonPath.Check("$.store.book["));

        Assert.Equal(13, e.Column);
    }
}
