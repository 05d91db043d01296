/*
 * Adds a byte-size converter as a text tool with one convert mode. Its Run step parses the input
 * with ByteSizes, builds one table of the same byte count in every unit, and then filters that
 * table into decimal, binary and, if asked, bit groups. The KB/KiB note goes on whichever group
 * comes last. The result's plain text is the byte count alone.
 */
using Anvil.Core.Numbers;
using Anvil.Ui;

namespace Anvil.Tools;

/// <summary>
/// Byte sizes in every unit: the binary/decimal muddle sorted out.
/// </summary>
public sealed class BytesTool : TextTool
{
    public override string Id       => "bytes";
    public override string Name     => "Byte sizes";
    public override string Category => "Numbers";
    public override string Glyph    => "\uEDA2";
    public override string Summary  => "KB against KiB: one size in every unit";
    public override string[] Keywords => ["kb", "kib", "mb", "mib", "gb", "gib", "size", "megabyte", "gigabyte", "storage", "bits"];

    protected override Spec Build()
    {
        return new Spec
        {
            Sample = "1.5 GiB",
            Modes =
            [
                new Mode
                {
                    Id = "convert", Label = "Convert", InputTitle = "A size, such as 1.5 GiB or 2048", OutputTitle = "The same size in every unit",
                    Options = [new Flag("bits", "Include bits (kb, Mb)", true)],
                    Run = a =>
                    {
                        var reading = ByteSizes.Parse(a.Text.Trim());
                        // The same "bits" flag goes to the table and later decides whether a Bits
                        // section is added.
                        var table = ByteSizes.Table(reading.Bytes, a.Flag("bits"));

                        // Local helper that keeps the table rows whose unit passes pick, and
                        // labels each one as its symbol, two spaces, then its name in parentheses.
                        Section Group(string title, Func<ByteUnit, bool> pick) =>
                            new(title, table.Where(r => pick(r.Unit)).Select(r => new Fact(r.Unit.Symbol + "  (" + r.Unit.Name + ")", r.Text)).ToList());

                        var sections = new List<Section>
                        {
                            new("", [new Fact("Read as", ByteSizes.FormatValue(reading.Value) + " " + reading.Unit.Name),
                                     new Fact("In short", ByteSizes.Humanise(reading.Bytes, binary: true) + "  =  " +
                                                          ByteSizes.Humanise(reading.Bytes, binary: false), "accent")]),
                            Group("Decimal units (powers of 1,000)", u => !u.IsBinary && !u.IsBits),
                            Group("Binary units (powers of 1,024)",  u => u.IsBinary && !u.IsBits),
                        };
                        // The Bits group is appended only when the flag is on, so the last section
                        // is either Bits or the binary units.
                        if (a.Flag("bits")) sections.Add(Group("Bits", u => u.IsBits));

                        // sections[^1] is whichever group ended up last; the with-expression
                        // copies that record with Note set. Worked number: 500,000,000,000 ÷
                        // 1,073,741,824 ≈ 465.7.
                        sections[^1] = sections[^1] with
                        {
                            Note = "A kilobyte (KB) is 1,000 bytes and a kibibyte (KiB) is 1,024 bytes. Disk makers and network speeds count in thousands (KB, MB, GB); memory sizes and Windows count in 1,024s, and Windows labels those amounts KB, MB and GB all the same, which is why a 500 GB disk shows as about 465 GB.",
                        };
                        // For the sample 1.5 GiB this is 1.5 × 1,073,741,824 = 1,610,612,736
                        // bytes.
                        var result = new Result { Sections = sections, Text = ByteSizes.FormatValue(reading.Bytes) };
                        // The parser's note is added only when it has one.
                        if (reading.Note.Length > 0) result.Note(reading.Note);
                        return result;
                    },
                },
            ],
        };
    }
}
