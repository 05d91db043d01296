using System.Globalization;

namespace Anvil.Core.Time;

/// <summary>
/// Unix time: seconds since 1 January 1970 UTC, which is how most logs, databases
/// and APIs write "now" as one big number.
/// </summary>
/// <remarks>
/// The number on its own does not say what it counts, and confusing seconds with
/// milliseconds is the classic Unix-time mistake: one is ten digits, the other
/// thirteen, and the wrong one puts the date near 1970 or tens of thousands of
/// years away. So this reads the number's size to guess the unit, and says it is
/// guessing, unless the caller names the unit.
/// </remarks>
public static class UnixTime
{
    // 0001-01-01 to 1970-01-01, the difference between .NET's ticks and Unix's.
    private const long EpochTicks = 621_355_968_000_000_000L;

    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>
    /// The unit a number of this size almost certainly is. Today's date is about
    /// 1.7 billion in seconds and 1.7 trillion in milliseconds, so the size alone
    /// is a good guess; below a hundred billion it is taken as seconds, because
    /// as milliseconds it would fall in the early 1970s.
    /// </summary>
    public static EpochUnit DetectUnit(decimal value)
    {
        decimal size = Math.Abs(value);
        // Thresholds are 1e11, 1e14 and 1e17, one thousandfold apart. For example, 1700000000 is
        // seconds, 1700000000000 is milliseconds and 1700000000000000 is microseconds. The sign is
        // ignored, so dates before 1970 are guessed the same way.
        if (size < 100_000_000_000m) return EpochUnit.Seconds;
        if (size < 100_000_000_000_000m) return EpochUnit.Milliseconds;
        if (size < 100_000_000_000_000_000m) return EpochUnit.Microseconds;
        return EpochUnit.Nanoseconds;
    }

    private static decimal TicksPer(EpochUnit unit)
    {
        switch (unit)
        {
            case EpochUnit.Seconds: return 10_000_000m;
            case EpochUnit.Milliseconds: return 10_000m;
            case EpochUnit.Microseconds: return 10m;
            // A nanosecond is a hundredth of a tick, so here the multiplication makes fractions,
            // which FromUnix floors and reports as truncated.
            case EpochUnit.Nanoseconds: return 0.01m;
            // Auto has to be resolved by DetectUnit before it gets here. ToUnix and FromUnix pass
            // the unit straight through and end in this throw if given Auto.
            default:
                throw new ArgumentException("Choose a unit other than Auto.", nameof(unit));
        }
    }

    /// <summary>The unit's name, as the page labels it.</summary>
    public static string UnitName(EpochUnit unit) => unit switch
    {
        EpochUnit.Seconds => "seconds",
        EpochUnit.Milliseconds => "milliseconds",
        EpochUnit.Microseconds => "microseconds",
        EpochUnit.Nanoseconds => "nanoseconds",
        _ => "automatic",
    };

    /// <summary>
    /// Read a Unix timestamp, which is always a UTC moment, so the offset is zero.
    /// <paramref name="unit"/> <see cref="EpochUnit.Auto"/> reads the size.
    /// </summary>
    public static EpochReading Parse(string? text, EpochUnit unit = EpochUnit.Auto)
    {
        // Underscores are dropped so that grouped input such as 1_700_000_000 parses.
        string trimmed = (text ?? "").Trim().Replace("_", "");
        if (trimmed.Length == 0)
        {
            throw new InputException("Type a Unix timestamp, for example 1700000000.");
        }

        if (!decimal.TryParse(
            trimmed,
            NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
            Inv,
            out decimal value))
        {
            // Parsing has failed, so this looks for the first character that is not part of a
            // plain number and points at its column. That column is counted in the trimmed text,
            // with underscores removed.
            for (int i = 0; i < trimmed.Length; i++)
            {
                char ch = trimmed[i];
                if (!(ch is >= '0' and <= '9' or '.' || (i == 0 && ch is '-' or '+')))
                {
                    throw new InputException($"A Unix timestamp is a plain number, but this has \"{ch}\" in it.", line: 1, column: i + 1);
                }
            }

            // Every character was a digit, a point or a leading sign, so the failure came from too
            // many digits for a decimal or from a misplaced point or sign. All of these get this
            // message.
            throw new InputException("That number is too long to be a Unix timestamp.");
        }

        bool automatic = unit == EpochUnit.Auto;
        if (automatic)
        {
            unit = DetectUnit(value);
        }

        DateTimeOffset moment = FromUnix(value, unit, out bool truncated);

        string sentence = automatic
            ? "Read as " + UnitName(unit) + " because of the size of the number."
            : "Read as " + UnitName(unit) + ".";
        if (truncated)
        {
            sentence += " Digits finer than 100 nanoseconds were dropped.";
        }

        return new EpochReading(moment, unit, automatic, truncated, sentence);
    }

