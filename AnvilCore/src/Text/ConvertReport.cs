using System.Collections.Generic;

namespace Anvil.Core.Text;

/// <summary>
/// Per-stream conversion summary. Reports byte-level input/output counts plus the
/// running lossy-substitution counters accumulated along the way.
/// </summary>
/// <param name="BytesRead">Total bytes consumed from the input stream.</param>
/// <param name="BytesWritten">Total bytes emitted to the output stream.</param>
/// <param name="Characters">Total Unicode characters in the converted source.</param>
/// <param name="UnrepresentableCount">Characters the target encoding couldn't represent (replacement applied).</param>
/// <param name="Unrepresentable">Sample diagnostics of the substituted characters.</param>
/// <param name="InvalidInput">Source bytes the source encoding couldn't decode.</param>
public sealed record ConvertReport(
    long BytesRead,
    long BytesWritten,
    long Characters,
    long UnrepresentableCount,
    IReadOnlyList<UnrepresentableChar> Unrepresentable,
    long InvalidInput);
