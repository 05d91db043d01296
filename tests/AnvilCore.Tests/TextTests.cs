using Anvil.Core.Text;

namespace Anvil.Core.Tests;

public class TextTests
{
    [Fact]
    public void CaseSplitsIdentifiersIntoWords()
    {
        const string text = "user account id\nHTTPServerError\nmax-retry-count";

        Assert.Equal("userAccountId\nhttpServerError\nmaxRetryCount", CaseConverter.Convert(text, CaseStyle.Camel, Work.None));
        Assert.Equal("USER_ACCOUNT_ID\nHTTP_SERVER_ERROR\nMAX_RETRY_COUNT", CaseConverter.Convert(text, CaseStyle.Constant, Work.None));
        Assert.Equal("user-account-id\nhttp-server-error\nmax-retry-count", CaseConverter.Convert(text, CaseStyle.Kebab, Work.None));
    }

    [Fact]
    public void TitleAndSentenceKeepProseWordsWhole()
    {
        // A line with spaces is prose: its words are not split at capitals.
        Assert.Equal("Xmlhttprequest Parse\nHttp Server Error", CaseConverter.Convert("XMLHttpRequest parse\nHTTPServerError", CaseStyle.Title, Work.None));
        Assert.Equal("User account id", CaseConverter.Convert("USER ACCOUNT ID", CaseStyle.Sentence, Work.None));
    }

    [Fact]
    public void LinesSortByTextNumbersOrLength()
    {
        const string text = "pear\napple\nApple\nfile10\nfile2";

        Assert.Equal("Apple\napple\nfile10\nfile2\npear", LineTools.Sort(text, new SortOptions(SortBy.Text, false, false), Work.None));
        Assert.Equal("apple\nApple\nfile2\nfile10\npear", LineTools.Sort(text, new SortOptions(SortBy.NaturalNumbers, false, true), Work.None));
        Assert.Equal("file10\nfile2\napple\nApple\npear", LineTools.Sort(text, new SortOptions(SortBy.Length, true, false), Work.None));
    }

    [Fact]
    public void LinesDedupeReverseTrimEmptyAndNumber()
    {
        Assert.Equal("a\nb\n", LineTools.RemoveDuplicates("a\nb\nA\na\n", true, out int removed, Work.None));
        Assert.Equal(2, removed);
        Assert.Equal("3\r\n2\r\n1", LineTools.Reverse("1\r\n2\r\n3", Work.None));
        Assert.Equal("  a\n\tb", LineTools.Trim("  a  \n\tb ", TrimSide.End, Work.None));
        Assert.Equal("a\nb", LineTools.RemoveEmpty("a\n\n  \nb", true, Work.None));
        Assert.Equal(" 9. a\n10. b", LineTools.Number("a\nb", 9, 0, ". ", ' ', Work.None));
    }

    [Fact]
    public void ReplacePlainCaseAndWholeWord()
    {
        const string text = "colour: red\ncolours: green\nColour: blue";

        Assert.Equal("color: red\ncolors: green\nColour: blue", FindReplace.Replace(text, "colour", "color", new FindOptions(false, true, false, 2000), Work.None).Text);
        var word = FindReplace.Replace(text, "colour", "color", new FindOptions(false, false, true, 2000), Work.None);
        Assert.Equal("color: red\ncolours: green\ncolor: blue", word.Text);
        Assert.Equal((3, 1), (word.Matches[1].Line, word.Matches[1].Column));
        // Outside regular-expression mode, $1 is plain text.
        Assert.Equal("cost $1", FindReplace.Replace("cost $5 (a.b)", "$5 (a.b)", "$1", new FindOptions(false, true, false, 2000), Work.None).Text);
    }

    [Fact]
    public void ReplaceRegexGroupsAndBadPattern()
    {
        var r = FindReplace.Replace("a=1 b=22", @"(\w)=(?<n>\d+)", "${n}:$1", new FindOptions(true, true, false, 2000), Work.None);

        Assert.Equal(("1:a 22:b", 2), (r.Text, r.Count));
        var e = Assert.Throws<InputException>(() => FindReplace.Replace("x", "a(", "b", new FindOptions(true, true, false, 2000), Work.None));
        Assert.Equal((1, 3), (e.Line, e.Column));
    }

    [Fact]
    public void LineEndingsDetectMixedAndConvert()
    {
        const string text = "a\r\nb\nc\rd";

        var report = LineEndings.Detect(text, Work.None);
        Assert.Equal((1L, 1L, 1L, EolKind.Mixed), (report.Lf, report.CrLf, report.Cr, report.Kind));
        Assert.Equal("a\r\nb\r\nc\r\nd", LineEndings.Convert(text, Eol.CrLf, Work.None));
        Assert.Equal("a\nb\nc\nd", LineEndings.Convert(text, Eol.Lf, Work.None));
        Assert.Equal(EolKind.None, LineEndings.Detect("abc", Work.None).Kind);
    }
}
