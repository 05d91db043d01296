using System.Collections;
using System.Globalization;
using System.Text;
using QRCoder;
using QRCoder.Exceptions;

namespace Anvil.Core.Generate;

/// <summary>
/// How a QR code is drawn: how much damage it survives, how big its squares are, how wide its blank border is, and in what
/// colours.
/// </summary>
/// <param name="ModuleSize">The side of one square, in pixels. Must be between 1 and 64.</param>
/// <param name="QuietZone">The width of the blank border, in squares of code. Must be between 0 and 20.</param>
public sealed record QrOptions(
    QrErrorCorrection ErrorCorrection = QrErrorCorrection.Medium,
    int ModuleSize = 8,
    int QuietZone = 4,
    string DarkColour = "#000000",
    string LightColour = "#FFFFFF")
{
    /// <summary>
    /// The values the command line offers when options are left out, which is what everyone running the tool for the first
    /// time will be accepting.
    /// </summary>
    public static readonly QrOptions Default = new();
}

/// <summary>
/// A QR code as plain data: nothing drawn yet, just whether each square is dark.
/// </summary>
/// <param name="Size">The side of the code in squares, without the blank border. It is always 21 plus a multiple of 4.</param>
/// <param name="Version">The standard's version number, the one that says how much data fits; it is 1 to 40.</param>
/// <param name="Modules">
/// True where a square is dark, indexed by row and then column, with the blank border not included.
/// </param>
/// <remarks>
/// Kept separate from the drawing so that every picture format is drawn from the same squares.
/// </remarks>
public sealed record QrMatrix(int Size, int Version, bool[,] Modules);

/// <summary>
/// Turns text into a QR code, which is a square of dark and light squares that a phone camera turns back into the text.
/// </summary>
/// <remarks>
/// <para>
/// The code is worked out once, as a matrix, and the picture formats, PNG and SVG, are both drawn from it.
/// </para>
/// <para>
/// Protection is the one real choice. A code can still be read after a share of it has been damaged, because it carries a
/// fixed amount of redundancy, and that amount is what the levels here are.
/// </para>
/// </remarks>
public static partial class QrCodes
{
    /// <summary>
    /// Works out the squares of a QR code for some text.
    /// </summary>
    /// <param name="text">The text to put in it.</param>
    /// <param name="errorCorrection">How much damage the code survives.</param>
    /// <returns>The code as squares; the borders and the picture are made from it by other methods.</returns>
    /// <exception cref="InputException">
    /// There is no text to put in it, the text is cut in half by an unfinished surrogate pair, or it will not fit in a QR code
    /// at any size, which needs to be said in the words the command line gives rather than as a bare library error.
    /// </exception>
    public static QrMatrix Matrix(string text, QrErrorCorrection errorCorrection = QrErrorCorrection.Medium)
    {
        // Both null and empty are refused here, before any library call, so the caller always gets
        // the tool's own message.
        if (string.IsNullOrEmpty(text)) { throw new InputException("There is no text to put in the QR code."); }

        // Half of a surrogate pair has no UTF-8 form, so the text is refused here, with the place where it goes wrong.
        int bad = -1;
        // Each pair found whole is stepped over as one unit by the extra increment, so only a lone
        // half stops the loop.
        for (int i = 0; i < text.Length; i++)
        {
            if (char.IsSurrogate(text[i]))
            {
                // The position reported counts from one for the reader, while Locate is given the
                // zero-based index.
                if (Rune.TryGetRuneAt(text, i, out _)) { i++; } else { (int line, int column) = InputException.Locate(text, i); throw new InputException($"The character at position {i + 1} is half of a surrogate pair with no partner, so the text cannot be stored.", line, column); }
            }
        }

        // Pure ASCII text is left to the library's own choice of encoding; anything above 0x7F
        // forces UTF-8 so that characters outside ASCII survive the round trip.
        bool ascii = true;
        foreach (char character in text)
        {
            if (character > 0x7F) { ascii = false; break; }
        }

        // Any value outside the four named levels is a programming error, not bad user input, so
        // it throws an argument exception rather than an InputException.
        QRCodeGenerator.ECCLevel level = errorCorrection switch
        {
            QrErrorCorrection.Low => QRCodeGenerator.ECCLevel.L,
            QrErrorCorrection.Medium => QRCodeGenerator.ECCLevel.M,
            QrErrorCorrection.Quartile => QRCodeGenerator.ECCLevel.Q,
            QrErrorCorrection.High => QRCodeGenerator.ECCLevel.H,
            _ => throw new ArgumentOutOfRangeException(nameof(errorCorrection)),
        };

        try
        {
            using QRCodeGenerator generator = new();
            using QRCodeData data = generator.CreateQrCode(text, level, forceUtf8: !ascii, eciMode: QRCodeGenerator.EciMode.Default);

            // The library adds four squares of blank space all round. Taking that off first means that asking for "no quiet
            // zone" gives code with nothing round it, which is what the word means, rather than code with four squares
            // round it and another four put on top where the writers add theirs.
            int bare = data.ModuleMatrix.Count - 8;
            // The copy is square with side bare, leaving out four rows and four columns on each
            // edge of the library's matrix.
            bool[,] modules = new bool[bare, bare];
            for (int row = 0; row < bare; row++)
            {
                // Rows and columns both shift by four to skip the library's border, so row 0 here
                // is the first row of real code.
                BitArray line = data.ModuleMatrix[row + 4];
                for (int column = 0; column < bare; column++) { modules[row, column] = line[column + 4]; }
            }

            // Version follows from size by version × 4 + 17, so a bare side of 21 gives version 1
            // and 177 gives version 40; any other side would not divide evenly.
            return new QrMatrix(bare, (bare - 17) / 4, modules);
        }
        catch (DataTooLongException too)
        {
            // Said like this because someone running the tool needs the size and the ceiling, not a library error code.
            int bytes = Encoding.UTF8.GetByteCount(text);
            // Line and column are zero because the fault is the length of the whole text, not a
            // place in it.
            throw new InputException($"The text is too long for a QR code at this protection level: it is {bytes} bytes, and the largest code holds {MaxBytes(errorCorrection)}. Shorten it or lower the error correction.", 0, 0, too);
        }
    }

