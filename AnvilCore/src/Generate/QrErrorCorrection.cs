/*
 * Lists the four QR code error correction levels, declared in ascending order from Low to High.
 */
using System.Security.Cryptography;

namespace Anvil.Core.Generate;

public enum QrErrorCorrection { Low, Medium, Quartile, High }
