/*
 * Defines five text tools: string-literal quoting, compression, UUID and ULID, random strings, and
 * filler text. Each tool overrides its identity properties and builds a Spec of Modes. Each Mode's
 * Run lambda reads options from Args, calls a core helper and wraps the output in a Result. Args
 * lookups such as Choice("lang") or Flag("upper") work by string id, so every id read in a lambda
 * must match an option declared for that mode or spec. A mode's Reverse holds the Id of the paired
 * mode in the same tool.
 */
using Anvil.Core;
using Anvil.Core.Encode;
using Anvil.Core.Generate;
using Anvil.Ui;

namespace Anvil.Tools;

/// <summary>Write a value the way common languages write a string literal, and read one back, following the conventions of C#, Java, Python, Go and the rest.</summary>
public sealed class QuotedTool : TextTool
{
    public override string Id => "quoted";
    public override string Name => "Quoted strings";
    public override string Category => "Encode and decode";
    public override string Glyph => "\uE9B2";
    public override string Summary => "Escape text as a string literal for common languages, and back";
    public override string[] Keywords => ["string literal", "escape", "quote", "c#", "java", "javascript", "python", "go", "sql", "powershell", "bash", "backslash"];

    /// <summary>
    /// The first item of each pair is the option id that Language switches on; the second is the
    /// label shown to the user.
    /// </summary>
    private static readonly (string Id, string Name)[] Languages =
    [
        ("js", "JavaScript"), ("json", "JSON"), ("cs", "C#"), ("java", "Java"), ("python", "Python"),
        ("go", "Go"), ("c", "C"), ("sql", "SQL"), ("ps", "PowerShell"), ("bash", "Bash"),
    ];

    /// <summary>
    /// Any id not listed here falls to JavaScript, including "js" itself and any unexpected value.
    /// </summary>
    private static QuoteLanguage Language(Args a) => a.Choice("lang") switch
    {
        "json" => QuoteLanguage.Json, "cs" => QuoteLanguage.CSharp, "java" => QuoteLanguage.Java,
        "python" => QuoteLanguage.Python, "go" => QuoteLanguage.Go, "c" => QuoteLanguage.C,
        "sql" => QuoteLanguage.Sql, "ps" => QuoteLanguage.PowerShell, "bash" => QuoteLanguage.Bash,
        _ => QuoteLanguage.JavaScript,
    };

    /// <summary>
    /// The language option sits at spec level, so both modes read the same "lang" choice.
    /// </summary>
    protected override Spec Build() => new()
    {
        Options = [new Choice("lang", "Language", Languages)],
        Modes =
        [
            new Mode
            {
                // Escape takes the text untrimmed because leading and trailing whitespace is part
                // of the value, while unescape trims so a pasted literal with stray spaces or
                // newlines still parses. The two samples mirror each other: the second is the
                // first written as a quoted literal.
                Id = "escape", Label = "Text to literal", Reverse = "unescape", InputTitle = "Text", OutputTitle = "String literal",
                Sample = "It's a \"quoted\" path: C:\\temp\\new\nSecond line\twith a tab.",
                Run = a => Result.Of(QuotedStrings.Escape(a.Text, Language(a)))
            },
            new Mode
            {
                Id = "unescape", Label = "Literal to text", Reverse = "escape", InputTitle = "String literal", OutputTitle = "Text",
                Sample = "\"It's a \\\"quoted\\\" path: C:\\\\temp\\\\new\\nSecond line\\twith a tab.\"",
                Run = a => Result.Of(QuotedStrings.Unescape(a.Text.Trim(), Language(a)))
            },
        ],
    };
}