    /// <summary>
    /// The byte capacities at version 40, at which a code is as big as the format goes, per protection level.
    /// </summary>
    /// <param name="level">The protection asked for.</param>
    /// <returns>How many bytes one code at that level holds at its largest.</returns>
    /// <remarks>
    /// These are the standard's published figures, stood for here only so that the message saying the text is too long can
    /// say what the ceiling is rather than just that there is one.
    /// </remarks>
    private static int MaxBytes(QrErrorCorrection level) => level switch
    {
        QrErrorCorrection.Low => 2953,
        QrErrorCorrection.Medium => 2331,
        QrErrorCorrection.Quartile => 1663,
        _ => 1273,
    };

    /// <summary>
    /// Draws a QR code as a PNG image.
    /// </summary>
    /// <param name="text">The text to put in it.</param>
    /// <param name="options">How big the squares are, how deep the border is, and in what colours.</param>
    /// <returns>The whole picture file as bytes.</returns>
    /// <exception cref="InputException">Anything <see cref="Matrix"/> or the size checks would say.</exception>
    /// <remarks>
    /// Drawn by hand, chunk by chunk, rather than through a second library.
    /// </remarks>
    public static byte[] Png(string text, QrOptions? options = null)
    {
        options ??= QrOptions.Default;
        return Png(Matrix(text, options.ErrorCorrection), options);
    }

    /// <summary>
    /// Writes one PNG chunk: its length, its four-letter name, its bytes, and a CRC-32 over the name and the bytes.
    /// </summary>
    /// <param name="png">The file being built.</param>
    /// <param name="type">The four-letter name of the chunk.</param>
    /// <param name="data">The bytes of the chunk, which may be empty.</param>
    private static void Chunk(Stream png, string type, ReadOnlySpan<byte> data)
    {
        Span<byte> four = stackalloc byte[4];
        // PNG stores chunk lengths big-endian, whatever the machine's byte order.
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(four, data.Length);
        png.Write(four);

        Span<byte> name = stackalloc byte[4];
        // Type must be exactly four ASCII characters; the span has room for four bytes and no
        // more.
        Encoding.ASCII.GetBytes(type, name);
        png.Write(name);
        png.Write(data);

        // The CRC starts at all ones and covers the four name bytes and then the data, but not the
        // length, which is how PNG defines it.
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(four, Crypto.Crc32.Finish(Crypto.Crc32.Update(Crypto.Crc32.Update(uint.MaxValue, name), data)));
        png.Write(four);
    }

    /// <summary>
    /// Draws a QR code as an SVG image, for anything that wants to stay crisp as it is made large.
    /// </summary>
    /// <param name="text">The text to put in it.</param>
    /// <param name="options">How big the squares are, how deep the border is, and in what colours.</param>
    /// <returns>The SVG text.</returns>
    /// <exception cref="InputException">Anything <see cref="Matrix"/> or <see cref="Svg(QrMatrix, QrOptions?)"/> would say.</exception>
    public static string Svg(string text, QrOptions? options = null)
    {
        options ??= QrOptions.Default;
        return Svg(Matrix(text, options.ErrorCorrection), options);
    }

