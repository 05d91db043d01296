/*
 * Converts a whole number between bases and shows it as a fixed-width bit pattern. Run parses the
 * text in a forced or detected base, and lists the value in decimal, hexadecimal, binary and
 * octal. It then settles on a width, either chosen or the smallest of 8, 16, 32 and 64 that fits.
 * At that width it adds signed, unsigned and hex views and a per-byte bit breakdown. When auto
 * finds no width that fits, only a hint is shown. The local Show function does the base
 * formatting, with digit grouping following the "group" flag.
 */
using Anvil.Core.Numbers;
using Anvil.Ui;

namespace Anvil.Tools;

/// <summary>
/// Whole numbers in any base, with the bit pattern and signed/unsigned views.
/// </summary>
public sealed class NumbersTool : TextTool
{
    public override string Id       => "numbers";
    public override string Name     => "Number bases";
    public override string Category => "Numbers";
    public override string Glyph    => "\uE8EF";
    public override string Summary  => "Binary, octal, decimal and hexadecimal, with a bit view";
    public override string[] Keywords => ["binary", "hex", "octal", "decimal", "base", "radix", "bits", "two's complement", "bin", "0x"];

    protected override Spec Build()
    {
        return new Spec
        {
            Sample = "0xDEADBEEF",
            Modes =
            [
                new Mode
                {
                    Id = "convert", Label = "Convert", InputTitle = "A whole number", OutputTitle = "In every base",
                    Options =
                    [
                        new Choice("base", "Read it as",
                            [("auto", "By its prefix, else decimal"), ("2", "Binary"), ("8", "Octal"), ("10", "Decimal"), ("16", "Hexadecimal")]),
                        new Choice("bits", "Bit view",
                            [("auto", "Smallest that fits"), ("8", "8 bits"), ("16", "16 bits"), ("32", "32 bits"), ("64", "64 bits")]),
                        new Flag("group", "Group digits", true),
                    ],
                    Run = a =>
                    {
                        // "auto" becomes null so the parser decides the base itself. Any other
                        // choice, such as "16", is parsed and cast straight to NumberBase.
                        NumberBase? forced = a.Choice("base") == "auto" ? null : (NumberBase)int.Parse(a.Choice("base"));
                        var read = BaseConverter.Parse(a.Text, forced, a.Work);
                        var group = a.Flag("group");

                        var sections = new List<Section>();
                        sections.Add(new Section("Read as " + BaseConverter.BaseName(read.Base).ToLowerInvariant() +
                                                 (read.BaseFromPrefix ? " (from its prefix)" : ""),
                            [
                                new Fact("Decimal", Show(NumberBase.Decimal)),
                                new Fact("Hexadecimal", Show(NumberBase.Hexadecimal)),
                                new Fact("Binary", Show(NumberBase.Binary)),
                                new Fact("Octal", Show(NumberBase.Octal)),
                            ]));

                        // The bit view: fixed width when asked for, otherwise the smallest width that holds the number.
                        var width = a.Choice("bits") == "auto"
                            ? new[] { 8, 16, 32, 64 }.FirstOrDefault(n => BaseConverter.TwosComplement(read.Value, n).Fits)
                            : int.Parse(a.Choice("bits"));

                        // The bit-view and overflow notes below are collected on this result
                        // before its sections are assigned.
                        var result = new Result();
                        // width is 0 only in auto mode, when FirstOrDefault finds no listed width
                        // that the value fits.
                        if (width > 0)
                        {
                            // Computed again at the chosen width; with an explicit width the value
                            // may not fit.
                            var tc = BaseConverter.TwosComplement(read.Value, width);
                            sections.Add(new Section($"As a {width}-bit value",
                            [
                                new Fact("Signed", tc.Signed.ToString("N0")),
                                new Fact("Unsigned", tc.Unsigned.ToString("N0")),
                                new Fact("Hexadecimal", "0x" + tc.Hexadecimal),
                                new Fact("Bits", tc.Binary),
                            ], tc.Note.Length > 0 ? tc.Note : null));

                            // This happens only with an explicit width, because in auto mode the
                            // chosen width fits.
                            if (!tc.Fits)
                                result.Note($"This number does not fit in {width} bits; the bit pattern shown is what would be left of it.");

                            // Splits the pattern into bytes, and the bytes into nibbles, for the
                            // table below.
                            var bits = BaseConverter.Bits(tc.Pattern, width);
                            // Byte b covers bits b*8+7 down to b*8, so Byte 1 is bits 15 to 8.
                            // Each nibble prints as 0/1 characters, nibbles are separated by
                            // spaces, and the byte's hex and decimal values follow.
                            sections.Add(new Section("Bit view, highest byte first",
                                bits.Bytes.Select(b => new Fact(
                                    $"Byte {b.Index}  (bits {b.Index * 8 + 7} to {b.Index * 8})",
                                    string.Join(" ", b.Nibbles.Select(n => string.Concat(n.Bits.Select(c => c.IsSet ? '1' : '0')))) +
                                    $"    0x{b.Value:X2}    {b.Value}")).ToList()));
                        }
                        else
                        {
                            // Reached only when auto found nothing that fits; an explicit width
                            // always takes the branch above.
                            sections.Add(new Section("Bit view", [new Fact("", "Larger than 64 bits: choose a width to see its lowest bits.", "dim")]));
                        }
                        result.Sections = sections;
                        // The plain text is the decimal value, with no grouping whatever the flag.
                        result.Text = read.Value.ToString();
                        return result;

                        // Declared after the return but still usable above; it captures read and
                        // group.
                        string Show(NumberBase b) => BaseConverter.Format(read.Value, b, group ? NumberFormat.Grouped(b) : NumberFormat.Plain);
                    },
                },
            ],
        };
    }
}