/// <summary>Gzip, Deflate, zlib and Brotli: compresses text or a file and shows the result as Base64 or hex, and decompresses either back.</summary>
public sealed class CompressTool : TextTool
{
    /// <summary>
    /// These ids are switched on by Format and by the file-extension switch in the compress mode.
    /// The decompress mode puts an "auto" entry in front of them.
    /// </summary>
    private static readonly (string Id, string Name)[] Formats =
    [
        ("gzip", "Gzip"), ("zlib", "zlib"), ("deflate", "Deflate (raw)"), ("brotli", "Brotli"),
    ];

    public override string Id => "compress";
    public override string Name => "Compress";
    public override string Category => "Encode and decode";
    public override string Glyph => "\uE7B8";
    public override string Summary => "Gzip, Deflate, zlib and Brotli: compress and decompress";
    public override string[] Keywords => ["gzip", "gunzip", "deflate", "inflate", "zlib", "brotli", "br", "gz", "decompress", "unzip"];

    /// <summary>
    /// Any id not listed, including "gzip", gives Gzip.
    /// </summary>
    private static CompressionFormat Format(string id) => id switch
    {
        "zlib" => CompressionFormat.Zlib, "deflate" => CompressionFormat.Deflate,
        "brotli" => CompressionFormat.Brotli, _ => CompressionFormat.Gzip,
    };

