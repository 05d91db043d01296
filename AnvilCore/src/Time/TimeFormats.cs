namespace Anvil.Core.Time;

/// <summary>
/// A moment written out in every common form, so a person or another program can
/// use the one they need.
/// </summary>
public sealed record TimeFormats(
    DateTimeOffset Utc,
    DateTimeOffset Local,
    string ZoneId,
    string Iso8601Utc,
    string Iso8601Local,
    string Rfc2822,
    string Rfc1123,
    string Friendly,
    string DayOfWeek,
    int DayOfYear,
    int IsoWeek,
    int IsoWeekYear,
    string IsoWeekDate,
    string Relative,
    long UnixSeconds,
    long UnixMilliseconds,
    string OffsetText,
    bool IsDaylightSaving,
    bool IsLeapYear
);
