using System.Collections.Generic;

namespace Anvil.Core.Text;

/// <summary>
/// Result of a whole-buffer conversion. Includes the bytes emitted plus running
/// diagnostics about how much lossy substitution happened.
/// </summary>
/// <param name="Bytes">Output bytes. Encoded in the target encoding's byte representation.</param>
/// <param name="Characters">Total Unicode characters in the converted input.</param>
/// <param name="UnrepresentableCount">Characters encountered that the target encoding couldn't represent and substituted.</param>
/// <param name="Unrepresentable">Sample diagnostics of the substituted characters.</param>
/// <param name="InvalidInput">Bytes in the source the source encoding couldn't interpret.</param>
public sealed record ConvertResult(
    byte[] Bytes,
    long Characters,
    long UnrepresentableCount,
    IReadOnlyList<UnrepresentableChar> Unrepresentable,
    long InvalidInput);