    /// <summary>
    /// Draws QR code as SVG, which stays sharp at any size because the squares are drawn exactly rather than met by the edges
    /// of pixels.
    /// </summary>
    /// <param name="matrix">The code to draw, from <see cref="Matrix"/>.</param>
    /// <param name="options">How big the squares are, how deep the border is, and in what colours; the protection level is not used here, since the code is already made.</param>
    /// <returns>The SVG text, on one line, with each run of dark squares in a row drawn as one piece of a single path.</returns>
    /// <exception cref="InputException">A size or border outside the range the command line promises, or a colour that is not a hex colour.</exception>
    public static string Svg(QrMatrix matrix, QrOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(matrix);
        options ??= QrOptions.Default;
        // Sizes are checked before anything is built, so a bad option never produces half a file.
        Check(options);

        string dark = Hex(Colour(options.DarkColour, "dark"));
        string light = Hex(Colour(options.LightColour, "light"));
        int border = options.QuietZone;
        int sides = matrix.Size + 2 * border;
        // With the defaults, a version 1 code is 21 + 2 × 4 = 29 squares a side, and 29 × 8 = 232
        // pixels.
        int pixels = sides * options.ModuleSize;

        // Invariant culture for the numbers, because a comma where a decimal point should be is a malformed file.
        CultureInfo c = CultureInfo.InvariantCulture;
        StringBuilder svg = new();
        // The view box is counted in squares and the width in pixels, so one unit of the path is
        // one square scaled up by ModuleSize.
        svg.Append(c, $"<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 {sides} {sides}\" width=\"{pixels}\" height=\"{pixels}\" shape-rendering=\"crispEdges\">");
        // The light background covers the border as well as the code, so the quiet zone is drawn
        // rather than left transparent.
        svg.Append(c, $"<rect width=\"{sides}\" height=\"{sides}\" fill=\"{light}\"/>");
        svg.Append(c, $"<path fill=\"{dark}\" d=\"");

        // Run-length along each row, so a run of dark squares is one piece of the path rather than one piece apiece.
        for (int row = 0; row < matrix.Size; row++)
        {
            int column = 0;
            while (column < matrix.Size)
            {
                // Light squares draw nothing, since the background already shows through.
                if (!matrix.Modules[row, column]) { column++; continue; }
                int start = column;
                // Column ends one past the last dark square, so column minus start is the run's
                // length.
                while (column < matrix.Size && matrix.Modules[row, column]) { column++; }
                // Each run is a rectangle one square high: a move to its corner, across by its
                // length, down one, back, and closed.
                svg.Append(c, $"M{start + border},{row + border}h{column - start}v1h-{column - start}z");
            }
        }

        svg.Append("\"/></svg>");
        return svg.ToString();
    }

    /// <summary>
    /// Refuses a square size or a border outside the range the command line promises, saying plainly which one and why.
    /// </summary>
    /// <param name="o">The options to check.</param>
    private static void Check(QrOptions o)
    {
        // The bounds are inclusive at both ends, matching the ranges given in QrOptions.
        if (o.ModuleSize < 1 || o.ModuleSize > 64) { throw new InputException($"The size of a square must be between 1 and 64 pixels; {o.ModuleSize} was asked for."); }
        if (o.QuietZone < 0 || o.QuietZone > 20) { throw new InputException($"The blank border must be between 0 and 20 squares; {o.QuietZone} was asked for."); }
    }

    /// <summary>
    /// Reads a colour written as three or six hex digits.
    /// </summary>
    /// <param name="text">The colour.</param>
    /// <param name="which"><c>dark</c> or <c>light</c>, which only the message needs in order to be clear.</param>
    /// <returns>The three channels.</returns>
    /// <exception cref="InputException">It is not three or six hex digits, with an optional leading <c>#</c>.</exception>
    private static (byte Red, byte Green, byte Blue) Colour(string text, string which)
    {
        // Null is read as empty, so it fails the length check with the same message as any other
        // bad colour.
        string value = (text ?? "").Trim();
        if (value.StartsWith('#')) { value = value[1..]; }
        // Three digits are doubled one by one, so "#F80" becomes "FF8800".
        if (value.Length == 3) { value = string.Concat(value[0], value[0], value[1], value[1], value[2], value[2]); }

        // IsAsciiHexDigit allows both cases of the letters A to F, and nothing else, so
        // Convert.ToByte below cannot fail.
        if (value.Length != 6 || !value.All(char.IsAsciiHexDigit))
        {
            throw new InputException($"The {which} colour \"{text}\" is not a colour. Write it as #RRGGBB, for example #000000 for black.");
        }

        return (Convert.ToByte(value[0..2], 16), Convert.ToByte(value[2..4], 16), Convert.ToByte(value[4..], 16));
    }

    /// <summary>
    /// Renders three channels as <c>#RRGGBB</c>, which the SVG attributes take.
    /// </summary>
    /// <param name="colour">Red, green, blue.</param>
    /// <returns>The hex text.</returns>
    private static string Hex((byte Red, byte Green, byte Blue) colour)
        => $"#{colour.Red:X2}{colour.Green:X2}{colour.Blue:X2}";
}
