namespace Anvil.Core.Time;

/// <summary>
/// A Unix timestamp read: the moment, the unit it was read in, whether that unit was worked out from the size of the
/// number, whether digits finer than a tick were dropped, and a sentence that says how it was read.
/// </summary>
public sealed record EpochReading(DateTimeOffset Utc, EpochUnit Unit, bool UnitWasDetected, bool Truncated, string Note);
