namespace Anvil.Core.Time;

/// <summary>The outcome of reading a natural date: the resolved moment, plus how it was written,
/// whether a time and an offset were given, and a note on the reading.</summary>
public sealed record ParsedDate(DateTimeOffset Moment, string Form, bool HasTime, bool HasOffset, string Note);
