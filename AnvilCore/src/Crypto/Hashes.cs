using System.Buffers.Binary;
using System.Linq;
using System.Security.Cryptography;
using Anvil.Core.Encode;

namespace Anvil.Core.Crypto;

/// <summary>Everything <see cref="Hashes.Info" /> says about one kind of hash.</summary>
public sealed record HashInfo(
    HashKind Kind,
    /// <summary>The conventional name: <c>SHA-256</c>.</summary>
    string Name,
    int Bits,
    bool SafeForSecurity,
    /// <summary>A warning for the user, or <c>null</c> for a real hash.</summary>
    string? Warning);

/// <summary>The verdict on an expected value pasted from a place you may trust.</summary>
public sealed record HashComparison(
    bool Matches,
    /// <summary>The form the expected value arrived in: <c>hexadecimal</c> or <c>Base64</c>.</summary>
    string Form,
    /// <summary>The algorithms whose output has the length of the expected value.</summary>
    IReadOnlyList<HashKind> SuggestedAlgorithms,
    /// <summary>A sentence for the user: whether it matched, and if not, which length the value was.</summary>
    string Summary);

/// <summary>
/// Digests, keyed MACs and checksums.
/// </summary>
/// <remarks>
/// <para>
/// The hash and HMAC come from the operating system. Large inputs are hashed in chunks of 1 MiB, so they
/// are not held in memory whole.
/// </para>
/// <para>
/// They are hashed several at a time. A disk is slow to read, and a computer can usually hash faster
/// than a disk can produce data, so reading a file once and feeding every hasher gives the same numbers
/// as reading it once per hash, for less.
/// </para>
/// </remarks>
public static class Hashes
{
    private const int Chunk = 1048576;

    /// <summary>Every kind there is, in the order they are offered.</summary>
    public static IReadOnlyList<HashKind> All { get; } =
        [HashKind.Md5, HashKind.Sha1, HashKind.Sha256, HashKind.Sha384, HashKind.Sha512, HashKind.Crc32];

    /// <summary>What a kind is called and how long its value is, with the kind's own caveat.</summary>
    public static HashInfo Info(HashKind kind) => kind switch
    {
        HashKind.Md5 => new HashInfo(kind, "MD5", 128, false,
            "MD5 is broken: two different files with the same MD5 can be made on purpose. Fine for spotting accidental "
            + "damage, not for security."),
        HashKind.Sha1 => new HashInfo(kind, "SHA-1", 160, false,
            "SHA-1 is broken: two different files with the same SHA-1 have been made on purpose. Fine for spotting accidental "
            + "damage, not for security."),
        HashKind.Sha256 => new HashInfo(kind, "SHA-256", 256, true, null),
        HashKind.Sha384 => new HashInfo(kind, "SHA-384", 384, true, null),
        HashKind.Sha512 => new HashInfo(kind, "SHA-512", 512, true, null),
        HashKind.Crc32 => new HashInfo(kind, "CRC32", 32, false,
            "CRC32 is a checksum, not a hash: it catches accidental damage only, and anyone can make a different file with "
            + "the same CRC32."),
        _ => throw new ArgumentOutOfRangeException(nameof(kind))
    };

    /// <summary>Hashes one buffer. For a file, or anything that will not fit in memory, use <see cref="Compute(HashKind, Stream, Work)" />.</summary>
    public static byte[] Compute(HashKind kind, ReadOnlySpan<byte> data) => kind switch
    {
        HashKind.Md5 => MD5.HashData(data),
        HashKind.Sha1 => SHA1.HashData(data),
        HashKind.Sha256 => SHA256.HashData(data),
        HashKind.Sha384 => SHA384.HashData(data),
        HashKind.Sha512 => SHA512.HashData(data),
        HashKind.Crc32 => CrcBytes(Crc32.Compute(data)),
        _ => throw new ArgumentOutOfRangeException(nameof(kind))
    };

    /// <summary>Hashes one buffer and gives the value as hexadecimal.</summary>
    public static string ComputeHex(HashKind kind, ReadOnlySpan<byte> data, bool upperCase = false)
        => HexCodec.Encode(Compute(kind, data), new HexOptions(upperCase, HexSeparator.None, false));

    /// <summary>
    /// Hashes a stream, from where it stands to its end, without holding more than 1 MiB of it in memory.
    /// </summary>
    public static byte[] Compute(HashKind kind, Stream input, Work? work = null)
        => ComputeMany(input, [kind], work)[kind];

