/*
 * Checks counting, detection, conversion and decoding of text in named code pages, HTML entity
 * encoding and decoding, and compression in four formats with header detection. Where characters
 * are lost or bytes cannot be read, the tests pin down both the replacement text and the counts
 * reported.
 */
using System.IO.Compression;
using System.Text;
using Anvil.Core.Encode;
using Anvil.Core.Text;
using Xunit;

namespace Anvil.Core.Tests;

public class EncodingTests
{
    [Fact]
    public void CountTool_counts_bytes_in_a_code_page_with_lost_characters_as_one_byte()
    {
        var r = TextCounts.Count("The quick brown fox jumps over the lazy dog. Naïve café, 日本語, 👩‍💻.",
            TextEncodings.Get("shift_jis"), Work.None);
        // 58 ASCII bytes, ï é and the three emoji parts as one "?" each, 日本語 as two bytes each.
        Assert.Equal((64, 69, "shift_jis"), (r.Graphemes, r.Bytes, r.EncodingName));
    }

    [Fact]
    public void EncodingTool_detects_utf16_by_its_bom_and_reads_past_it()
    {
        byte[] bytes = [.. Encoding.Unicode.GetPreamble(), .. Encoding.Unicode.GetBytes("Naïve café, 10 €")];
        var g = TextEncodings.Detect(bytes);
        var dec = TextEncodings.Decode(bytes, g.Encoding, Work.None);
        // The two-byte BOM alone fixes the encoding, so confidence is 1.0, and decoding starts
        // after the BOM with no invalid sequences.
        Assert.Equal(("UTF-16 LE", 1200, 1.0, 2), (g.Name, g.CodePage, g.Confidence, g.BomLength));
        Assert.Equal(("Naïve café, 10 €", 0L), (dec.Text, dec.InvalidSequences));
    }

    [Fact]
    public void EncodingTool_convert_counts_unreadable_bytes_and_characters_the_target_lacks()
    {
        byte[] bytes = [.. Encoding.UTF8.GetBytes("café 10 € 日本"), 0xFF];
        var to = TextEncodings.Get("windows-1252");
        var r = TextEncodings.Convert(bytes, TextEncodings.Get("utf-8"), to, true, Work.None);
        // The two ideographs and the unreadable 0xFF byte each become "?".
        Assert.Equal("café 10 € ???", TextEncodings.Decode(r.Bytes, to, null).Text);
        // The lone 0xFF counts as invalid input, three characters count as unrepresentable, and
        // the first of them sits at index 10, after the ten characters of "café 10 € ".
        Assert.Equal((1L, 3L, 10L, "U+65E5"), (r.InvalidInput, r.UnrepresentableCount, r.Unrepresentable[0].Index, r.Unrepresentable[0].CodePoint));
    }

    [Fact]
    public void HtmlEntitiesTool_encodes_by_name_and_decodes_back()
    {
        const string text = "<a href=\"x?a=1&b=2\">Café © 😀 '</a>";
        var encoded = HtmlEntities.Encode(text, HtmlEncodeMode.Named);
        // Named mode uses names where they exist, a decimal number for the emoji and &#39; for the
        // apostrophe.
        Assert.Equal("&lt;a href=&quot;x?a=1&amp;b=2&quot;&gt;Caf&eacute; &copy; &#128512; &#39;&lt;/a&gt;", encoded);
        Assert.Equal(text, HtmlEntities.Decode(encoded));
        Assert.Equal("Caf&#xE9; &#x1F600;", HtmlEntities.Encode("Café 😀", HtmlEncodeMode.Hex));
    }

    [Fact]
    public void Html_decode_reads_legacy_names_without_semicolon_and_bad_numbers_as_replacement()
    {
        // &copy and &#233 are read without a semicolon, &notit; is read as &not followed by "it;",
        // an unknown name is kept as written, and &#0; becomes U+FFFD.
        Assert.Equal("© 2026 🔨 é ¬it; &bogus; \uFFFD",
            HtmlEntities.Decode("&copy 2026 &#x1F528; &#233 &notit; &bogus; &#0;"));
    }

    [Theory]
    [InlineData(CompressionFormat.Gzip, CompressionFormat.Gzip)]
    [InlineData(CompressionFormat.Zlib, CompressionFormat.Zlib)]
    [InlineData(CompressionFormat.Deflate, null)]
    [InlineData(CompressionFormat.Brotli, null)]
    public void CompressTool_round_trips_each_format_and_detects_only_gzip_and_zlib(CompressionFormat format, CompressionFormat? detected)
    {
        // Fifty repeats give each compressor something to shrink, so every output must come out
        // smaller.
        var data = Encoding.UTF8.GetBytes(string.Concat(Enumerable.Repeat("Anvil. Café 👩‍💻 ", 50)));
        var packed = Compression.Compress(data, format, CompressionLevel.Optimal, Work.None);
        Assert.True(packed.Length < data.Length);
        // Raw deflate and Brotli carry no header to recognise, so detection gives null for them.
        Assert.Equal(detected, Compression.Detect(packed));
        Assert.Equal(data, Compression.Decompress(packed, format, work: Work.None));
    }

    [Fact]
    public void CompressTool_base64_that_is_not_gzip_is_not_detected_and_fails_as_gzip()
    {
        var data = Base64Codec.Decode("SGVsbG8sIHdvcmxkIQ==");
        // The decoded bytes have no gzip header, so detection finds nothing and a forced gzip read
        // throws InputException.
        Assert.Null(Compression.Detect(data));
        Assert.Throws<InputException>(() => Compression.Decompress(data, CompressionFormat.Gzip));
    }
}
