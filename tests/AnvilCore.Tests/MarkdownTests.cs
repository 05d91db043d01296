using Anvil.Core.View;

namespace Anvil.Core.Tests;

public class MarkdownTests
{
    const string Md = "# Title\n\nSome *soft* and `code` with [a link](https://example.com/x).\n\n- [x] done\n- todo\n\n| a | b |\n|:-|-:|\n| 1 | 2 |\n\n![pic](https://img.example.com/p.png) ![local](p.png) [bad](javascript:alert(1))\n";

    [Fact]
    public void ParseGivesThePreviewItsBlocks()
    {
        var doc = Markdown.Parse(Md, Work.None);

        var heading = Assert.IsType<MdHeading>(doc.Blocks[0]);
        Assert.Equal((1, new MdText("Title")), (heading.Level, Assert.Single(heading.Inlines)));
        var para = Assert.IsType<MdParagraph>(doc.Blocks[1]);
        Assert.Contains(para.Inlines, i => i is MdCode { Text: "code" });
        Assert.Contains(para.Inlines, i => i is MdLink { Target.Url: "https://example.com/x" });
        var list = Assert.IsType<MdList>(doc.Blocks[2]);
        Assert.Equal([MdTaskState.Checked, MdTaskState.None], list.Items.Select(i => i.Task));
        Assert.Equal([MdAlign.Left, MdAlign.Right], Assert.IsType<MdTable>(doc.Blocks[3]).Alignments);
    }

    [Fact]
    public void ToHtmlEscapesRawHtmlAndEmptiesUnsafeLinks()
    {
        var html = Markdown.ToHtml("<b>raw</b> *it* [bad](javascript:alert(1))", new MarkdownHtmlOptions(AllowRawHtml: false), Work.None);

        Assert.Equal("<p>&lt;b&gt;raw&lt;/b&gt; <em>it</em> <a href=\"\">bad</a></p>\n", html);
    }

    [Fact]
    public void RemoteResourcesListsPicturesLinksAndUnsafeTargets()
    {
        var r = Markdown.RemoteResources(Markdown.Parse(Md, Work.None));

        Assert.Equal(["https://img.example.com/p.png"], r.Images);
        Assert.Equal(["https://example.com/x"], r.Links);
        Assert.Equal(["javascript:alert(1)"], r.Unsafe);
    }
}