    /// <summary>
    /// Hashes a stream once and gives back one answer per kind.
    /// </summary>
    /// <remarks>
    /// <para><paramref name="kinds" /> names what to hash with; leave it empty for every kind there is.</para>
    /// <para>
    /// A file is read in 1 MiB pieces and each piece is given to every hasher in turn, so the file
    /// is read once rather than once per kind. An incremental hasher produces the same bytes from
    /// many pieces as it would from one call, which is what makes the chunking safe however a file
    /// happens to be cut up.
    /// </para>
    /// <para>
    /// The answer is a dictionary keyed by kind rather than a list because callers want "the MD5",
    /// not "the first of what I asked for".
    /// </para>
    /// </remarks>
    public static IReadOnlyDictionary<HashKind, byte[]> ComputeMany(
        Stream input, IReadOnlyList<HashKind>? kinds = null, Work? work = null)
    {
        ArgumentNullException.ThrowIfNull(input);
        if (kinds is null || kinds.Count == 0) kinds = All;
        work ??= Work.None;

        // CRC32 is not an IncrementalHash. It comes out of Crc32 as it is read, with bytes rather than
        // a number so it can sit alongside the others in the same dictionary.
        var hashers = new List<(HashKind Kind, IncrementalHash Hash)>();
        try
        {
            var crcWanted = false;
            uint crc = Crc32.Start;
            // Duplicates are dropped so that no kind gets two hashers and no hasher reads the data
            // twice; an empty or null list has already become every kind.
            foreach (var kind in kinds.Distinct())
            {
                if (kind == HashKind.Crc32) crcWanted = true;
                else hashers.Add((kind, IncrementalHash.CreateHash(AlgorithmName(kind))));
            }

            ReadAll(input, work, chunk =>
            {
                // Every hasher sees the same span before the next read overwrites the buffer, so
                // each one must consume the chunk here and keep no reference to it.
                foreach (var (_, hash) in hashers) hash.AppendData(chunk);
                if (crcWanted) crc = Crc32.Update(crc, chunk);
            });

            var results = new Dictionary<HashKind, byte[]>();
            // GetHashAndReset ends each hasher's input; it runs only after the whole stream has
            // been read.
            foreach (var (kind, hash) in hashers) results[kind] = hash.GetHashAndReset();
            if (crcWanted) results[HashKind.Crc32] = CrcBytes(Crc32.Finish(crc));
            return results;
        }
        finally
        {
            // Hashers created before a failure, including a cancellation from work.Check, are
            // still released here because the list is filled inside the try.
            foreach (var (_, hash) in hashers) hash.Dispose();
        }
    }

    /// <summary>The CRC32 of one buffer, as a number.</summary>
    public static uint Crc32Of(ReadOnlySpan<byte> data) => Crc32.Compute(data);

    private static byte[] CrcBytes(uint crc)
    {
        var bytes = new byte[4];
        // Big-endian keeps the most significant byte first, which is the order people read a CRC
        // in; little-endian would make pasted CRC values never match.
        BinaryPrimitives.WriteUInt32BigEndian(bytes, crc);
        return bytes;
    }

    private delegate void ChunkHandler(ReadOnlySpan<byte> chunk);

    private static void ReadAll(Stream input, Work work, ChunkHandler handle)
    {
        // A stream that cannot seek reports a total of zero, so progress for it carries bytes done
        // with no known end. For a seekable stream only what lies past the current position
        // counts.
        var total = input.CanSeek ? input.Length - input.Position : 0L;
        long done = 0;
        var buffer = new byte[Chunk];
        while (true)
        {
            // Checked before each read, so cancellation takes effect within one chunk of 1 MiB.
            work.Check();
            int read = input.Read(buffer, 0, buffer.Length);
            // A read of zero bytes is the only end signal; a short read in the middle is handled
            // like any other chunk.
            if (read == 0) break;
            handle(buffer.AsSpan(0, read));
            done += read;
            work.Report(done, total);
        }
        // Reported as finished even when the total was unknown or the stream was empty.
        work.Report(1d);
    }

    /// <summary>
    /// CRC32 has no HashAlgorithmName and falls through to the error. ComputeMany never reaches it,
    /// because CRC32 is split off before hashers are created.
    /// </summary>
    private static HashAlgorithmName AlgorithmName(HashKind kind) => kind switch
    {
        HashKind.Md5 => HashAlgorithmName.MD5,
        HashKind.Sha1 => HashAlgorithmName.SHA1,
        HashKind.Sha256 => HashAlgorithmName.SHA256,
        HashKind.Sha384 => HashAlgorithmName.SHA384,
        HashKind.Sha512 => HashAlgorithmName.SHA512,
        _ => throw new InputException(
            "HMAC needs a real hash (MD5, SHA-1, SHA-256, SHA-384 or SHA-512). CRC32 is a checksum and cannot be used "
            + "with a key.")
    };

