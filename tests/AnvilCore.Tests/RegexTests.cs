using Anvil.Core.Regexp;

namespace Anvil.Core.Tests;

public class RegexTests
{
    const string Pattern = @"(?<key>\w+)=(\d+)", Text = "a=1, bb=22, c=x";

    [Fact]
    public void MatchesListGroupsByNumberAndName()
    {
        var r = RegexTool.Match(Pattern, RegexFlags.None, Text, RegexTool.DefaultTimeout, 1000, Work.None);

        Assert.Equal(RegexStatus.Completed, r.Status);
        Assert.Equal(["a=1", "bb=22"], r.Matches.Select(m => m.Value));
        // .NET numbers the unnamed group first.
        Assert.Equal([(1, "1", "22"), (2, "key", "bb")], r.Matches[1].Groups.Select(g => (g.Number, g.Name, g.Value)));
    }

    [Fact]
    public void ReplaceUsesNamedAndNumberedGroups()
    {
        var r = RegexTool.Replace(Pattern, RegexFlags.None, Text, "${key}:$1", RegexTool.DefaultTimeout, 1000, Work.None);

        Assert.Equal("a:1, bb:22, c=x", r.Text);
        Assert.Equal(2, r.Count);
    }

    [Fact]
    public void ExplainNamesEachPiece()
    {
        Assert.Equal("^  the start of the text\n\\d{3}  a digit (0-9 and the digits of other scripts), exactly 3 times\n-  the character '-'\n[a-z]+  any one character of: 'a' to 'z', one or more times (as many as possible)\n$  the end of the text (or just before a final line break)\n",
            RegexExplainer.ExplainAsText(@"^\d{3}-[a-z]+$", RegexFlags.None));
    }

    [Theory]
    [InlineData("a)b", 2, "There is a closing ) without an opening (.")]
    [InlineData("a[b", 3, "A character class that starts with [ is never closed with ].")]
    public void BadPatternReportsColumn(string pattern, int column, string message)
    {
        var e = Assert.Throws<InputException>(() => RegexTool.Match(pattern, RegexFlags.None, "x", RegexTool.DefaultTimeout, 1000, Work.None));

        Assert.Equal((1, column, message), (e.Line, e.Column, e.Message));
    }

    [Fact]
    public void NestedRepeatsStopAtTheTimeLimit()
    {
        var r = RegexTool.Match("(a+)+$", RegexFlags.None, new string('a', 40) + "!", TimeSpan.FromMilliseconds(100), 1000, Work.None);

        Assert.Equal(RegexStatus.TimedOut, r.Status);
        Assert.Empty(r.Matches);
    }

    [Fact]
    public void EveryLibraryPatternMatchesItsSample()
    {
        foreach (var e in RegexLibrary.All)
            Assert.NotEmpty(RegexTool.Match(e.Pattern, e.Flags, e.Sample, RegexTool.DefaultTimeout, 1000, Work.None).Matches);
        Assert.Same(RegexLibrary.All[1], RegexLibrary.Find("iso DATE"));
        Assert.Null(RegexLibrary.Find("no such pattern"));
    }
}
