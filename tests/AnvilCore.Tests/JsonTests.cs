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
}
