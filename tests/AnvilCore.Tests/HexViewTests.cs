/*
 * Checks HexView over a 40-byte in-memory sample: rows of offset, hex and text, searching by text
 * or hex in both directions with and without wrap, and parsing go-to offsets.
 */
using System.Text;
using Anvil.Core.View;

namespace Anvil.Core.Tests;

public class HexViewTests
{
    static HexView Open() => new(new MemoryStream(Encoding.UTF8.GetBytes("Hello, Anvil! The quick brown fox.\nBYE\0\x01"), false), false);

    [Fact]
    public void ReadRowsShowsOffsetHexAndText()
    {
        using var view = Open();

        var rows = view.ReadRows(0, 5, 16);

        // 40 bytes at 16 per row give 3 rows: two full rows and one of 8 bytes.
        Assert.Equal((40L, 3L, 3), (view.Length, view.RowCount(16), rows.Count));
        Assert.Equal(("00000000", "48 65 6C 6C 6F 2C 20 41 6E 76 69 6C 21 20 54 68", "Hello, Anvil! Th"), (rows[0].OffsetText, rows[0].Hex, rows[0].Ascii));
        // The last row starts at 0x20 (32); the line break, NUL and 0x01 show as dots in the text
        // column.
        Assert.Equal(("00000020", "78 2E 0A 42 59 45 00 01", "x..BYE.."), (rows[2].OffsetText, rows[2].Hex, rows[2].Ascii));
    }

    [Fact]
    public void FindTextOrHexEitherWay()
    {
        using var view = Open();
        long Find(HexPattern p, long from, HexDirection d = HexDirection.Forward, bool wrap = true) => view.Find(p, from, d, wrap, Work.None, 1048576);

        // "Anvil" starts after the 7 bytes of "Hello, "; with true the lower-case pattern matches,
        // with false it does not.
        Assert.Equal(7, Find(HexText.PatternFromText("anvil", HexTextEncoding.Utf8, true), 0));
        Assert.Equal(-1, Find(HexText.PatternFromText("anvil", HexTextEncoding.Utf8, false), 0));
        Assert.Equal(35, Find(HexText.PatternFromHex("42 59 45"), 0));
        // From offset 1 the only 0x48 lies behind, so the search wraps to 0; without wrap it finds
        // nothing.
        Assert.Equal(0, Find(HexText.PatternFromHex("48"), 1));
        Assert.Equal(-1, Find(HexText.PatternFromHex("48"), 1, wrap: false));
        // Searching backward from the end finds the "o" of "fox" at 31 before those of "brown".
        Assert.Equal(31, Find(HexText.PatternFromText("o", HexTextEncoding.Utf8, false), 40, HexDirection.Backward, false));
    }

    [Fact]
    public void GoToOffsetAndItsErrors()
    {
        using var view = Open();

        // "0x20" is 32; "+4" counts from the given offset 10, giving 14.
        Assert.Equal((32L, 14L), (view.ParseOffset("0x20"), view.ParseOffset("+4", 10)));
        // 0x999 is 2457, past the 40-byte end, so it is refused; a single hex digit is not a whole
        // byte.
        Assert.Throws<InputException>(() => view.ParseOffset("0x999"));
        Assert.Throws<InputException>(() => HexText.PatternFromHex("4"));
    }
}
