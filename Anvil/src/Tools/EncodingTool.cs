/*
 * Reports which encoding a byte array seems to be in, and re-encodes it into a chosen encoding.
 * Both modes get their source encoding from Source. That is either the "Read as" choice or, for
 * "auto", TextEncodings.Detect. The "Read as" option sits on the Spec rather than on a mode, and
 * both modes read it. Output shown in text boxes is capped, but the convert mode hands the full
 * converted byte array back as Binary.
 */
using System.IO;
using System.Linq;
using System.Text;
using Anvil.Core;
using Anvil.Core.Text;
using Anvil.Ui;

namespace Anvil.Tools;

/// <summary>
/// Find out what encoding a file's bytes are in, and convert them to another.
/// </summary>
public sealed class EncodingTool : TextTool
{
    /// <summary>The same list, with an "auto" first that only the reading side of this tool understands.</summary>
    private static readonly (string Name, string Label)[] From = new[] { ("auto", "Detect it") }
        .Concat(CountTool.Encodings).ToArray();

    public override string Id => "encoding";
    public override string Name => "Text encoding";
    public override string Category => "Text";
    public override string Glyph => "\uE8C1";
    public override string Summary => "Detect a file's text encoding and convert it to another";
    public override string[] Keywords => new[]
    { "utf-8", "utf8", "utf-16", "ansi", "windows-1252", "latin1", "bom", "charset", "code page", "mojibake" };

    /// <summary>The encoding a job should read as, and how it was arrived at.</summary>
    private static (Encoding Encoding, string How) Source(Args a, byte[] bytes)
    {
        // Any value other than "auto" is a real encoding name from CountTool.Encodings, so "auto"
        // never reaches TextEncodings.Get from here.
        if (a.Choice("from") != "auto")
            return (TextEncodings.Get(a.Choice("from")), "as chosen");

        var guess = TextEncodings.Detect(bytes);
        // The How text ends up in the convert mode's Info line. "P0" formats a confidence of 0.95
        // as "95%" in English cultures.
        return (guess.Encoding, $"detected, {guess.Confidence:P0} sure: {guess.Reason}");
    }

    protected override Spec Build() => new()
    {
        Options = new Opt[] { new Choice("from", "Read as", From) },
        Sample = "Naïve café, 10 €, 日本語",
        Modes = new[]
        {
            new Mode
            {
                Id = "detect", Label = "Detect",
                Input = InputKind.TextOrFile, InputTitle = "Open a file (or type text)",
                OutputTitle = "What it is",
                Run = a =>
                {
                    // For typed text these bytes are its UTF-8 form, as the note further down
                    // tells the user.
                    byte[] bytes = a.Bytes;
                    // Detection runs even when an encoding is chosen, so the facts always describe
                    // what the bytes look like. This can differ from the "Read as" section below
                    // it.
                    var g = TextEncodings.Detect(bytes);
                    // Only the encoding is needed here, so the explanation from Source is
                    // discarded.
                    var (enc, _) = Source(a, bytes);
                    // A preview; a very large file need not be decoded in full to be shown
                    int previewOf = Math.Min(bytes.Length, 256 << 10);
                    // The shift gives 262,144 bytes. A range on a byte array copies it, so only
                    // the preview bytes are decoded.
                    var dec = TextEncodings.Decode(bytes[..previewOf], enc, a.Work);

                    // The shown text is cut further, to its first 2,000 characters plus an
                    // ellipsis. Longer previews end with "…".
                    string sample = dec.Text.Length > 2000 ? dec.Text[..2000] + "…" : dec.Text;
                    // Two sections are built: the detection facts from g, and a reading of the
                    // text with enc. The second section gets a note only when decoding hit invalid
                    // sequences; otherwise null is passed.
                    var r = Result.Facts(
                        new Section("", new Fact[]
                        {
                            new("Encoding", g.Name, "accent"),
                            new("Code page", g.CodePage.ToString()),
                            new("How sure", g.Confidence.ToString("P0")),
                            new("Why", g.Reason),
                            new("Byte-order mark", g.BomLength > 0 ? $"Yes, {g.BomLength} bytes" : "None"),
                            new("Size", $"{bytes.Length:N0} bytes"),
                        }),
                        new Section("Read as " + enc.WebName, new[] { new Fact("Text", sample) },
                            dec.InvalidSequences > 0 ? $"{dec.InvalidSequences:N0} byte sequences are not valid in this encoding and show as �." : null));

                    // A null FilePath means the input was typed rather than opened from a file.
                    if (a.FilePath == null)
                        r.Note("Typed text is always UTF-8 here. Open a file to examine its real encoding.");
                    return r;
                },
            },
            new Mode
            {
                Id = "convert", Label = "Convert",
                Input = InputKind.TextOrFile, InputTitle = "Open a file (or type text)",
                OutputTitle = "Converted (Save writes the bytes)",
                Options = new Opt[]
                {
                    new Choice("to", "Convert to", CountTool.Encodings),
                    new Flag("bom", "Write a byte-order mark", false),
                },
                Run = a =>
                {
                    byte[] bytes = a.Bytes;
                    var (from, how) = Source(a, bytes);
                    var to = TextEncodings.Get(a.Choice("to"));
                    // The "bom" flag is passed to the conversion along with both encodings. The
                    // result carries the output bytes and counts of invalid input and of
                    // characters the target cannot hold.
                    var r = TextEncodings.Convert(bytes, from, to, a.Flag("bom"), a.Work);

                    // The bytes are what Save writes; the textbox only shows a reading of the first part of them.
                    int preview = Math.Min(r.Bytes.Length, 1000000);
                    // Reading back up to 1,000,000 output bytes in the target encoding shows what
                    // the saved file will contain.
                    string shown = TextEncodings.Decode(r.Bytes[..preview], to, null).Text;
                    // The save name keeps an opened file's base name, so "notes.csv" becomes
                    // "notes.txt". Typed text becomes "converted.txt".
                    var res = new Result
                    {
                        Text = shown,
                        Binary = r.Bytes,
                        BinaryName = (a.FilePath != null ? Path.GetFileNameWithoutExtension(a.FilePath) : "converted") + ".txt",
                        Info = $"{from.WebName} ({how}) to {to.WebName}: {bytes.Length:N0} bytes in, {r.Bytes.Length:N0} bytes out",
                    };
                    // The two notes are independent: a conversion can both read bad input and meet
                    // characters the target lacks.
                    if (r.InvalidInput > 0)
                        res.Note($"{r.InvalidInput:N0} byte sequences in the input are not valid {from.WebName}; they became �.");
                    // At most eight lost characters are listed. With ten of them, the first eight
                    // appear followed by " …".
                    if (r.UnrepresentableCount > 0)
                        res.Note($"{r.UnrepresentableCount:N0} characters do not exist in {to.WebName} and were replaced with \"?\": "
                            + string.Join(", ", r.Unrepresentable.Take(8).Select(u => $"{u.Character} ({u.CodePoint})"))
                            + (r.UnrepresentableCount > 8 ? " …" : "") + ". This conversion is not faithful.");
                    return res;
                },
            },
        },
    };
}
