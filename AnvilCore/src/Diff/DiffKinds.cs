namespace Anvil.Core.Diff;

/// <summary>What happened to a line or a piece of one.</summary>
public enum DiffKind { Same, Added, Removed, Changed }

/// <summary>The line break a line ended with; None for a last line without one.</summary>
public enum DiffLineEnding { None, Lf, CrLf, Cr }

/// <summary>How a changed line is split to show what changed inside it. Word is the first member, so it is the default.</summary>
public enum DiffGranularity { Word, Character }

/// <summary>How a value differs between two JSON documents.</summary>
public enum JsonDifferenceKind { Added, Removed, TypeChanged, ValueChanged }
