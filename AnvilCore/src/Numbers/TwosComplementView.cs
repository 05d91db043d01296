using System.Numerics;

namespace Anvil.Core.Numbers;

// High-level explanation of a BigInteger.
public sealed record TwosComplementView(
    int Bits, // Explanation context
    bool Fits, // Does it fit in the Bit-Width
    bool FitsSigned, // Does it fit if we interpret as +2-Signed?
    bool FitsUnsigned, // Does it fit if we interpret as Unsigned?
    BigInteger Pattern, // The raw Bit-Pattern from the BigInteger
    BigInteger Signed, // The +2-Signed Numerical Interpretation
    BigInteger Unsigned, // The Unsigned Numerical Interpretation
    string Binary, // Explanatory Binary
    string Hexadecimal, // Explanatory Hexadecimal
    string Note // Extra Context
);
