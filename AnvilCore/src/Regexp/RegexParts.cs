namespace Anvil.Core.Regexp;

/// <summary>One piece of a pattern with what it means, as the explainer lists it.</summary>
public sealed record RegexPart(int Index, int Length, string Text, string Meaning, int Depth, RegexPartKind Kind, bool IsProblem);

/// <summary>One capture a group made, where it stands in the input and what it took.</summary>
public sealed record RegexCaptureInfo(int Index, int Length, string Value);