    /// <summary>The keyed hash of one buffer.</summary>
    public static byte[] Hmac(HashKind kind, ReadOnlySpan<byte> key, ReadOnlySpan<byte> data)
    {
        using var hmac = IncrementalHash.CreateHMAC(AlgorithmName(kind), key);
        hmac.AppendData(data);
        return hmac.GetHashAndReset();
    }

    /// <summary>The keyed hash of a stream, without holding it in memory whole.</summary>
    public static byte[] Hmac(HashKind kind, ReadOnlySpan<byte> key, Stream input, Work? work = null)
    {
        ArgumentNullException.ThrowIfNull(input);
        using var hmac = IncrementalHash.CreateHMAC(AlgorithmName(kind), key);
        ReadAll(input, work ?? Work.None, chunk => hmac.AppendData(chunk));
        return hmac.GetHashAndReset();
    }

    /// <summary>Turns a key as the user wrote it into the bytes it stands for.</summary>
    public static byte[] ParseKey(string key, KeyFormat format)
    {
        // A null key is treated as empty, which gives zero key bytes in every format.
        key ??= "";
        return format switch
        {
            KeyFormat.Text => System.Text.Encoding.UTF8.GetBytes(key),
            KeyFormat.Hex => HexCodec.Decode(key),
            KeyFormat.Base64 => Base64Codec.Decode(key),
            _ => throw new ArgumentOutOfRangeException(nameof(format))
        };
    }

