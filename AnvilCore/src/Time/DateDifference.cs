/*
 * Computes the gap between two moments as calendar years, months, days, hours, minutes and
 * seconds, plus elapsed totals and an English summary. Both Between overloads put the inputs in
 * order, record the direction in a sign of -1, 0 or 1, and pass the earlier and later wall-clock
 * times to Build. Build counts whole months with WholeMonths and splits what is left into smaller
 * units.
 */
namespace Anvil.Core.Time;

/// <summary>The full answer to "how long is it between two dates", broken into
/// years, months and days and also given out in one straight number.</summary>
public sealed record DateGap(
    int Sign,
    int Years, int Months, int Days, int Hours, int Minutes, int Seconds,
    double TotalDays, double TotalHours, double TotalMinutes, double TotalSeconds,
    string Summary);

/// <summary>Figures out the distance between two points in time.</summary>
public static class DateDifference
{
    public static DateGap Between(DateTime from, DateTime to)
    {
        var sign = to.CompareTo(from);
        sign = sign > 0 ? 1 : sign < 0 ? -1 : 0;
        var earlier = sign < 0 ? to : from;
        var later = sign < 0 ? from : to;
        return Build(sign, earlier, later, later - earlier);
    }

    public static DateGap Between(DateTimeOffset from, DateTimeOffset to, TimeZoneInfo zone)
    {
        ArgumentNullException.ThrowIfNull(zone);
        var sign = to.CompareTo(from);
        sign = sign > 0 ? 1 : sign < 0 ? -1 : 0;
        var earlierOffset = sign < 0 ? to : from;
        var laterOffset = sign < 0 ? from : to;
        var earlier = TimeZoneInfo.ConvertTime(earlierOffset, zone).DateTime;
        var later = TimeZoneInfo.ConvertTime(laterOffset, zone).DateTime;
        // Totals come from the offset-aware difference, which is the real elapsed time. The
        // calendar parts use zone-local wall-clock times, so the two can disagree across a
        // daylight-saving change.
        return Build(sign, earlier, later, laterOffset - earlierOffset);
    }

    private static DateGap Build(int sign, DateTime lo, DateTime hi, TimeSpan real)
    {
        var months = WholeMonths(lo, hi);
        var remainder = hi - lo.AddMonths(months);
        if (remainder < TimeSpan.Zero) remainder = TimeSpan.Zero;
        var years = months / 12;
        var monthPart = months % 12;

        var parts = new List<string>();
        Put(years, "year");
        Put(monthPart, "month");
        Put(remainder.Days, "day");
        Put(remainder.Hours, "hour");
        Put(remainder.Minutes, "minute");
        Put(remainder.Seconds, "second");
        // For parts "2 years" and "3 days", this gives "2 years and 3 days later". A zero gap adds
        // no parts, so it reads "No difference" with no direction word.
        string summary = parts.Count == 0 ? "No difference" :
            string.Join(", ", parts.Take(parts.Count - 1)) + (parts.Count == 1 ? parts[0] : " and " + parts[^1])
            + (sign < 0 ? " earlier" : " later");
        return new DateGap(sign, years, monthPart, remainder.Days, remainder.Hours, remainder.Minutes,
            remainder.Seconds, real.TotalDays, real.TotalHours, real.TotalMinutes, real.TotalSeconds, summary);

        void Put(int n, string unit)
        {
            if (n != 0) parts.Add(n.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " + unit + (n == 1 ? "" : "s"));
        }
    }

    internal static int WholeMonths(DateTime lo, DateTime hi)
    {
        int m = ((hi.Year - lo.Year) * 12) + hi.Month - lo.Month;
        // For lo 15 Jan 12:00 and hi 15 Mar 08:00, the raw count is 2. Adding 2 months to lo gives
        // 15 Mar 12:00, which is past hi, so the count drops to 1.
        if (m > 0 && lo.AddMonths(m) > hi) m--;
        return Math.Max(m, 0);
    }
}