    protected override Spec Build()
    {
        var compress = new Mode
        {
            Id = "compress", Label = "Compress", Reverse = "decompress", Input = InputKind.TextOrFile,
            Sample = "Anvil. Anvil. Anvil. Anvil. Anvil. Anvil. Anvil. Anvil. Anvil. Anvil. Anvil. Anvil.",
            InputTitle = "Text, or open any file", OutputTitle = "Compressed",
            Options =
            [
                new Choice("format", "Format", Formats),
                new Choice("level", "Effort", [("best", "Balanced"), ("small", "Smallest"), ("fast", "Fastest")]),
                new Choice("show", "Show as", [("base64", "Base64"), ("hex", "Hex")]),
            ],
            Run = a =>
            {
                var data = Bytes.Of(a);
                // "best", labelled Balanced, has no arm of its own and reaches Optimal through the
                // default arm, as any unknown value does.
                var level = a.Choice("level") switch
                {
                    "small" => System.IO.Compression.CompressionLevel.SmallestSize,
                    "fast" => System.IO.Compression.CompressionLevel.Fastest,
                    _ => System.IO.Compression.CompressionLevel.Optimal,
                };
                // The same "format" choice is read again below to pick the extension, so the two
                // switches must agree on the ids.
                var packed = Compression.Compress(data, Format(a.Choice("format")), level, a.Work);
                // Raw Deflate and any unmatched id get the extension "deflate".
                var ext = a.Choice("format") switch { "gzip" => "gz", "brotli" => "br", "zlib" => "zz", _ => "deflate" };
                // Text is only a printable rendering, as space-separated hex or as Base64. Binary
                // holds the packed bytes for saving. An opened file keeps its own name with the
                // extension added, so "log.txt" becomes "log.txt.gz"; typed text is saved as
                // "compressed.gz". In Info, 1,000 bytes packed to 250 reads "(25% of the
                // original)". Empty input skips the ratio so nothing is divided by zero.
                var result = new Result
                {
                    Text = a.Choice("show") == "hex" ? HexCodec.Encode(packed, new HexOptions(false, HexSeparator.Space, false)) : Base64Codec.Encode(packed),
                    Binary = packed,
                    BinaryName = (a.FilePath != null ? System.IO.Path.GetFileName(a.FilePath) : "compressed") + "." + ext,
                    Info = $"{data.Length:N0} bytes to {packed.Length:N0} bytes" +
                        (data.Length == 0 ? "" : $" ({(double)packed.Length / data.Length:P0} of the original)"),
                };
                // Note is called on the finished result, and its return value is what Run hands
                // back.
                return result.Note("The text shown is the compressed bytes written as " +
                    (a.Choice("show") == "hex" ? "hex" : "Base64") + ". Save writes the bytes themselves.");
            },
        };

        // Decompression reads either an opened file or typed Base64 or hex, then finds or takes
        // the format.
        var decompress = new Mode
        {
            Id = "decompress", Label = "Decompress", Reverse = "compress", Input = InputKind.TextOrFile,
            Sample = "H4sIAAAAAAACCnPMK8vM0VNwpCIFAGkbgqJTAAAA",
            InputTitle = "Base64 or hex, or open a compressed file", OutputTitle = "Decompressed",
            Options = [new Choice("format", "Format", [("auto", "Work it out (gzip, zlib)"), .. Formats])],
            Run = a =>
            {
                byte[] data;
                // An opened file is taken as bytes directly, with no hex or Base64 decoding.
                if (a.FilePath != null)
                {
                    data = Bytes.Of(a);
                }
                else
                {
                    var text = a.Text.Trim();
                    // Text counts as hex only if every character is a hex digit or one of the
                    // separators allowed here: newline, return, space, comma, dash, colon, or x
                    // and X for "0x" prefixes. So "1f 8b 08" is read as hex, while anything
                    // containing letters beyond f, such as "H4sI", goes to Base64. A Base64 string
                    // made only of hex-digit characters is also read as hex.
                    data = text.Length > 0 && text.All(c => Uri.IsHexDigit(c) || c is '\n' or '\r' or ' ' or ',' or '-' or ':' or 'X' or 'x')
                        ? HexCodec.Decode(text) : Base64Codec.Decode(text);
                }
                CompressionFormat format;
                if (a.Choice("format") == "auto")
                {
                    // Detection returns null when the data starts like neither gzip nor zlib. The
                    // message below explains why raw Deflate and Brotli cannot be detected.
                    var detected = Compression.Detect(data);
                    if (detected == null)
                    {
                        throw new InputException("This does not start like gzip or zlib data. Raw Deflate and Brotli carry no signature, so choose the format.");
                    }
                    format = detected.Value;
                }
                else
                {
                    format = Format(a.Choice("format"));
                }
                var raw = Compression.Decompress(data, format, work: a.Work);
                // Show returns the display string and whether the bytes read as text. The raw
                // bytes stay in Binary either way.
                var (shown, isText) = Bytes.Show(raw);
                // The saved file takes its extension from the type Base64Codec.Detect finds in the
                // decompressed bytes. Info prints the enum name, such as "Gzip: 40 bytes to 84
                // bytes".
                var result = new Result
                {
                    Text = shown, Binary = raw, BinaryName = "decompressed." + Base64Codec.Detect(raw).Extension,
                    Info = $"{format}: {data.Length:N0} bytes to {raw.Length:N0} bytes",
                };
                if (!isText)
                {
                    result.Note("The result is not text. The first bytes are shown; Save writes the file.");
                }
                return result;
            },
        };

        return new Spec { Modes = [compress, decompress] };
    }
}

/// <summary>UUIDs and ULIDs, generated in bulk or taken apart. A UUID v7 carries the time on its face, which this shows.</summary>
public sealed class UuidTool : TextTool
{
    public override string Id => "uuid";
    public override string Name => "UUID and ULID";
    public override string Category => "Generate";
    public override string Glyph => "\uE8EC";
    public override string Summary => "Generate version 4 and 7 UUIDs and ULIDs in bulk, or inspect one";
    public override string[] Keywords => ["guid", "uuid4", "uuid7", "ulid", "unique id", "identifier", "random id"];

    /// <summary>
    /// v4 and v7 share these options, with the count limited to 1 to 100,000 and a default of 10.
    /// The ULID mode declares its own options, because ULIDs take a lower-case flag and no hyphens
    /// or braces.
    /// </summary>
    private static readonly Opt[] Shape =
    [
        new IntOpt("count", "How many", 10, 1, 100_000),
        new Flag("upper", "Upper case", false),
        new Flag("nohyphens", "No hyphens", false),
        new Flag("braces", "In braces", false),
    ];

