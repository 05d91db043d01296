using System.Text;
using System.Text.Encodings.Web;
using System.Text.Unicode;

namespace Anvil.Core.Text;

/// <summary>A detected encoding: the encoding, its name and code page, how confident the guess is, why, and the BOM length.</summary>
public sealed record EncodingGuess(Encoding Encoding, string Name, int CodePage, double Confidence, string Reason, int BomLength);

/// <summary>An encodable code page (for save/compare/convert pickers): its number, .NET name, and a display label.</summary>
public sealed record EncodingRow(int CodePage, string Name, string DisplayName);

/// <summary>A character that can't be represented in the target encoding — cursor index, the char, its code point.</summary>
public sealed record UnrepresentableChar(long Index, string Character, string CodePoint);

/// <summary>The result of decoding bytes: the text plus how many bytes weren't valid in the chosen encoding.</summary>
public sealed record DecodeResult(string Text, long InvalidSequences, int BomLength);
