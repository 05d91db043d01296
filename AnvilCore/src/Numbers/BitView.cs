using System.Numerics;

namespace Anvil.Core.Numbers;

// One Bit view:
// Position: Lowest bit is Zero
// IsSet: 1 is True, 0 is False
public sealed record BitCell(int Position, bool IsSet);

// 4 Bit Cell pattern:
// Bits holds 4 Bit Cells
// Hex holds the Hexadecimal digit 
// which corresponds to the 4 Bit Cell pattern 
public sealed record BitNibble(
    IReadOnlyList<BitCell> Bits,
    char Hex
);

// Byte-oriented view:
// Index: 0-Based. Lowest byte has Zero Index
// Nibbles: 2 Nibbles [each holds 4 Bit Cells and a Hexadecimal digit]
// Value: 0-255
public sealed record BitByte(
    int Index,
    IReadOnlyList<BitNibble> Nibbles,
    byte Value
);

// High-level explanation of a BigInteger.
public sealed record BitView(
    int Bits,
    BigInteger Pattern, // The actual BigInteger being analysed
    IReadOnlyList<BitByte> Bytes // Explanatory Bits view.
);
