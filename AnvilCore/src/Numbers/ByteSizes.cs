using System.Globalization;

namespace Anvil.Core.Numbers;

/// <summary>
/// Converting between byte sizes: kilobytes against kibibytes, lowercase b against uppercase B, giving a number either way
/// round. The suffixes are one place where plenty of sources get it genuinely wrong, so the distinction belongs in the code.
/// </summary>
public static class ByteSizes
{
    /// <summary>
    /// Every figure read or written here uses the invariant culture, so a full stop is always the
    /// decimal mark and a comma never is, whatever the machine's locale.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Every unit the tool understands, ordered from the smallest to the largest.</summary>
    public static IReadOnlyList<ByteUnit> Units { get; } =
    [
        new("B",   "bytes",      1,                      IsBinary: false, IsBits: false),
        new("KB",  "kilobytes",  1_000m,                 IsBinary: false, IsBits: false),
        new("MB",  "megabytes",  1_000_000m,             IsBinary: false, IsBits: false),
        new("GB",  "gigabytes",  1_000_000_000m,         IsBinary: false, IsBits: false),
        new("TB",  "terabytes",  1_000_000_000_000m,     IsBinary: false, IsBits: false),
        new("PB",  "petabytes",  1_000_000_000_000_000m, IsBinary: false, IsBits: false),
        new("KiB", "kibibytes",  1_024m,                 IsBinary: true,  IsBits: false),
        new("MiB", "mebibytes",  1_048_576m,             IsBinary: true,  IsBits: false),
        new("GiB", "gibibytes",  1_073_741_824m,         IsBinary: true,  IsBits: false),
        new("TiB", "tebibytes",  1_099_511_627_776m,     IsBinary: true,  IsBits: false),
        new("PiB", "pebibytes",  1_125_899_906_842_624m, IsBinary: true,  IsBits: false),
        new("bit", "bits",       0.125m,                 IsBinary: false, IsBits: true),
        new("kb",  "kilobits",   125m,                   IsBinary: false, IsBits: true),
        new("Mb",  "megabits",   125_000m,               IsBinary: false, IsBits: true),
        new("Gb",  "gigabits",   125_000_000m,           IsBinary: false, IsBits: true),
        new("Tb",  "terabits",   125_000_000_000m,       IsBinary: false, IsBits: true),
    ];

    /// <summary>
    /// Looks a unit up by its symbol or name. The match is loose on purpose: case is disregarded for everything but the capital
    /// B that marks bytes against bits, and a trailing "s" is allowed, so "MB", "Mb", "mb" and "megabyte" all mean what you expect.
    /// </summary>
    public static ByteUnit FindUnit(string symbol)
    {
        // A null or blank unit means bytes, which is how Parse reads "2048" with nothing after it.
        var raw = (symbol ?? "").Trim();
        if (raw.Length == 0) return Units[0];
        var lower = raw.ToLowerInvariant();

        // "Mbps" and "Mb/s" both read as megabits per second, which is the natural way to write a link speed.
        if (lower.EndsWith("ps", StringComparison.Ordinal) && lower.Length > 2)
            { raw = raw[..^2]; lower = lower[..^2]; }
        // This runs after the "ps" strip, so "Mbps" loses only its "ps" and "Mb/s" only its "/s";
        // the length guard keeps a bare "ps" or "/s" from becoming empty here.
        if (lower.EndsWith("/s", StringComparison.Ordinal) && lower.Length > 2)
            { raw = raw[..^2]; lower = lower[..^2]; }

        // Full names are matched in lower case with an optional plural, so "Megabyte" and
        // "megabytes" both land on MB.
        foreach (var u in Units)
            if (lower == u.Name || lower + "s" == u.Name) return u;

        if (lower is "byte" or "bytes") return Units[0];
        if (lower is "bit" or "bits") return Unit("bit");

        // What remains is a size prefix followed by "bit" or "b": a lowercase b means bits and only a capital B means bytes.
        var bits = lower.EndsWith("bits", StringComparison.Ordinal) || lower.EndsWith("bit", StringComparison.Ordinal);
        // The byte-or-bit decision reads the last character of raw, not lower, because lowering
        // would turn "MB" into "mb" and lose the capital that marks bytes.
        var isBits = bits || raw[^1] == 'b';
        // For "kilobit" the prefix is everything before "bit"; for "gb" it is "g"; a unit ending
        // in neither, such as "k", keeps the whole text as its prefix.
        string prefix = bits ? lower[..lower.LastIndexOf("bit", StringComparison.Ordinal)]
                      : lower.EndsWith('b') ? lower[..^1]
                      : lower;

        // A lone "b" after stripping means one bit, and a lone "B" means bytes.
        if (prefix.Length == 0) return isBits ? Unit("bit") : Units[0];

        // A two-letter prefix is accepted only in the form "ki", "mi" and so on, which is what
        // marks the binary units; prefixes such as "kx" or "mega" are refused.
        bool binary = prefix.Length == 2 && prefix[1] == 'i';
        if (prefix.Length > 2 || (prefix.Length == 2 && !binary) || "kmgtp".IndexOf(prefix[0]) < 0)
            throw new InputException($"\"{symbol.Trim()}\" is not a size unit this tool knows. Use B, KB, MB, GB, TB, PB, KiB, MiB, GiB, TiB, PiB, or bit, kb, Mb, Gb, Tb.", 0, 0);

        char letter = char.ToUpperInvariant(prefix[0]);
        if (isBits)
        {
            // The bit units stop at terabits and have no binary forms, so "Pb" and "Kib" are
            // refused rather than matched to a byte unit.
            if (binary || letter == 'P') throw new InputException($"\"{symbol.Trim()}\" reads as a bit unit that this tool does not cover. For bytes, end the unit with a capital B.", 0, 0);
            // Kilobits is the one bit symbol with a lowercase prefix, so it cannot be built from
            // the capital letter the way "Mb" and "Gb" are.
            return Unit(letter == 'K' ? "kb" : $"{letter}b");
        }
        return Unit(binary ? $"{letter}iB" : $"{letter}B");
    }

