/*
 * Counts a text in one mode. TextCounts.Count does the counting and this file lays its numbers out
 * as facts. The chosen encoding only changes the byte count. Encodings is public because the
 * encoding tool builds both of its encoding lists from it.
 */
using Anvil.Core.Text;
using Anvil.Ui;

namespace Anvil.Tools;

/// <summary>Count characters, words, lines and sentences, and the size of a text in every common encoding.</summary>
public sealed class CountTool : TextTool
{
    /// <summary>The encodings whose byte count is shown.</summary>
    public static readonly (string Name, string Label)[] Encodings =
    {
        ("utf-8", "UTF-8"), ("utf-16", "UTF-16 LE"), ("utf-16BE", "UTF-16 BE"), ("utf-32", "UTF-32"),
        ("us-ascii", "ASCII"), ("windows-1252", "Windows-1252"), ("iso-8859-1", "ISO-8859-1"),
        ("shift_jis", "Shift-JIS"), ("windows-1251", "Windows-1251"),
    };

    public override string Id => "count";
    public override string Name => "Count";
    public override string Category => "Text";
    public override string Glyph => "\uE8EF";
    public override string Summary => "Characters, words, lines and bytes in a chosen encoding";
    public override string[] Keywords => new[] { "length", "word count", "characters", "bytes", "size", "wc", "how long" };

    /// <summary>
    /// The sample mixes accented letters, CJK characters and a joined emoji, so the character, code
    /// point, UTF-16 and byte counts come out different.
    /// </summary>
    protected override Spec Build() => new()
    {
        Sample = "The quick brown fox jumps over the lazy dog. Naïve café, 日本語, 👩‍💻.",
        Modes = new[]
        {
            new Mode
            {
                Id = "count", Label = "Count",
                OutputTitle = "Counts",
                Options = new Opt[] { new Choice("enc", "Bytes in", Encodings) },
                Run = a =>
                {
                    // The "enc" choice yields the Name half of an Encodings pair, such as
                    // "utf-16BE", and TextEncodings.Get turns that name into the encoding to size
                    // the text in.
                    var r = TextCounts.Count(a.Text, TextEncodings.Get(a.Choice("enc")), a.Work);
                    // The counts are formatted with "N0", which adds the current culture's group
                    // separators, so 12345 shows as "12,345" in English. For the emoji in the
                    // sample, the one visible character is three code points and five UTF-16
                    // units. This is why "Characters" (graphemes) and the last two rows differ.
                    return Result.Facts(new Section("", new Fact[]
                    {
                        new("Characters", r.Graphemes.ToString("N0"), "accent"),
                        new("Characters, no spaces", r.CharactersNoSpaces.ToString("N0")),
                        new("Words", r.Words.ToString("N0")),
                        new("Lines", r.Lines.ToString("N0")),
                        new("Sentences (estimate)", r.Sentences.ToString("N0")),
                        new("Bytes in " + r.EncodingName, r.Bytes.ToString("N0"), "accent"),
                        new("Unicode code points", r.CodePoints.ToString("N0")),
                        new("UTF-16 units (string length in C#, Java, JavaScript)", r.Utf16Units.ToString("N0")),
                    }, "\"Characters\" counts what a person sees as one character: an emoji made of several code points counts once."));
                },
            },
        },
    };
}
