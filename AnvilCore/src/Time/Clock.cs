namespace Anvil.Core.Time;

/// <summary>
/// Where "now" comes from. The app reads the system clock and the system time
/// zone; tests instead pass a fixed moment and zone, which is why these are
/// separate from <c>DateTimeOffset.Now</c>.
/// </summary>
public static class Clock
{
    /// <summary>The current moment in UTC, the same whatever the computer's time zone is set to.</summary>
    public static DateTimeOffset SystemNow() => DateTimeOffset.UtcNow;

    /// <summary>The computer's current time zone.</summary>
    public static TimeZoneInfo SystemZone() => TimeZoneInfo.Local;
}