    /// <summary>The unit with a given symbol. The list above always contains every unit FindUnit can settle on.</summary>
    private static ByteUnit Unit(string symbol) => Units.First(u => u.Symbol == symbol);

    /// <summary>
    /// Reads a number and its unit off one line, the unit optional and defaulting to bytes. The number may carry commas,
    /// underscores or spaces between its digits, and the unit is whatever follows it, so both "10 MB" and "10MB" are read.
    /// </summary>
    public static SizeReading Parse(string text)
    {
        var raw = (text ?? "").Trim();
        if (raw.Length == 0) throw new InputException("Type a size, for example 1.5 GiB or 2048.", 0, 0);

        // The number runs until the first character that cannot belong to it; a space stays in
        // only when a digit follows, so "1 048 576" is one number while the space in "10 MB" ends
        // it.
        int split = 0;
        while (split < raw.Length &&
               (raw[split] is >= '0' and <= '9' or '.' or '-' or '+' or ',' or '_' ||
                (raw[split] == ' ' && split + 1 < raw.Length && char.IsDigit(raw[split + 1]))))
            split++;

        var numberText = raw[..split].Trim();
        var unitText = raw[split..].Trim();

        if (numberText.Length == 0) throw new InputException("A size starts with a number, for example 10 MB.", 1, 1);
        // A leading minus is refused here; a plus sign passes through to the number parser as a
        // sign.
        if (numberText.StartsWith('-')) throw new InputException("A size cannot be negative.", 1, 1);

        var cleaned = numberText.Replace("_", "").Replace(" ", "");
        // A comma reads as a thousands separator, as in 1,048,576, and a full stop always marks the decimals.
        // The check for stray ones comes before handing the text to the number parser.
        if (cleaned.Contains(','))
        {
            // Only the part before the full stop is checked: "1,048,576.5" passes, while "1,5" and
            // "10,00" fail because every group after the first must hold exactly three digits.
            var groups = cleaned.Split('.')[0].TrimStart('+').Split(',');
            bool fine = groups[0].Length is >= 1 and <= 3 && groups.Skip(1).All(g => g.Length == 3);
            if (!fine)
                throw new InputException("The commas in that number are not in thousands positions. Use a full stop for decimals, for example 1.5.", 1, numberText.IndexOf(',') + 1);
            cleaned = cleaned.Replace(",", "");
        }
        // Thousands separators are not in the allowed styles, so any comma still left at this
        // point would make the parse fail.
        if (!decimal.TryParse(cleaned, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, Inv, out var value))
            throw new InputException($"\"{numberText}\" is not a number this tool can read.", 1, 1);

        var unit = FindUnit(unitText);
        decimal bytes;
        // Decimal multiplication throws instead of wrapping, so, for example, a huge count of
        // pebibytes becomes a readable error.
        try { bytes = value * unit.BytesPer; }
        catch (OverflowException) { throw new InputException("That size is too large for this tool.", 0, 0); }

        // The warning appears only when a lowercase b alone made the unit bits; a unit that spells
        // out "bit" or is "bit" itself gets no note.
        var note = unitText.Length == 0
            ? "No unit was given, so the number was read as bytes."
            : unit.IsBits && unit.Symbol != "bit" && !unitText.Contains("bit", StringComparison.OrdinalIgnoreCase)
                ? $"Read as {unit.Name} because the unit ends in a small b. Write a capital B for bytes."
                : "";
        return new SizeReading(value, unit, bytes, note);
    }