    /// <summary>
    /// The moment a value of some <paramref name="unit"/>s after 1970-01-01
    /// 00:00:00 UTC falls on. Fractions finer than a tick are dropped.
    /// </summary>
    /// <exception cref="InputException">Outside the dates this tool will show.</exception>
    public static DateTimeOffset FromUnix(decimal value, EpochUnit unit) => FromUnix(value, unit, out _);

    private static DateTimeOffset FromUnix(decimal value, EpochUnit unit, out bool truncated)
    {
        decimal ticks;
        try
        {
            // Decimal multiplication throws on overflow rather than wrapping, which catches huge
            // nanosecond or second values before the range check.
            ticks = value * TicksPer(unit);
        }
        catch (OverflowException)
        {
            throw OutOfRange(unit);
        }

        // Floor rounds toward negative infinity, so a pre-1970 fraction moves earlier. For
        // example, -0.5 ticks becomes -1 tick, which keeps results consistent with ToUnixText.
        decimal floored = decimal.Floor(ticks);
        truncated = floored != ticks;

        decimal absolute = floored + EpochTicks;
        // Absolute ticks must fit DateTime's range of years 1 to 9999. A value below zero would be
        // before 0001-01-01.
        if (absolute < 0 || absolute > DateTime.MaxValue.Ticks)
        {
            throw OutOfRange(unit);
        }

        // The check above guarantees the cast to long cannot overflow.
        return new DateTimeOffset((long)absolute, TimeSpan.Zero);
    }

    private static InputException OutOfRange(EpochUnit unit) => new(
        "Read as " + UnitName(unit) + ", that number is outside the dates this tool can show (years 1 to 9999). Try another unit.");

    /// <summary>How many <paramref name="unit"/>s a moment is after 1970-01-01 00:00:00 UTC.</summary>
    public static decimal ToUnix(DateTimeOffset moment, EpochUnit unit)
    {
        // For a Nanoseconds unit this divides by 0.01. For example, 1 tick becomes 100
        // nanoseconds.
        return (moment.UtcTicks - EpochTicks) / TicksPer(unit);
    }

    /// <summary>
    /// The figure as text. Whole numbers by default, because a fraction of a
    /// second on a Unix timestamp is almost always noise.
    /// </summary>
    public static string ToUnixText(DateTimeOffset moment, EpochUnit unit, bool whole = true)
    {
        decimal value = ToUnix(moment, unit);
        if (whole)
        {
            // Floor, not round, so the text never names a later moment than the real one.
            value = decimal.Floor(value);
        }

        // Up to nine decimals are shown, and trailing zeros are trimmed by the # digits.
        return value.ToString("0.#########", Inv);
    }

    /// <summary>
    /// <paramref name="moment"/> seen from <paramref name="zone"/>, in every form
    /// the Time now page lists.
    /// </summary>
    public static TimeFormats Describe(DateTimeOffset moment, TimeZoneInfo zone, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(zone);

        DateTimeOffset utc = moment.ToUniversalTime();
        // The zone's own rules decide the offset, including daylight saving, rather than moment's
        // existing offset.
        DateTimeOffset local = TimeZoneInfo.ConvertTime(moment, zone);

        // The date as written in the zone, which is what an ISO week and the
        // date parts are about.
        var apparent = local.DateTime;

        // Only the UTC and local forms share this fraction. That works because converting between
        // zones shifts by whole minutes, so the sub-second ticks match.
        string fraction = Fraction(local.Ticks);
        string offset = OffsetText(local.Offset);
        int isoWeek = ISOWeek.GetWeekOfYear(apparent);
        int isoYear = ISOWeek.GetYear(apparent);
        int dayOfWeek = (int)apparent.DayOfWeek; // 0 is Sunday; ISO 8601 wants Monday first.
        // For example, Sunday 0 becomes 7 and Monday stays 1, giving a week date like 2024-W01-7.
        int isoDay = dayOfWeek == 0 ? 7 : dayOfWeek;

        return new TimeFormats(
            Utc: utc,
            Local: local,
            ZoneId: zone.Id,
            Iso8601Utc: utc.ToString("yyyy-MM-dd'T'HH:mm:ss", Inv) + fraction + "Z",
            Iso8601Local: local.ToString("yyyy-MM-dd'T'HH:mm:ss", Inv) + fraction + offset,
            Rfc2822: local.ToString("ddd, dd MMM yyyy HH:mm:ss", Inv) + " " + offset.Replace(":", ""),
            Rfc1123: utc.ToString("ddd, dd MMM yyyy HH:mm:ss", Inv) + " GMT",
            Friendly: local.ToString("dddd d MMMM yyyy, HH:mm:ss", Inv)
                      + (local.Offset == TimeSpan.Zero ? " UTC" : " UTC" + offset),
            DayOfWeek: apparent.DayOfWeek.ToString(),
            DayOfYear: apparent.DayOfYear,
            IsoWeek: isoWeek,
            IsoWeekYear: isoYear,
            IsoWeekDate: $"{isoYear:0000}-W{isoWeek:00}-{isoDay}",
            Relative: Relative(moment, now),
            UnixSeconds: utc.ToUnixTimeSeconds(),
            UnixMilliseconds: utc.ToUnixTimeMilliseconds(),
            OffsetText: offset,
            IsDaylightSaving: zone.IsDaylightSavingTime(moment),
            IsLeapYear: DateTime.IsLeapYear(apparent.Year));
    }

