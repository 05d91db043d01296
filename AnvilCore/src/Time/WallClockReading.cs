namespace Anvil.Core.Time;

/// <summary>
/// What a clock reading in a zone stands for: the instant, whether the reading is skipped or
/// repeated there at a clock change, and a sentence for the person when it is.
/// </summary>
public sealed record WallClockReading(DateTimeOffset Moment, WallClockKind Kind, string Explanation);

/// <summary>
/// A clock reading moved from one zone to another. The other two instants are set only when
/// the reading happens twice in the source zone; they hold its second passing.
/// </summary>
public sealed record ZoneConversion(
    DateTimeOffset Source,
    DateTimeOffset Target,
    DateTimeOffset? OtherSource,
    DateTimeOffset? OtherTarget,
    WallClockKind Kind,
    string Explanation);