    /// <summary>
    /// Hyphens stay on unless "No hyphens" is ticked, so the default is the usual hyphenated
    /// lower-case form.
    /// </summary>
    private static UuidFormat Format(Args a) => new(Hyphens: !a.Flag("nohyphens"), UpperCase: a.Flag("upper"), Braces: a.Flag("braces"));

    /// <summary>
    /// ModeFor returns "inspect" whatever it is given. Each generation mode joins its IDs one per
    /// line.
    /// </summary>
    protected override Spec Build() => new()
    {
        ModeFor = _ => "inspect",
        Modes =
        [
            new Mode { Id = "v4", Label = "UUID v4 (random)", Input = InputKind.None, Options = Shape,
                Run = a => Result.Of(string.Join('\n', Uuids.V4(a.Int("count"), Format(a), work: a.Work)), "From the secure random source") },
            new Mode { Id = "v7", Label = "UUID v7 (time-ordered)", Input = InputKind.None, Options = Shape,
                Run = a => Result.Of(string.Join('\n', Uuids.V7(a.Int("count"), Format(a), work: a.Work)), "Sortable by the time they were made") },
            new Mode { Id = "ulid", Label = "ULID", Input = InputKind.None,
                Options = [new IntOpt("count", "How many", 10, 1, 100_000), new Flag("lower", "Lower case", false)],
                Run = a => Result.Of(string.Join('\n', Uuids.Ulid(a.Int("count"), a.Flag("lower"), work: a.Work)), "Sortable by the time they were made") },
            new Mode
            {
                Id = "inspect", Label = "Inspect", Sample = "018f2b6e-7c3a-7d2e-9b1a-3f5c8e2d4a6b",
                InputTitle = "A UUID or ULID", OutputTitle = "What it is",
                Run = a =>
                {
                    // The input is trimmed so a UUID pasted with surrounding whitespace or a
                    // newline is still recognised.
                    var info = Uuids.Inspect(a.Text.Trim());
                    // A missing version is shown as "none".
                    List<Fact> facts =
                    [
                        new("Kind", info.Kind, "accent"),
                        new("Written out", info.Canonical),
                        new("Version", info.Version?.ToString() ?? "none"),
                        new("Variant", info.Variant),
                        new("About", info.Description),
                    ];
                    // The time fact appears only when Inspect finds a timestamp. It is printed
                    // twice: once in local time with its offset, and once in UTC as an ISO 8601
                    // string ending in Z.
                    if (info.Timestamp is { } time)
                    {
                        facts.Add(new("Time inside it", $"{time.ToLocalTime():ddd d MMM yyyy, HH:mm:ss.fff zzz}\n{time.UtcDateTime:yyyy-MM-ddTHH:mm:ss.fffZ}"));
                    }
                    // All facts go into one section with an empty title.
                    return Result.Facts(new Section("", facts));
                },
            },
        ],
    };
}

/// <summary>Cryptographically secure random strings and passwords, with the strength the length and the choice of character sets give.</summary>
public sealed class RandomTool : TextTool
{
    public override string Id => "random";
    public override string Name => "Random strings and passwords";
    public override string Category => "Generate";
    public override string Glyph => "\uE72E";
    public override string Summary => "From the cryptographically secure source, with length and character sets";
    public override string[] Keywords => ["password", "passphrase", "secret", "token", "api key", "random", "generate password", "salt"];
    public override bool Secret => true;

