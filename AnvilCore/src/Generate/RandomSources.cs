namespace Anvil.Core.Generate;

/// <summary>
/// Where the random bytes come from, kept separate from using them so that the arithmetic can be tested with a source that
/// gives the same bytes every time, which the operating system's never does.
/// </summary>
public interface IRandomSource
{
    /// <summary>Fills a span with bytes that nothing else could have predicted.</summary>
    /// <param name="buffer">The span to fill.</param>
    void Fill(Span<byte> buffer);
}

/// <summary>
/// The operating system's random bytes, which are what make a password or a key worth something at all.
/// </summary>
/// <remarks>
/// A clock, a process id and a globally unique identifier all look random and are none of them, so anything generated with
/// them is the same again on the next machine or the day after; this is the one source anvil uses for anything that has to
/// be a secret.
/// </remarks>
public sealed class SecureRandomSource : IRandomSource
{
    private SecureRandomSource() { }

    /// <summary>
    /// The operating system's source, returned for everything that does not bring its own and is shared, since asking for a
    /// source has no state.
    /// </summary>
    public static readonly SecureRandomSource Instance = new();

    /// <summary>
    /// Asks the operating system for unpredictable bytes.
    /// </summary>
    /// <param name="buffer">The span to fill; it is filled whole.</param>
    public void Fill(Span<byte> buffer) => System.Security.Cryptography.RandomNumberGenerator.Fill(buffer);
}

/// <summary>
/// Unpredictable numbers handed out in order, taken from bytes gathered in bulk so that asking for many of them costs one
/// trip to the system rather than one apiece.
/// </summary>
/// <remarks>
/// The rule this exists for: <c>next() % count</c> is biased, and a password that leans towards the start of its alphabet
/// is a weaker password, so every number here is rejected and redrawn until it falls where nothing is less likely than
/// anything else.
/// </remarks>
internal sealed class RandomReader
{
    /// <summary>Where the bytes come from.</summary>
    private readonly IRandomSource _source;

    /// <summary>
    /// Kept because they are handed out in turn rather than one at a time, since going to the system for each of them is
    /// the slow part by a long way.
    /// </summary>
    private readonly byte[] _buffer;

    /// <summary>How far into the buffer has been handed out, where 4096 means it has to be filled again.</summary>
    private int _used;

    /// <summary>
    /// A reader over a source, defaulting to the system's because that is always what is wanted outside a test.
    /// </summary>
    /// <param name="source">Where the bytes come from, or <c>null</c> to use the system's.</param>
    public RandomReader(IRandomSource? source)
    {
        _source = source ?? SecureRandomSource.Instance;
        _buffer = new byte[4096];
        // Starting fully spent means the first request fills the buffer, not the constructor.
        _used = _buffer.Length;
    }

    /// <summary>
    /// Hands out the next bytes, refilling from the source only when the buffer has run out.
    /// </summary>
    /// <param name="destination">Where to put them; it is filled whole, whatever its size.</param>
    public void Fill(Span<byte> destination)
    {
        while (destination.Length > 0)
        {
            // The buffer is refilled only when it is fully spent, so no byte is ever handed out
            // twice and none is skipped.
            if (_used == _buffer.Length) { _source.Fill(_buffer); _used = 0; }
            // A request larger than the buffer is served across several refills by this loop.
            int take = Math.Min(destination.Length, _buffer.Length - _used);
            _buffer.AsSpan(_used, take).CopyTo(destination);
            _used += take;
            destination = destination[take..];
        }
    }

    /// <summary>
    /// Four bytes as a number, the usual way here of turning the source's bytes into a number to take a remainder of.
    /// </summary>
    /// <returns>An unsigned number anywhere in its range.</returns>
    public uint NextUInt32()
    {
        Span<byte> four = stackalloc byte[4];
        Fill(four);
        // Byte order only has to be fixed so that a test source gives the same numbers on every
        // machine; any order is equally uniform.
        return System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(four);
    }

    /// <summary>
    /// A number from zero below <paramref name="count"/>, fairly, which is this class's reason for existing at all.
    /// </summary>
    /// <param name="count">How many there are to choose from.</param>
    /// <returns>One of them, and never a remainder from an unfair corner of the number's range.</returns>
    public int Below(int count)
    {
        // Zero would make the remainder a division by zero, and a negative count turned to uint
        // would be a huge range.
        if (count <= 0) { throw new ArgumentOutOfRangeException(nameof(count)); }
        uint range = (uint)count;
        // The threshold is 2^32 mod count, so for count 10 it is 6; the values 0 to 5 are dropped,
        // and the 4294967290 left divide evenly into ten.
        uint threshold = (uint)(4294967296ul % range);
        uint n;
        // At most count − 1 values out of 2^32 are rejected, so a redraw is rare even when count
        // is large.
        do { n = NextUInt32(); } while (n < threshold);
        return (int)(n % range);
    }
}

/// <summary>
/// What a generated string may be drawn from, and how long it is, defaulting to 16 characters of letters and digits.
/// </summary>
/// <param name="Length">How many characters it is.</param>
/// <param name="Lower">The letters that are lower case.</param>
/// <param name="Upper">The letters that are upper case.</param>
/// <param name="Digits">The ten digits.</param>
/// <param name="Symbols">The punctuation.</param>
/// <param name="Custom">Characters to draw from instead.</param>
/// <param name="ExcludeLookAlikes">Letters and digits that are easy to mistake for one another, taken out of the draw.</param>
/// <param name="RequireEachSet">At least one character from each chosen set.</param>
public sealed record RandomStringOptions(
    int Length = 16,
    bool Lower = true,
    bool Upper = true,
    bool Digits = true,
    bool Symbols = false,
    string Custom = "",
    bool ExcludeLookAlikes = false,
    bool RequireEachSet = true);
