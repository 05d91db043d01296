/*
 * Holds helpers shared by the time tools: parsing a typed zone, a standard zone text box, and the
 * table of formatted time facts.
 */
using System.Runtime.InteropServices;
using Anvil.Core.Time;
using Anvil.Ui;

namespace Anvil.Tools;

/// <summary>Small pieces shared by the time and timezone tools.</summary>
internal static class Shared
{
    /// <summary>Help text for the timezone box.</summary>
    public const string ZoneHint = "Local, UTC, an offset such as +05:30, or a zone name such as Europe/London or India Standard Time";

    /// <summary>
    /// Blank text or "local" in any case means the system zone. Anything else is trimmed and handed
    /// to TimeZones.Find, so " UTC " is looked up as "UTC".
    /// </summary>
    public static TimeZoneInfo Zone(string typed)
        => typed.Trim().Length == 0 || typed.Trim().Equals("local", StringComparison.OrdinalIgnoreCase)
            ? Clock.SystemZone() : TimeZones.Find(typed.Trim());

    public static TextOpt ZoneOpt(string id = "zone", string label = "Time zone")
        => new(id, label, "Local", ZoneHint, 170);

    /// <summary>
    /// The facts are written straight into the list's backing array through a span. The list's
    /// capacity and the SetCount both say 11, matching the eleven assignments below. Adding or
    /// removing a fact means changing both counts.
    /// </summary>
    public static List<Fact> Formats(TimeFormats f)
    {
        List<Fact> l = new(11);
        // SetCount makes the list report 11 items, so AsSpan covers all eleven slots before they
        // are filled.
        CollectionsMarshal.SetCount(l, 11);
        Span<Fact> s = CollectionsMarshal.AsSpan(l);
        int i = 0;
        s[i++] = new Fact("Unix seconds", f.UnixSeconds.ToString());
        s[i++] = new Fact("Unix milliseconds", f.UnixMilliseconds.ToString());
        s[i++] = new Fact("ISO 8601 (UTC)", f.Iso8601Utc);
        s[i++] = new Fact("ISO 8601 (zone)", f.Iso8601Local);
        s[i++] = new Fact("RFC 2822", f.Rfc2822);
        s[i++] = new Fact("RFC 1123", f.Rfc1123);
        s[i++] = new Fact("In words", f.Friendly);
        s[i++] = new Fact("From now", f.Relative, "accent");
        // The leap-year note is appended only when IsLeapYear is true.
        s[i++] = new Fact("Day", $"{f.DayOfWeek}, day {f.DayOfYear} of the year{(f.IsLeapYear ? " (a leap year)" : "")}");
        s[i++] = new Fact("ISO week", f.IsoWeekDate);
        // OffsetText is appended directly after "UTC", and the daylight-saving note only when
        // IsDaylightSaving is true.
        s[i++] = new Fact("Zone", f.ZoneId + ", UTC" + f.OffsetText + (f.IsDaylightSaving ? ", daylight saving time" : ""));
        return l;
    }
}