    /// <summary>
    /// Decides whether a value someone read out is the hash that was computed.
    /// </summary>
    /// <remarks>
    /// <para>
    /// This exists because this is where the trouble is. A hash comes in two ways of writing
    /// it, hexadecimal and Base64, but the place quoting one has a say in which, and it is
    /// rarely the way the computer has. And while comparing two hexadecimal strings is the one
    /// comparison everyone knows, it is the one they are happy to do badly: <c>HashA[..6] ==
    /// HashB[..6]</c> is what gets written, because checking a few characters feels like a
    /// check. It is not one, and the whole appeal of a hash is that changing <em>anything</em>
    /// changes <em>all</em> of it.
    /// </para>
    /// <para>
    /// So: accepted in either form, and compared whole, in constant time, without saying where
    /// two of them differ.
    /// </para>
    /// </remarks>
    public static HashComparison Compare(ReadOnlySpan<byte> actual, string expected)
    {
        var text = (expected ?? "").Trim();
        if (text.Length == 0)
            throw new InputException("There is no expected value to compare with. Paste the hash you were given.");

        // A value may arrive labelled, as in "SHA256 = abc123" or "sha256: abc123". The label is dropped and
        // only the value after it is compared; the label is not checked against the hash that was computed.
        foreach (var prefix in new[] { "sha-256", "sha256", "sha-384", "sha384", "sha-512", "sha512", "sha-1", "sha1", "md5", "crc-32", "crc32" })
        {
            // Longer spellings are listed before their shorter forms, so "sha-256" is tried ahead
            // of "sha-1", and "sha256" is never read as "sha" followed by other text.
            if (!text.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
            var rest = text[prefix.Length..].TrimStart();
            // A prefix counts as a label only when a separator follows it. A hex value that merely
            // begins with letters is otherwise left alone, since no listed label is entirely hex
            // digits except none starting "md5".
            if (rest.Length > 0 && rest[0] is '-' or ':' or '=')
            {
                text = rest[1..].Trim();
                break;
            }
        }

        byte[]? hex = null;
        byte[]? base64 = null;

        var digits = new System.Text.StringBuilder(text.Length);
        // Spaces, dashes and colons are removed for the hex reading only, so "AB:CD:EF" and "ab cd
        // ef" both read as three bytes. Base64 is decoded from the text as it stands.
        foreach (var c in text)
            if (!char.IsWhiteSpace(c) && c != '-' && c != ':') digits.Append(c);
        var hexText = digits.ToString();
        // The "0x" prefix is removed after the separators, so "0x ab cd" still reads as two bytes.
        if (hexText.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) hexText = hexText[2..];

        // Hexadecimal is read only when every character is a hex digit and there is an even number of
        // them, which is what `Convert.FromHexString` needs. Base64 is tried as well, because hexadecimal
        // text is often valid Base64 too (`deadbeef` is), and the comparison below decides which was meant.
        if (hexText.Length > 0 && hexText.Length % 2 == 0 && hexText.All(char.IsAsciiHexDigit))
            hex = Convert.FromHexString(hexText);

        try { base64 = Base64Codec.Decode(text); }
        catch (InputException) { /* not Base64, which is fine: it might have been hex */ }
        // A Base64 decode that yields no bytes is treated as no reading at all.
        if (base64 is { Length: 0 }) base64 = null;

        if (hex is null && base64 is null)
            throw new InputException(
                "The expected value is neither hexadecimal nor Base64, so it cannot be a hash. "
                + "Check that all of it was copied, and nothing else.");

        // Compared in constant time, the way a comparison against a secret is done, so that how long a
        // match takes says nothing about how much of it is right.
        bool hexMatch  = hex  is not null && CryptographicOperations.FixedTimeEquals(hex, actual);
        // FixedTimeEquals returns false at once when the lengths differ; only equal-length inputs
        // are compared in constant time.
        bool b64Match  = base64 is not null && CryptographicOperations.FixedTimeEquals(base64, actual);
        var matched = hexMatch || b64Match;

        // The form reported is the one that matched. When neither matched, hexadecimal is preferred
        // whenever the value could be read as it.
        bool asHex = hexMatch || (!b64Match && hex is not null);
        // At least one of hex and base64 is set here, and asHex is true only when hex is set, so
        // neither branch dereferences null.
        var reading = asHex ? hex! : base64!;
        var form = asHex ? "hexadecimal" : "Base64";

        // The length comes from the reading that is reported, so 64 hex digits give 32 bytes and
        // 256 bits, which Suggest maps to SHA-256.
        var bits = reading.Length * 8;
        var suggestions = Suggest(reading.Length);
        var readingSummary = suggestions.Count > 0
            ? $"The expected value is {bits} bits long, the length of {string.Join(" or ", suggestions.Select(k => Info(k).Name))}."
            : $"The expected value is {bits} bits long, which is not the length of any of the hashes here.";

        string summary;
        if (matched) summary = "Match.";
        else if (reading.Length != actual.Length)
            summary = $"No match. {readingSummary} The computed hash is {actual.Length * 8} bits long, so a different "
                      + "algorithm was probably used.";
        else
            summary = "No match. The lengths agree but the values differ.";

        return new HashComparison(matched, form, suggestions, summary);
    }

    /// <summary>
    /// The algorithms whose output is this many bytes.
    /// </summary>
    private static IReadOnlyList<HashKind> Suggest(int bytes) => bytes switch
    {
        4 => [HashKind.Crc32],
        16 => [HashKind.Md5],
        20 => [HashKind.Sha1],
        32 => [HashKind.Sha256],
        48 => [HashKind.Sha384],
        64 => [HashKind.Sha512],
        _ => []
    };
}

/// <summary>
/// CRC32, the checksum zip and gzip and PNG chunks carry, the same one.
/// </summary>
/// <remarks>
/// The reversed polynomial <c>0xEDB88320</c> over bytes as they stand, an initial value of all one
/// bits, and a final complement: the parameters that make "123456789" come out as <c>CBF43926</c>.
/// </remarks>
internal static class Crc32
{
    private static readonly uint[] Table = BuildTable();

    public const uint Start = 0xFFFFFFFF;

    private static uint[] BuildTable()
    {
        var table = new uint[256];
        for (uint i = 0; i < 256; i++)
        {
            var entry = i;
            // Each table entry is the byte put through eight shift-and-xor steps with the reversed
            // polynomial, which lets Update handle a whole byte in one lookup.
            for (var bit = 0; bit < 8; bit++) entry = (entry & 1) != 0 ? 0xEDB88320 ^ (entry >> 1) : entry >> 1;
            table[i] = entry;
        }
        return table;
    }

    /// <summary>Carries the checksum across one chunk. Feed it <see cref="Start" /> and then <see cref="Finish" />.</summary>
    public static uint Update(uint crc, ReadOnlySpan<byte> data)
    {
        // The low byte of the running value, xored with the input byte, picks the table entry; the
        // rest shifts down. Carrying the value between calls is what lets chunks be fed one by
        // one.
        foreach (var b in data) crc = Table[(crc ^ b) & 0xFF] ^ (crc >> 8);
        return crc;
    }

    /// <summary>
    /// The final complement is applied once, at the end of the whole input, not after each chunk.
    /// </summary>
    public static uint Finish(uint crc) => crc ^ Start;

    /// <summary>The checksum of a whole buffer.</summary>
    public static uint Compute(ReadOnlySpan<byte> data) => Finish(Update(Start, data));
}