    /// <summary>
    /// Converts a displayed value from one unit to another. Going through bytes as the real figure makes the conversion exact
    /// in both directions, bar the limits of decimal; multiplying by a rounded power of two would let the two answers drift
    /// apart in the last few places, and converting back and forth is something people do.
    /// </summary>
    public static decimal Convert(decimal value, string fromUnit, string toUnit)
    {
        var a = FindUnit(fromUnit);
        var b = FindUnit(toUnit);
        // Multiplying before dividing keeps whole byte counts exact: 1.5 GiB to MiB is 1.5 ×
        // 1,073,741,824 / 1,048,576 = 1536 exactly.
        try { return value * a.BytesPer / b.BytesPer; }
        catch (OverflowException) { throw new InputException("That size is too large for this tool.", 0, 0); }
    }

    /// <summary>Every unit with what the figure is in it, bits included by default.</summary>
    public static IReadOnlyList<SizeRow> Table(decimal bytes, bool includeBits = true)
    {
        var rows = new List<SizeRow>();
        foreach (var u in Units)
        {
            if (u.IsBits && !includeBits) continue;
            var v = bytes / u.BytesPer;
            rows.Add(new SizeRow(u, v, $"{FormatValue(v)} {u.Symbol}"));
        }
        return rows;
    }

    /// <summary>The same, from a line of text read with Parse.</summary>
    public static IReadOnlyList<SizeRow> Table(string text, bool includeBits = true)
        => Table(Parse(text).Bytes, includeBits);

    /// <summary>
    /// A figure written out for a page, without trailing zeros. Values under one are kept to three significant figures;
    /// values over one to three decimal places, which is more exactness than any of these units deserves.
    /// </summary>
    public static string FormatValue(decimal v)
    {
        // Whole numbers, zero among them, are shown without a decimal point at all.
        if (v == decimal.Truncate(v)) return decimal.Truncate(v).ToString("0", Inv);
        var abs = Math.Abs(v);
        if (abs >= 1) return Math.Round(v, 3, MidpointRounding.AwayFromZero).ToString("0.###", Inv);

        int places = 3;
        // One more place is added for every leading zero after the point, so 0.000123 gets six
        // places and shows as 0.000123, and 0.0001234 shows as 0.000123; the cap of 27 stays
        // within decimal's 28 places of scale.
        for (decimal a = abs; a < 0.1m && places < 27; a *= 10, places++) { }
        return Math.Round(v, places, MidpointRounding.AwayFromZero).ToString("0." + new string('#', places), Inv);
    }

    /// <summary>
    /// A byte figure in the largest unit that holds at least one of it, for putting a plain number of bytes on a page as something
    /// a person can read: 1,536,000 is 1.46 MiB in the binary sense and 1.54 MB in the other. Binary or decimal is the caller's call,
    /// because a disk makes a different claim from memory.
    /// </summary>
    public static string Humanise(decimal bytes, bool binary)
    {
        ByteUnit best = Units[0];
        foreach (var u in Units)
            if (!u.IsBits && (u.Symbol == "B" || u.IsBinary == binary) && Math.Abs(bytes) >= u.BytesPer && u.BytesPer > best.BytesPer)
                best = u;
        var v = bytes / best.BytesPer;
        // Two decimal places at most, with trailing zeros dropped: 1,536,000 bytes gives 1.46 MiB
        // or 1.54 MB.
        var shown = v == decimal.Truncate(v) ? v.ToString("0", Inv) : Math.Round(v, 2, MidpointRounding.AwayFromZero).ToString("0.##", Inv);
        return $"{shown} {best.Symbol}";
    }

    /// <summary>Why the two differ, for the explanation the page carries rather than for a conversion to print.</summary>
    public const string KbVersusKib =
        "A kilobyte (KB) is 1,000 bytes and a kibibyte (KiB) is 1,024 bytes. Disk makers and network speeds count in thousands (KB, MB, GB); memory sizes and Windows count in 1,024s, and Windows labels those amounts KB, MB and GB all the same, which is why a 500 GB disk shows as about 465 GB.";
}
