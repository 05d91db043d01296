namespace Anvil.Core.Detect;

/// <summary>One reading of what the clipboard holds: a kind, the tool it implies, and how sure we are.</summary>
/// <param name="Kind">The kind it reads as.</param>
/// <param name="ToolId">The tool that should open it.</param>
/// <param name="Confidence">How much the sample supports the reading, 0..1.</param>
/// <param name="Label">A short human reason.</param>
public sealed record Candidate(PasteKind Kind, string ToolId, double Confidence, string Label);

/// <summary>What the clipboard most plausibly holds, best first.</summary>
public sealed class Detection
{
    /// <summary>How close, in confidence, two readings must be before the detector calls it a guess.</summary>
    public const double AmbiguityMargin = 0.15;

    /// <summary>
    /// Shared result with no candidates; Top is null for it.
    /// </summary>
    public static readonly Detection Empty = new(Array.Empty<Candidate>());

    public IReadOnlyList<Candidate> Candidates { get; }

    public Candidate? Top => Candidates.Count > 0 ? Candidates[0] : null;

    /// <summary>True when the two best readings are closer than <see cref="AmbiguityMargin"/>.</summary>
    public bool IsAmbiguous =>
        Candidates.Count > 1 && Math.Round(Candidates[0].Confidence - Candidates[1].Confidence, 6) < AmbiguityMargin;

    internal Detection(IReadOnlyList<Candidate> candidates) => Candidates = candidates;
}
