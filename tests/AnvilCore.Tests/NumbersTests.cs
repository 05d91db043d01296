using Anvil.Core.Numbers;

namespace Anvil.Core.Tests;

public class NumbersTests
{
    [Fact]
    public void ConvertReadsThePrefixAndShowsEveryBase()
    {
        var read = BaseConverter.Parse("0xDEADBEEF", null, Work.None);

        Assert.Equal((3735928559, NumberBase.Hexadecimal, true), ((long)read.Value, read.Base, read.BaseFromPrefix));
        Assert.Equal("3,735,928,559", BaseConverter.Format(read.Value, NumberBase.Decimal, NumberFormat.Grouped(NumberBase.Decimal)));
        Assert.Equal("DEAD BEEF", BaseConverter.Format(read.Value, NumberBase.Hexadecimal, NumberFormat.Grouped(NumberBase.Hexadecimal)));
        Assert.Equal("1101 1110 1010 1101 1011 1110 1110 1111", BaseConverter.Format(read.Value, NumberBase.Binary, NumberFormat.Grouped(NumberBase.Binary)));
        Assert.Equal("33653337357", BaseConverter.Format(read.Value, NumberBase.Octal, NumberFormat.Plain));
    }

    [Fact]
    public void TwosComplementAtEachWidth()
    {
        var unsigned = BaseConverter.TwosComplement(3735928559, 32);
        Assert.Equal((true, -559038737L, "DEADBEEF"), (unsigned.Fits, (long)unsigned.Signed, unsigned.Hexadecimal));
        Assert.Equal(222, BaseConverter.Bits(unsigned.Pattern, 32).Bytes[0].Value);

        var negative = BaseConverter.TwosComplement(-1, 8);
        Assert.Equal((true, 255L, "11111111"), (negative.Fits, (long)negative.Unsigned, negative.Binary));

        var over = BaseConverter.TwosComplement(300, 8);
        Assert.Equal((false, "2C"), (over.Fits, over.Hexadecimal));
    }

    [Theory]
    [InlineData("129", NumberBase.Octal, 3, "\"9\" is not an octal digit. An octal number uses the digits 0 to 7.")]
    [InlineData("0b102", null, 5, "\"2\" is not a binary digit. A binary number uses only 0 and 1.")]
    [InlineData("ff", null, 1, "\"f\" is not a decimal digit. A decimal number uses the digits 0 to 9.")]
    public void DigitOutOfRangeForItsBase(string text, NumberBase? numberBase, int column, string message)
    {
        var e = Assert.Throws<InputException>(() => BaseConverter.Parse(text, numberBase, Work.None));

        Assert.Equal((column, message), (e.Column, e.Message));
    }

    [Fact]
    public void ByteSizesInEveryUnit()
    {
        var read = ByteSizes.Parse("1.5 GiB");
        var table = ByteSizes.Table(read.Bytes, true);

        Assert.Equal(1610612736m, read.Bytes);
        Assert.Equal("1.611 GB", table.Single(r => r.Unit.Symbol == "GB").Text);
        Assert.Equal("1536 MiB", table.Single(r => r.Unit.Symbol == "MiB").Text);
        Assert.Equal("12884901888 bit", table.Single(r => r.Unit.Symbol == "bit").Text);
        Assert.Equal(("1.5 GiB", "1.61 GB"), (ByteSizes.Humanise(read.Bytes, true), ByteSizes.Humanise(read.Bytes, false)));
    }

    [Fact]
    public void SmallBMeansBitsAndNoUnitMeansBytes()
    {
        var bits = ByteSizes.Parse("100 Mb");
        Assert.Equal((12500000m, true), (bits.Bytes, bits.Unit.IsBits));
        Assert.Contains("megabits", bits.Note);
        Assert.Equal("No unit was given, so the number was read as bytes.", ByteSizes.Parse("2048").Note);
        Assert.Throws<InputException>(() => ByteSizes.Parse("12 parsecs"));
    }
}
