namespace Anvil.Core.Numbers;

/// <summary>A unit of size, with how many bytes one of it is.</summary>
/// <param name="IsBinary">
/// True for the IEC binary units (KiB, MiB, ...) that step by 1024; false for the decimal SI units
/// (KB, MB, ...) that step by 1000.
/// </param>
/// <param name="IsBits">True for a unit of bits, false for a unit of bytes.</param>
public sealed record ByteUnit(string Symbol, string Name, decimal BytesPer, bool IsBinary, bool IsBits);

/// <summary>
/// A size given in a unit, with the same size in bytes and a note about it.
/// </summary>
public sealed record SizeReading(decimal Value, ByteUnit Unit, decimal Bytes, string Note);

/// <summary>One row of a conversion table: a unit and the value the input has in that unit.</summary>
public sealed record SizeRow(ByteUnit Unit, decimal Value, string Text);
