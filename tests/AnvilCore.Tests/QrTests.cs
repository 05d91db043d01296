using System.Buffers.Binary;
using System.IO.Compression;
using Anvil.Core.Generate;

namespace Anvil.Core.Tests;

public class QrTests
{
    [Fact]
    public void PngIsTheMatrixAtItsScaleAndMargin()
    {
        // As the QR tool calls it: the matrix first, then the PNG of it.
        var options = new QrOptions(QrErrorCorrection.Medium, 3, 2);
        var matrix = QrCodes.Matrix("https://example.org", options.ErrorCorrection);
        var png = QrCodes.Png(matrix, options);

        Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, png[..8]);
        int side = (matrix.Size + 2 * 2) * 3;
        Assert.Equal("IHDR", System.Text.Encoding.ASCII.GetString(png, 12, 4));
        Assert.Equal(side, BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16)));
        Assert.Equal(side, BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20)));

        // Walk the chunks to the image data and inflate it: one filter byte and one bit a pixel per line.
        var pixels = new MemoryStream();
        for (int at = 8; at < png.Length;)
        {
            int length = BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(at));
            if (System.Text.Encoding.ASCII.GetString(png, at + 4, 4) == "IDAT") pixels.Write(png, at + 8, length);
            at += 12 + length;
        }
        pixels.Position = 0;
        var rows = new MemoryStream();
        new ZLibStream(pixels, CompressionMode.Decompress).CopyTo(rows);
        var image = rows.ToArray();
        int stride = 1 + (side + 7) / 8;
        Assert.Equal(side * stride, image.Length);

        // The finder pattern's top-left square is dark, and the margin before it is light.
        bool Dark(int x, int y) => (image[y * stride + 1 + x / 8] & (0x80 >> (x % 8))) != 0;
        Assert.True(Dark(2 * 3, 2 * 3));
        Assert.False(Dark(2 * 3 - 1, 2 * 3));
    }
}
