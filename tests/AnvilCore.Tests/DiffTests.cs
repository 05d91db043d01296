/*
 * Checks line-by-line text comparison with its counts, word-level spans, ignore options and
 * unified output, and the JSON comparison that matches values by meaning rather than by text.
 */
using Anvil.Core.Diff;

namespace Anvil.Core.Tests;

public class DiffTests
{
    // The compare page starts with only "Ignore line endings" on.
    static readonly DiffOptions Page = new() { IgnoreLineEndings = true };

    [Fact]
    public void TextCompareMarksChangedWordAndAddedLine()
    {
        var d = TextDiff.Compare("one\ntwo words\nthree\n", "one\ntwo birds\nthree\nfour\n", Page, Work.None);

        // Rows run "one" same, "two" changed, "three" same, "four" added, giving Same 2, Added 1,
        // Removed 0, Changed 1.
        Assert.Equal((2, 1, 0, 1), (d.Same, d.Added, d.Removed, d.Changed));
        // The span covers "birds": it starts at index 4 of the right line and is 5 characters
        // long.
        Assert.Equal(new DiffSpan(4, 5), Assert.Single(d.Rows[1].RightSpans));
        Assert.Equal("four", d.Rows[3].Right);
        // With 3 lines of context the single hunk covers all 3 left lines and 4 right lines, and
        // the changed row prints as a removal then an addition.
        Assert.Equal("--- original\n+++ changed\n@@ -1,3 +1,4 @@\n one\n-two words\n+two birds\n three\n+four\n", TextDiff.ToUnified(d, 3, "original", "changed", Work.None));
    }

    [Fact]
    public void IgnoringCaseAndWhiteSpace()
    {
        const string left = "Hello  World \nx", right = "hello world\r\nx";

        // The lines differ in case, in doubled and trailing spaces and in line endings; the page
        // already ignores endings, so both case and white-space options are needed before they
        // match.
        Assert.False(TextDiff.Compare(left, right, Page with { IgnoreCase = true }, Work.None).Identical);
        Assert.False(TextDiff.Compare(left, right, Page with { IgnoreAllWhitespace = true }, Work.None).Identical);
        Assert.True(TextDiff.Compare(left, right, Page with { IgnoreCase = true, IgnoreAllWhitespace = true }, Work.None).Identical);
        Assert.True(TextDiff.Compare("a \nx", "a\r\nx", Page with { IgnoreLeadingTrailingWhitespace = true }, Work.None).Identical);
    }

    [Fact]
    public void JsonCompareByMeaning()
    {
        // Array order counts, so [1,2] against [2,1] differs at both indexes; 1 and 1.0 match
        // because numbers compare by value.
        var j = JsonCompare.Compare("""{"a":1,"b":[1,2],"c":"x"}""", """{"d":true,"c":5,"b":[2,1],"a":1.0}""", new JsonCompareOptions { ArrayOrderMatters = true, NumbersEqualByValue = true }, Work.None);

        Assert.Equal(["$.b[0]", "$.b[1]", "$.c", "$.d"], j.Differences.Select(d => d.Path));
        Assert.Equal((JsonDifferenceKind.TypeChanged, "\"x\"", "5"), (j.Differences[2].Kind, j.Differences[2].Left, j.Differences[2].Right));
        Assert.Equal(JsonDifferenceKind.Added, j.Differences[3].Kind);
        // Keys sorted on both sides, so only real changes show in the rows.
        Assert.Equal("{\n  \"a\": 1.0,\n  \"b\": [\n    2,\n    1\n  ],\n  \"c\": 5,\n  \"d\": true\n}", j.NormalisedRight);
        // Without array order, the same two elements in swapped order are equal.
        Assert.True(JsonCompare.Compare("[1,2]", "[2,1]", new JsonCompareOptions { ArrayOrderMatters = false }, Work.None).Equal);
    }
}
