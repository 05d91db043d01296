/*
 * Lists the number bases; each member's value equals its radix, so casting it to int gives the
 * base.
 */
using System.Numerics;

namespace Anvil.Core.Numbers;

public enum NumberBase { Binary = 2, Octal = 8, Decimal = 10, Hexadecimal = 16 }
