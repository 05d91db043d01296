using System.IO;
using System.IO.Compression;

namespace Anvil.Core.Encode;

/// <summary>The compressed formats: gzip (RFC 1952), zlib (RFC 1950), raw Deflate (RFC 1951) and Brotli (RFC 7932).</summary>
public enum CompressionFormat { Gzip, Zlib, Deflate, Brotli }

/// <summary>
/// Compressing and decompressing bytes with .NET's own streams, in chunks so a large file can be
/// cancelled and shows progress.
/// </summary>
public static class Compression
{
    private const int Chunk = 1 << 20;

    /// <summary>Compress <paramref name="data"/> in the given format at the given effort.</summary>
    public static byte[] Compress(byte[] data, CompressionFormat format, CompressionLevel level, Work? work = null)
    {
        work ??= Work.None;
        var output = new MemoryStream();
        using (var stream = Open(output, format, level))
        {
            for (int at = 0; at < data.Length; at += Chunk)
            {
                work.Check();
                stream.Write(data, at, Math.Min(Chunk, data.Length - at));
                work.Report(at, data.Length);
            }
        }
        work.Report(1.0);
        return output.ToArray();
    }

    /// <summary>
    /// Gzip or zlib by their headers: gzip opens with 1F 8B 08; zlib with a Deflate method byte
    /// (low nibble 8, window at most 32 KB) whose two header bytes, read as one number, divide by 31.
    /// Raw Deflate and Brotli carry no signature, so they give null, as does anything else.
    /// </summary>
    public static CompressionFormat? Detect(byte[] data)
    {
        if (data == null || data.Length < 2) return null;
        if (data.Length >= 3 && data[0] == 0x1F && data[1] == 0x8B && data[2] == 0x08) return CompressionFormat.Gzip;
        if ((data[0] & 0x0F) == 8 && data[0] >> 4 <= 7 && (data[0] << 8 | data[1]) % 31 == 0) return CompressionFormat.Zlib;
        return null;
    }

    /// <summary>Decompress <paramref name="data"/>; data that is not valid in the format is an <see cref="InputException"/>.</summary>
    public static byte[] Decompress(byte[] data, CompressionFormat format, Work? work = null)
    {
        work ??= Work.None;
        var output = new MemoryStream();
        var input = new MemoryStream(data, writable: false);
        try
        {
            using var stream = Open(input, format, null);
            var buffer = new byte[Chunk];
            int read;
            while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                work.Check();
                output.Write(buffer, 0, read);
                work.Report(input.Position, data.Length);
            }
        }
        // Brotli reports bad data as an InvalidOperationException, the others as InvalidDataException.
        catch (Exception ex) when (ex is InvalidDataException or InvalidOperationException)
        {
            throw new InputException($"This is not valid {Name(format)} data. It may be in another format, or damaged.", inner: ex);
        }
        work.Report(1.0);
        return output.ToArray();
    }

    /// <summary>A compressing stream when a level is given, else a decompressing one.</summary>
    private static Stream Open(Stream inner, CompressionFormat format, CompressionLevel? level) => format switch
    {
        CompressionFormat.Gzip => level is { } l ? new GZipStream(inner, l, true) : new GZipStream(inner, CompressionMode.Decompress),
        CompressionFormat.Zlib => level is { } l ? new ZLibStream(inner, l, true) : new ZLibStream(inner, CompressionMode.Decompress),
        CompressionFormat.Deflate => level is { } l ? new DeflateStream(inner, l, true) : new DeflateStream(inner, CompressionMode.Decompress),
        _ => level is { } l ? new BrotliStream(inner, l, true) : new BrotliStream(inner, CompressionMode.Decompress),
    };

    private static string Name(CompressionFormat format) => format switch
    {
        CompressionFormat.Gzip => "gzip", CompressionFormat.Zlib => "zlib", CompressionFormat.Deflate => "raw Deflate", _ => "Brotli",
    };
}