    protected override Spec Build() => new()
    {
        Notice = "Made on this PC from Windows' cryptographically secure random source. Nothing generated here is kept in any history.",
        Modes =
        [
            new Mode
            {
                // Length runs from 1 to RandomStrings.MaxLength with a default of 20, and count
                // from 1 to MaxCount with a default of 5. Lower case, upper case, digits and "at
                // least one of each kind" start switched on.
                Id = "make", Label = "Generate", Input = InputKind.None, OutputTitle = "Generated",
                Options =
                [
                    new IntOpt("length", "Length", 20, 1, RandomStrings.MaxLength),
                    new IntOpt("count", "How many", 5, 1, RandomStrings.MaxCount),
                    new Flag("lower", "a-z", true),
                    new Flag("upper", "A-Z", true),
                    new Flag("digits", "0-9", true),
                    new Flag("symbols", "Symbols", false),
                    new TextOpt("custom", "Also these characters", "", Hint: "Any extra characters to draw from", Width: 120),
                    new Flag("clear", "Leave out look-alikes (I l 1 | O 0 o)", false),
                    new Flag("each", "At least one of each kind", true),
                ],
                Run = a =>
                {
                    // The arguments are positional, so their order must match RandomStringOptions'
                    // constructor.
                    var options = new RandomStringOptions(a.Int("length"), a.Flag("lower"), a.Flag("upper"), a.Flag("digits"),
                        a.Flag("symbols"), a.Str("custom"), a.Flag("clear"), a.Flag("each"));
                    var made = RandomStrings.Generate(options, a.Int("count"), work: a.Work);
                    // The same options object drives generation, the bit estimate and the alphabet
                    // count, so all three describe the same character set.
                    var bits = RandomStrings.EntropyBits(options);
                    // The strength label has four bands: under 40 bits is weak, 40 up to 64 is
                    // fair, 64 up to 100 is strong, and 100 or more is very strong. For example,
                    // 50 bits reads "fair" and exactly 64 reads "strong".
                    var strength = bits < 40 ? "weak" : bits < 64 ? "fair" : bits < 100 ? "strong" : "very strong";
                    // Bits are rounded to a whole number in the summary.
                    return Result.Of(string.Join('\n', made),
                        $"{RandomStrings.Alphabet(options).Count} possible characters, about {bits:0} bits of randomness each ({strength})");
                },
            },
        ],
    };
}

/// <summary>Dummy text, by words, sentences or paragraphs, with a choice of starting with the traditional "Lorem ipsum dolor sit amet" and the same variation number always giving the same text.</summary>
public sealed class LoremTool : TextTool
{
    public override string Id => "lorem";
    public override string Name => "Lorem ipsum";
    public override string Category => "Generate";
    public override string Glyph => "\uE8A1";
    public override string Summary => "Filler text by words, sentences or paragraphs";
    public override string[] Keywords => ["placeholder", "filler", "dummy text", "ipsum", "sample text"];

    protected override Spec Build() => new()
    {
        Modes =
        [
            new Mode
            {
                // Count runs from 1 to LoremIpsum.MaxCount with a default of 3. The variation seed
                // runs from 0 to 1,000,000 with a default of 1, and the classic opening is on by
                // default.
                Id = "make", Label = "Generate", Input = InputKind.None, OutputTitle = "Filler text",
                Options =
                [
                    new Choice("unit", "Make", [("paragraphs", "Paragraphs"), ("sentences", "Sentences"), ("words", "Words")]),
                    new IntOpt("count", "How many", 3, 1, LoremIpsum.MaxCount),
                    new Flag("classic", "Start with \"Lorem ipsum dolor sit amet\"", true),
                    new IntOpt("seed", "Variation", 1, 0, 1_000_000),
                ],
                Run = a =>
                {
                    // Paragraphs is the default arm, so any unexpected unit id gives paragraphs.
                    var unit = a.Choice("unit") switch { "words" => LoremUnit.Words, "sentences" => LoremUnit.Sentences, _ => LoremUnit.Paragraphs };
                    // Unit, count, seed and the classic flag all go to Generate. The
                    // repeatable-output note rests on Generate using only these inputs.
                    return Result.Of(LoremIpsum.Generate(unit, a.Int("count"), a.Int("seed"), a.Flag("classic")),
                        "The same variation number always gives the same text");
                },
            },
        ],
    };
}
