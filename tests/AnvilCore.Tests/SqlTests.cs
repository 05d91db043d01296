using Anvil.Core.Format;

namespace Anvil.Core.Tests;

public class SqlTests
{
    [Fact]
    public void FormatPutsOneClausePerLine()
    {
        var options = new SqlFormatOptions { KeywordCase = SqlKeywordCase.Upper, IndentSize = 2, UseTabs = false, BackslashEscapes = false, HashComments = false };

        var text = SqlFormatter.Format("select a, b as c from t join u on u.id = t.id where a >= 'x''y' and b in (1,2) order by a desc;", options, Work.None);

        Assert.Equal("SELECT\n  a,\n  b AS c\nFROM t\nJOIN u ON u.id = t.id\nWHERE a >= 'x''y'\n  AND b IN (1, 2)\nORDER BY a DESC;", text);
    }

    [Fact]
    public void MinifyKeepsStringsAndOptionallyComments()
    {
        const string sql = "select a,  -- first\n  b\nfrom   t\nwhere a = 'x  y'";

        Assert.Equal("SELECT a, -- first\nb FROM t WHERE a = 'x  y'", SqlFormatter.Minify(sql, false, SqlKeywordCase.Upper, false, false, Work.None));
        Assert.Equal("SELECT a,b FROM t WHERE a = 'x  y'", SqlFormatter.Minify(sql, true, SqlKeywordCase.Upper, false, false, Work.None));
    }
}
