using System.Buffers.Binary;
using System.IO.Compression;

namespace Anvil.Core.Generate;

public static partial class QrCodes
{
    /// <summary>
    /// Draws a QR code as a PNG image: two colours, one bit a pixel.
    /// </summary>
    /// <param name="matrix">The code to draw, from <see cref="Matrix"/>.</param>
    /// <param name="options">How big the squares are, how deep the border is, and in what colours; the protection level is not used here, since the code is already made.</param>
    /// <returns>The whole picture file as bytes, (size + 2 × border) × square size pixels a side.</returns>
    /// <exception cref="InputException">A size or border outside the range the command line promises, or a colour that is not a hex colour.</exception>
    public static byte[] Png(QrMatrix matrix, QrOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(matrix);
        options ??= QrOptions.Default;
        // Sizes are checked before anything is built, so a bad option never produces half a file.
        Check(options);

        var dark = Colour(options.DarkColour, "dark");
        var light = Colour(options.LightColour, "light");
        int border = options.QuietZone;
        int scale = options.ModuleSize;
        int pixels = (matrix.Size + 2 * border) * scale;

        using MemoryStream png = new();
        png.Write([0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A]);

        // Width and height, then a bit depth of 1 and colour type 3, a palette; compression,
        // filter and interlacing are all method 0.
        Span<byte> header = stackalloc byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, pixels);
        BinaryPrimitives.WriteInt32BigEndian(header[4..], pixels);
        header[8] = 1;
        header[9] = 3;
        Chunk(png, "IHDR", header);
        // Index 0 is the light colour and index 1 the dark, so a set bit is a dark pixel.
        Chunk(png, "PLTE", [light.Red, light.Green, light.Blue, dark.Red, dark.Green, dark.Blue]);

        using MemoryStream packed = new();
        using (ZLibStream zlib = new(packed, CompressionLevel.Optimal, leaveOpen: true))
        {
            // Each line is filter type 0, none, then one bit a pixel, high bit first.
            byte[] line = new byte[1 + (pixels + 7) / 8];
            for (int y = 0; y < pixels; y++)
            {
                // The pixel lines of one row of squares are all alike, so a line is drawn once a row.
                if (y % scale == 0)
                {
                    Array.Clear(line);
                    int row = y / scale - border;
                    for (int x = 0; x < pixels && row >= 0 && row < matrix.Size; x++)
                    {
                        int column = x / scale - border;
                        if (column >= 0 && column < matrix.Size && matrix.Modules[row, column]) { line[1 + x / 8] |= (byte)(0x80 >> (x % 8)); }
                    }
                }
                zlib.Write(line);
            }
        }

        Chunk(png, "IDAT", packed.GetBuffer().AsSpan(0, (int)packed.Length));
        Chunk(png, "IEND", ReadOnlySpan<byte>.Empty);
        return png.ToArray();
    }
}
