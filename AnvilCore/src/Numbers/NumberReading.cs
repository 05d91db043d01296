/*
 * Plain records: a parsed big integer with its base and whether a prefix set that base, one value
 * written in four bases, and the layout options for printing digits.
 */
using System.Numerics;

namespace Anvil.Core.Numbers;

public sealed record NumberReading(BigInteger Value, NumberBase Base, bool BaseFromPrefix);
public sealed record NumberForms(
    BigInteger Value, string Binary, string Octal, string Decimal, string Hexadecimal);
public sealed record NumberFormat(
    int GroupSize = 0, string Separator = " ", bool Prefix = false, bool UpperCase = true,
    int MinDigits = 0)
{
    public static readonly NumberFormat Plain = new();

    /// <summary>
    /// Decimal digits are grouped by threes with commas, octal by threes with spaces, and every
    /// other base by fours with spaces.
    /// </summary>
    public static NumberFormat Grouped(NumberBase numberBase) => numberBase switch
    {
        NumberBase.Decimal => new(GroupSize: 3, Separator: ","),
        NumberBase.Octal => new(GroupSize: 3, Separator: " "),
        _ => new(GroupSize: 4, Separator: " ")
    };
}