    /// <summary>Every form of <paramref name="now"/> in <paramref name="zone"/>.</summary>
    public static TimeFormats Now(DateTimeOffset now, TimeZoneInfo zone) => Describe(now, zone, now);

    /// <summary>An offset as +HH:MM or -HH:MM, which is how ISO 8601 writes a zone.</summary>
    public static string OffsetText(TimeSpan offset)
    {
        // Duration gives the magnitude, so negative offsets print as -05:00 and not as -05:-00.
        TimeSpan span = offset.Duration();
        return (offset < TimeSpan.Zero ? "-" : "+")
               + span.Hours.ToString("00", Inv) + ":" + span.Minutes.ToString("00", Inv);
    }

    /// <summary>
    /// The fraction of a second as ".123456", with trailing zeros left off the
    /// end, or nothing at all when the second is whole.
    /// </summary>
    private static string Fraction(long ticks)
    {
        // For example, 1234500 remaining ticks print as ".12345".
        long fractionTicks = ticks % TimeSpan.TicksPerSecond;
        return fractionTicks == 0
            ? ""
            : "." + fractionTicks.ToString("0000000", Inv).TrimEnd('0');
    }

    /// <summary>
    /// How far a moment is from <paramref name="now"/>, in the words a person
    /// says, in a single unit: "3 hours ago", "in 2 days", "5 months ago".
    /// </summary>
    public static string Relative(DateTimeOffset moment, DateTimeOffset now)
    {
        TimeSpan span = moment - now;
        // A zero or negative span counts as past. Anything under a second returns "now" before the
        // sign matters.
        bool future = span > TimeSpan.Zero;
        TimeSpan distance = span.Duration();

        if (distance < TimeSpan.FromSeconds(1))
        {
            return "now";
        }

        long number;
        string unit;
        if (distance < TimeSpan.FromMinutes(1))
        {
            // Each branch truncates toward zero, so 119 seconds reads as "1 minute".
            number = (long)distance.TotalSeconds;
            unit = "second";
        }
        else if (distance < TimeSpan.FromHours(1))
        {
            number = (long)distance.TotalMinutes;
            unit = "minute";
        }
        else if (distance < TimeSpan.FromDays(1))
        {
            number = (long)distance.TotalHours;
            unit = "hour";
        }
        else
        {
            // Whole months are counted forward from the earlier moment to the later one, in UTC,
            // whichever direction the span goes.
            DateTime from = (future ? now : moment).UtcDateTime;
            DateTime to = (future ? moment : now).UtcDateTime;
            int months = DateDifference.WholeMonths(from, to);

            if (months == 0)
            {
                // This covers spans of a day or more that are still under a calendar month, such
                // as 1 day up to about 30 days.
                number = (long)distance.TotalDays;
                unit = "day";
            }
            else if (months < 12)
            {
                number = months;
                unit = "month";
            }
            else
            {
                // Integer division, so 23 months reads as "1 year".
                number = months / 12;
                unit = "year";
            }
        }

        string phrase = number.ToString(Inv) + " " + unit + (number == 1 ? "" : "s");
        return future ? "in " + phrase : phrase + " ago";
    }
}
