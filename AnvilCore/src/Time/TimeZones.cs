using System.Globalization;
using System.Text.RegularExpressions;

namespace Anvil.Core.Time;

/// <summary>
/// Time zones as a person names them, and clock readings in them. A clock reading is not always
/// one instant: when the clocks go forward some readings never show, and when they go back some
/// show twice. The methods here say which, instead of letting the framework pick quietly.
/// </summary>
public static partial class TimeZones
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    // "+05:30", "+0530", "-3", "UTC+5", "GMT-03:00".
    [GeneratedRegex(@"^(?:UTC|GMT)?\s*(?<sign>[+-])\s*(?<h>\d{1,2})(?::?(?<m>\d{2}))?$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex OffsetForm();

    /// <summary>
    /// The zone a person means: UTC, an offset such as +05:30, or a zone name in either the IANA
    /// form (Europe/London) or the Windows form (India Standard Time), whichever the computer uses.
    /// </summary>
    public static TimeZoneInfo Find(string text)
    {
        var t = (text ?? "").Trim();
        if (t.Equals("UTC", StringComparison.OrdinalIgnoreCase) || t.Equals("GMT", StringComparison.OrdinalIgnoreCase) || t.Equals("Z", StringComparison.OrdinalIgnoreCase))
            return TimeZoneInfo.Utc;

        var m = OffsetForm().Match(t);
        if (m.Success)
        {
            int hours = int.Parse(m.Groups["h"].Value, Inv);
            int minutes = m.Groups["m"].Success ? int.Parse(m.Groups["m"].Value, Inv) : 0;
            // The same limits as an offset on a date: -14:00 to +14:00.
            if (minutes > 59 || hours > 14 || (hours == 14 && minutes > 0))
                throw new InputException("\"" + t + "\" is not a possible offset from UTC; offsets go from -14:00 to +14:00.");
            var offset = new TimeSpan(hours, minutes, 0);
            if (m.Groups["sign"].Value == "-")
                offset = -offset;
            string name = "UTC" + UnixTime.OffsetText(offset);
            return TimeZoneInfo.CreateCustomTimeZone(name, offset, "(" + name + ")", name);
        }

        // The framework converts between IANA and Windows names itself; the list is searched as
        // well so that a name typed in another case is still found.
        if (t.Length > 0 && TimeZoneInfo.TryFindSystemTimeZoneById(t, out var zone))
            return zone;
        foreach (var z in TimeZoneInfo.GetSystemTimeZones())
            if (z.Id.Equals(t, StringComparison.OrdinalIgnoreCase) || (IanaId(z) ?? "").Equals(t, StringComparison.OrdinalIgnoreCase))
                return z;

        throw new InputException("\"" + t + "\" is not a time zone this computer knows. Write Local, UTC, an offset such as +05:30, or a zone name such as Europe/London or India Standard Time.");
    }

    /// <summary>The zone's IANA name, such as Europe/London, or null when it has none.</summary>
    public static string? IanaId(TimeZoneInfo zone)
    {
        ArgumentNullException.ThrowIfNull(zone);
        if (zone.HasIanaId)
            return zone.Id;
        return TimeZoneInfo.TryConvertWindowsIdToIanaId(zone.Id, out var iana) ? iana : null;
    }

    /// <summary>An instant seen in another zone.</summary>
    public static DateTimeOffset Convert(DateTimeOffset moment, TimeZoneInfo to)
    {
        ArgumentNullException.ThrowIfNull(to);
        return TimeZoneInfo.ConvertTime(moment, to);
    }

    /// <summary>
    /// A clock reading in <paramref name="from"/> as the clock in <paramref name="to"/> shows it.
    /// A repeated reading is taken at its first passing, with the second given as the other reading.
    /// </summary>
    public static ZoneConversion Convert(DateTime wall, TimeZoneInfo from, TimeZoneInfo to)
    {
        ArgumentNullException.ThrowIfNull(to);
        var r = Resolve(wall, from);
        DateTimeOffset? otherSource = null, otherTarget = null;
        if (r.Kind == WallClockKind.Repeated)
        {
            otherSource = new DateTimeOffset(DateTime.SpecifyKind(wall, DateTimeKind.Unspecified), Around(wall, from).After);
            otherTarget = TimeZoneInfo.ConvertTime(otherSource.Value, to);
        }
        return new ZoneConversion(r.Moment, TimeZoneInfo.ConvertTime(r.Moment, to), otherSource, otherTarget, r.Kind, r.Explanation);
    }

    /// <summary>
    /// The instant a clock reading in <paramref name="zone"/> stands for. A reading the clocks
    /// jumped over is read at the offset from before the jump, so it lands as far past the jump as
    /// it was meant to be past its start; a reading that shows twice is taken at its first passing.
    /// </summary>
    public static WallClockReading Resolve(DateTime wall, TimeZoneInfo zone)
    {
        ArgumentNullException.ThrowIfNull(zone);
        wall = DateTime.SpecifyKind(wall, DateTimeKind.Unspecified);
        string name = IanaId(zone) ?? zone.Id;
        string shown = wall.ToString("yyyy-MM-dd HH:mm", Inv);

        if (zone.IsInvalidTime(wall))
        {
            var (before, after, jump) = Around(wall, zone);
            var moment = new DateTimeOffset(wall, before).ToOffset(after);
            return new WallClockReading(moment, WallClockKind.Skipped,
                $"{shown} never shows on the clock in {name}: at {jump.ToOffset(before):HH:mm} the clocks went forward {Span(after - before)}, straight to {jump:HH:mm}. " +
                $"It was read as {moment:HH:mm} (UTC{UnixTime.OffsetText(after)}), the same instant as {wall:HH:mm} at the old offset.");
        }
        if (zone.IsAmbiguousTime(wall))
        {
            var (before, after, _) = Around(wall, zone);
            return new WallClockReading(new DateTimeOffset(wall, before), WallClockKind.Repeated,
                $"{shown} happens twice in {name}, because the clocks go back {Span(before - after)} that night. " +
                $"The first time (UTC{UnixTime.OffsetText(before)}) was used; the second (UTC{UnixTime.OffsetText(after)}) comes {Span(before - after)} later.");
        }
        return new WallClockReading(new DateTimeOffset(wall, zone.GetUtcOffset(wall)), WallClockKind.Normal, "");
    }

    /// <summary>
    /// The offsets in force just before and just after a clock change at
    /// <paramref name="local"/> (the same offset twice when there is none), and the first instant
    /// the clock shows <paramref name="local"/> or later. For a reading the clocks jumped over, that
    /// is the instant of the jump.
    /// </summary>
    public static (TimeSpan Before, TimeSpan After, DateTimeOffset Moment) Around(DateTime local, TimeZoneInfo zone)
    {
        ArgumentNullException.ThrowIfNull(zone);
        local = DateTime.SpecifyKind(local, DateTimeKind.Unspecified);
        if (!zone.IsInvalidTime(local) && !zone.IsAmbiguousTime(local))
        {
            var offset = zone.GetUtcOffset(local);
            return (offset, offset, new DateTimeOffset(local, offset));
        }

        // A change is never within a day of another, so the offsets a day either side are the
        // ones it changes between.
        var asUtc = DateTime.SpecifyKind(local, DateTimeKind.Utc);
        TimeSpan before = zone.GetUtcOffset(asUtc.AddDays(-1)), after = zone.GetUtcOffset(asUtc.AddDays(1));
        if (before > after)
            return (before, after, new DateTimeOffset(local, before));

        // Skipped: the jump falls between the instant the reading would be at the new offset and
        // the instant it would be at the old one. Halving that span finds it to the tick.
        DateTime lo = asUtc - after, hi = asUtc - before;
        while (hi - lo > TimeSpan.FromTicks(1))
        {
            var mid = lo + (hi - lo) / 2;
            if (zone.GetUtcOffset(mid) == after) hi = mid;
            else lo = mid;
        }
        return (before, after, new DateTimeOffset(hi).ToOffset(after));
    }

    /// <summary>The computer's zones, with offsets and daylight saving as they stand at <paramref name="now"/>.</summary>
    public static IReadOnlyList<ZoneRow> List(DateTimeOffset now)
    {
        var rows = new List<ZoneRow>();
        foreach (var z in TimeZoneInfo.GetSystemTimeZones())
        {
            var offset = z.GetUtcOffset(now);
            bool dst = z.IsDaylightSavingTime(now);
            rows.Add(new ZoneRow(z.Id, z.DisplayName, IanaId(z), offset, UnixTime.OffsetText(offset), dst,
                dst ? z.DaylightName : z.StandardName));
        }
        return rows.OrderBy(r => r.Offset).ThenBy(r => r.Id, StringComparer.Ordinal).ToList();
    }

    // "1 hour", "30 minutes", "1 hour 30 minutes".
    private static string Span(TimeSpan t)
    {
        int h = (int)t.TotalHours, m = t.Minutes;
        string hours = h == 1 ? "1 hour" : h + " hours";
        string minutes = m == 1 ? "1 minute" : m + " minutes";
        return m == 0 ? hours : h == 0 ? minutes : hours + " " + minutes;
    }
}
