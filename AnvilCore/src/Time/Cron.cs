using System.Globalization;
using System.Text;

namespace Anvil.Core.Time;

/// <summary>
/// Reads five-field (and Quartz six-field) cron expressions, explains them in words, and works
/// out when an expression runs in a given time zone.
/// <para>
/// The five fields run in this order, and every cron dialect agrees: minute (0-59), hour
/// (0-23), day of month (1-31), month (1-12), day of week (0-7, where 0 and 7 are both Sunday).
/// </para>
/// <para>
/// Supported syntax: <c>*</c>, single values (<c>15</c>), lists (<c>1,2,3</c>), ranges
/// (<c>1-5</c>), steps (<c>*/5</c>, <c>1-10/2</c>), and the name forms for months (<c>JAN</c>) and
/// days of the week (<c>SUN</c>) in either case. <c>@daily</c> <c>@hourly</c> <c>@weekly</c>
/// <c>@monthly</c> <c>@yearly</c> <c>@annually</c> <c>@midnight</c> are accepted on their own.
/// <c>@reboot</c> is rejected, because it runs when the computer starts and has no schedule.
/// Anything outside this, such as Quartz's <c>L</c> <c>W</c> or <c>#</c>, is
/// rejected with a message, because a scheduler that runs at the wrong moment and never says so
/// is worse than one that refuses.
/// </para>
/// <para>
/// <c>Explain</c> is written for a person who lost a log file last night, not for someone who
/// reads cron every day.
/// </para>
/// </summary>
public static class Cron
{
    // Localising the cron names would change what a pasted expression means.
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private static readonly string[] MonthNames = {
        "JAN", "FEB", "MAR", "APR", "MAY", "JUN", "JUL", "AUG", "SEP", "OCT", "NOV", "DEC"
    };
    private static readonly string[] DayNames = { "SUN", "MON", "TUE", "WED", "THU", "FRI", "SAT" };
    private static readonly string[] MonthWords =
    {
        "January", "February", "March", "April", "May", "June", "July",
        "August", "September", "October", "November", "December"
    };
    private static readonly string[] DayWords =
    {
        "Sunday", "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday"
    };

    /// <summary>
    /// Reads an expression. Leading and trailing space, runs of space between the fields,
    /// zero padding on a number, and <c>7</c> as Sunday are all accepted,
    /// because that is what the examples scattered across the internet look like once
    /// pasted.
    /// </summary>
    public static CronExpression Parse(string text)
    {
        var t = text ?? "";
        var tokens = new List<(string Text, int Col)>();
        for (int i = 0; i < t.Length; )
        {
            if (char.IsWhiteSpace(t[i])) { i++; continue; }
            int j = i; while (j < t.Length && !char.IsWhiteSpace(t[j])) j++;
            tokens.Add((t.Substring(i, j - i), i + 1));
            i = j;
        }

        if (tokens.Count == 0) throw new InputException("Type a cron expression, for example 30 9 * * 1-5.", 0, 0);

        // @daily and friends, which standard cron accepts on their own. They are written out in
        // the fields they mean.
        string? shortcut = null;
        // The '@' is only looked for on the first token. "@daily" later in the text falls through
        // to the field-count check.
        if (tokens[0].Text.StartsWith('@'))
        {
            if (tokens.Count > 1) throw new InputException("A shortcut such as @daily stands alone; nothing may follow it.", 1, tokens[1].Col);
            shortcut = tokens[0].Text.ToLowerInvariant();
            string five = shortcut switch
            {
                "@yearly" or "@annually" => "0 0 1 1 *",
                "@monthly" => "0 0 1 * *",
                "@weekly" => "0 0 * * 0",
                "@midnight" or "@daily" => "0 0 * * *",
                "@hourly" => "0 * * * *",
                "@reboot" => throw new InputException("@reboot runs once when the computer starts, so it has no schedule to show.", 1, 1),
                _ => throw new InputException($"\"{tokens[0].Text}\" is not a shortcut this tool knows. The shortcuts are @yearly, @monthly, @weekly, @daily and @hourly.", 1, 1)
            };
            var e = Parse(five);
            // The text shown keeps the shortcut as typed (trimmed), while the fields come from the
            // written-out form. The seconds field stays null, so a shortcut is always five-field.
            return new CronExpression(t.Trim(), shortcut, null, e.Minute, e.Hour, e.DayOfMonth, e.Month, e.DayOfWeek);
        }

        if (tokens.Count is not 5 and not 6)
            throw new InputException($"A cron expression has 5 fields (minute hour day-of-month month day-of-week), or 6 with seconds in front; this has {tokens.Count}.", 1, tokens.Count > 6 ? tokens[6].Col : t.Length + 1);

        int n = 0;
        // With six tokens the first one is seconds, which follows Quartz. The index n then moves
        // every other field along by one.
        var second = tokens.Count == 6 ? Field(tokens[n++], SecondSpec) : null;
        var minute = Field(tokens[n++], MinuteSpec);
        var hour = Field(tokens[n++], HourSpec);
        var dom = Field(tokens[n++], DomSpec);
        var month = Field(tokens[n++], MonthSpec);
        var dow = Field(tokens[n], DowSpec);

        return new CronExpression(t.Trim(), shortcut, second, minute, hour, dom, month, dow);
    }

    /// <summary>Parses without throwing, for colouring text while the person is still typing it.</summary>
    public static bool TryParse(string text, out CronExpression? expression)
    {
        // Only InputException counts as bad text. Anything else is still thrown.
        try { expression = Parse(text); return true; }
        catch (InputException) { expression = null; return false; }
    }

    // ----- fields -----

    private sealed record Spec(string Name, int Min, int Max, string[]? Names, int NameBase);

    private static readonly Spec SecondSpec = new("second", 0, 59, null, 0);
    private static readonly Spec MinuteSpec = new("minute", 0, 59, null, 0);
    private static readonly Spec HourSpec = new("hour", 0, 23, null, 0);
    private static readonly Spec DomSpec = new("day-of-month", 1, 31, null, 0);
    private static readonly Spec MonthSpec = new("month", 1, 12, MonthNames, 1);
    private static readonly Spec DowSpec = new("day-of-week", 0, 7, DayNames, 0);

    private static CronField Field((string Text, int Col) token, Spec spec)
    {
        var text = token.Text;
        var values = 0UL;
        bool star = text == "*" || text == "?";
        int step = 0;

        // a comma list, and a step hangs off whatever comes before it
        int at = 0;
        // Each comma item is read on its own, and its column is tracked by adding the item's
        // length plus one for the comma. An empty item, such as a trailing comma, is reported at
        // the point where it should be.
        foreach (var part in text.Split(','))
        {
            int col = token.Col + at;
            at += part.Length + 1;
            if (part.Length == 0) throw new InputException($"The {spec.Name} field has an empty item; check for a stray comma.", 1, col);
            if (part.Contains('#')) throw new InputException($"\"#\" in the {spec.Name} field is an extension from other schedulers (Quartz) that this tool does not support.", 1, col + part.IndexOf('#'));

            string body = part;
            int stepValue = 1;
            int slash = part.IndexOf('/');
            if (slash >= 0)
            {
                body = part[..slash];
                // NumberStyles.None rejects signs, spaces and thousands separators, so only plain
                // digits can form a step.
                if (!int.TryParse(part[(slash + 1)..], NumberStyles.None, Inv, out stepValue) || stepValue < 1)
                    throw new InputException($"In the {spec.Name} field, the step after \"/\" must be a whole number from 1 upwards.", 1, col + slash + 1);
                // A step larger than the field's largest value would hit at most the starting
                // value. It is refused rather than quietly giving one run.
                if (stepValue > spec.Max)
                    throw new InputException($"In the {spec.Name} field, a step of {stepValue} is bigger than the field's largest value ({spec.Max}).", 1, col + slash + 1);
                if (body.Length == 0)
                    throw new InputException($"In the {spec.Name} field, something must come before \"/\", for example */{stepValue}.", 1, col);
            }

            int lo, hi;
            if (body == "*" || body == "?")
            {
                if (body == "?" && spec != DomSpec && spec != DowSpec)
                    throw new InputException($"\"?\" is only allowed in the two day fields, not in the {spec.Name} field.", 1, col);
                lo = spec.Min;
                hi = spec == DowSpec ? 6 : spec.Max;   // a star in day-of-week covers 0-6, since 7 is Sunday again
                if (slash >= 0 && part == text) step = stepValue;
            }
            else
            {
                // The search starts at index 1 so a leading '-' is never taken as the range dash.
                // It then reaches Value as text and is rejected there instead of giving an empty
                // low end.
                int dash = body.IndexOf('-', 1);
                if (dash > 0)
                {
                    lo = Value(body[..dash], spec, col);
                    hi = Value(body[(dash + 1)..], spec, col + dash + 1);
                    // A range ending at 0 is read as ending at 7, so 5-0 covers Friday, Saturday
                    // and Sunday. The loop below then stores 7 as bit 0.
                    if (spec == DowSpec && hi == 0 && lo > 0) hi = 7;   // allow 5-0 for Fri-Sun
                    if (lo > hi) throw new InputException($"In the {spec.Name} field, the range {body} runs backwards; put the smaller value first.", 1, col);
                }
                else
                {
                    lo = Value(body, spec, col);
                    // A single value with a step runs to the end of the field, as in cron: "5/15"
                    // in minutes gives 5, 20, 35 and 50.
                    hi = slash >= 0 ? (spec == DowSpec ? 6 : spec.Max) : lo;
                }
            }

            // Every value lands as one bit in a 64-bit mask, and every field maximum is at most
            // 59, so the shift never overflows. Duplicates from overlapping list items simply set
            // the same bit again.
            for (int v = lo; v <= hi; v += stepValue)
                values |= 1UL << (spec == DowSpec && v == 7 ? 0 : v);
        }

        return new CronField(spec.Name, text, values, star, step);
    }

    private static int Value(string s, Spec spec, int col)
    {
        if (s.Length == 0)
            throw new InputException($"The {spec.Name} field has a value missing.", 1, col);

        var u = s.ToUpperInvariant();
        // Quartz forms such as L, W, LW, 15W and 3L are spotted and named here, before the name
        // lookup can turn them down with a less helpful message.
        if (u is "L" or "W" or "LW" || (u.Length > 1 && char.IsDigit(u[0])
            && (u[^1] == 'L' || u[^1] == 'W') && u[..^1].All(char.IsDigit)))
            throw new InputException($"\"{s}\" in the {spec.Name} field uses L or W, an extension from other schedulers (Quartz) that this tool does not support.", 1, col);

        // A pure number (rather than the named form), range-checked before anything moves.
        if (s.All(c => c >= '0' && c <= '9'))
        {
            // Four digits are enough for zero-padded values such as "0005". The length check also
            // stops very long digit strings before they get to int.TryParse.
            if (s.Length > 4 || !int.TryParse(s, NumberStyles.None, Inv, out int n) || n < spec.Min || n > spec.Max)
                throw new InputException($"The {spec.Name} field allows {spec.Min} to {spec.Max}{(spec == DowSpec ? " (0 and 7 are both Sunday)" : "")}, but this has {s}.", 1, col);
            return n;
        }

        if (spec.Names != null)
        {
            int i = Array.FindIndex(spec.Names, n => n.Equals(s, StringComparison.OrdinalIgnoreCase));
            if (i >= 0) return i + spec.NameBase;
            throw new InputException(spec == MonthSpec ? $"\"{s}\" is not a month; use JAN to DEC or 1 to 12."
                : $"\"{s}\" is not a day of the week; use SUN to SAT or 0 to 7.", 1, col);
        }

        throw new InputException($"The {spec.Name} field takes numbers from {spec.Min} to {spec.Max}, but this has \"{s}\".", 1, col);
    }

    // ----- talking about it -----

    /// <summary>
    /// Says what an expression does in plain English, the way the schedule is spoken:
    /// "At 09:30 on weekdays", "Every 5 minutes between 09:00 and 17:59".
    /// </summary>
    public static string Explain(string expression) => Explain(Parse(expression));

    /// <summary>Same, from an expression already read.</summary>
    public static string Explain(CronExpression e)
    {
        ArgumentNullException.ThrowIfNull(e);
        var time = TimePart(e);
        // A seconds field holding only 0 is said the same way as a five-field expression, so "0 30
        // 9 * * *" reads like "30 9 * * *".
        if (e.Second is { } s && !(s.Values.Count == 1 && s.Values[0] == 0))
        {
            string sec = s.IsWildcard ? "Every second"
                : s.Step > 1 ? $"Every {s.Step} seconds"
                : s.Values.Count == 1 ? $"At second {s.Values[0]}"
                : "At seconds " + NumberList(s.Values);
            time = time == "Every minute" ? (sec.StartsWith("At", StringComparison.Ordinal) ? sec + " of every minute" : sec)
                : sec + " of the minute, " + char.ToLowerInvariant(time[0]) + time[1..];
        }

        // "every day" is only added when the time reads as fixed clock times such as "At 09:30".
        // After "Every 5 minutes" it would sound repeated.
        string when = DayPart(e, time.Contains(':') && !time.StartsWith("Every", StringComparison.Ordinal));
        return when.Length == 0 ? time : time + " " + when;
    }

    private static string Clock(int h, int m) => h.ToString("00", Inv) + ":" + m.ToString("00", Inv);

    private static string TimePart(CronExpression e)
    {
        var mi = e.Minute;
        var hr = e.Hour;
        // A field counts as all values if it was starred, stepped by 1, or lists every value, so
        // "0-59" reads the same as "*".
        bool minutesAll = mi.IsWildcard || mi.Step == 1 || mi.Values.Count == 60;
        bool minutesStep = mi.Step > 1;
        bool hoursAll = hr.IsWildcard || hr.Step == 1 || hr.Values.Count == 24;

        if (minutesAll || minutesStep)
        {
            string every = !minutesAll ? $"Every {mi.Step} minutes" : "Every minute";
            if (hoursAll) return every;
            if (hr.Step > 1) return every + ", during every " + Ordinal(hr.Step) + " hour";
            return IsRun(hr.Values)
                ? $"{every} between {Clock(hr.Values[0], 0)} and {Clock(hr.Values[^1], 59)}"
                : $"{every} during the hours starting " + JoinAnd(hr.Values.Select(v => Clock(v, 0)));
        }

        if (hoursAll || hr.Step > 1)
        {
            string every = hoursAll ? "every hour" : "every " + Ordinal(hr.Step) + " hour";
            if (mi.Values.Count == 1)
                return mi.Values[0] == 0
                    ? (hoursAll ? "Every hour, on the hour" : "On the hour, " + every)
                    : $"At {mi.Values[0]} {(mi.Values[0] == 1 ? "minute" : "minutes")} past {every}";
            return "At " + NumberList(mi.Values) + " minutes past " + every;
        }

        // Up to six combinations are spelled out as clock times, for example "At 09:00, 09:30 and
        // 17:00". Above that, minutes and hours are given separately.
        if (mi.Values.Count * hr.Values.Count <= 6)
            return "At " + JoinAnd(hr.Values.SelectMany(hh => mi.Values, (hh, mm) => Clock(hh, mm)));

        string minutesPart = mi.Values.Count == 1
            ? (mi.Values[0] == 0 ? "On the hour" : $"At {mi.Values[0]} {(mi.Values[0] == 1 ? "minute" : "minutes")} past the hour")
            : "At " + NumberList(mi.Values) + " minutes past the hour";
        string hoursPart = IsRun(hr.Values)
            ? "from " + Clock(hr.Values[0], 0) + " to " + Clock(hr.Values[^1], 0)
            : "during the hours starting " + JoinAnd(hr.Values.Select(v => Clock(v, 0)));
        return minutesPart + ", " + hoursPart;
    }

    private static string DayPart(CronExpression e, bool timeIsFixed)
    {
        var dom = e.DayOfMonth;
        var dow = e.DayOfWeek;
        var mon = e.Month;
        bool domAll = dom.IsWildcard || dom.Step == 1 || dom.Values.Count == 31;
        bool dowAll = dow.IsWildcard || dow.Step == 1 || dow.Values.Count == 7;
        bool monAll = mon.IsWildcard || mon.Step == 1 || mon.Values.Count == 12;
        string inMonths = monAll ? "" : "in " + NameList(mon.Values, MonthWords, 1);

        // A time alone reads as daily already, so "every day" is only added when the time is
        // fixed.
        if (domAll && dowAll) return monAll ? (timeIsFixed ? "every day" : "") : (timeIsFixed ? "every day " : "") + inMonths;
        string weekday = WeekdayText(dow);
        if (domAll) return monAll ? weekday : weekday + " " + inMonths;

        string onDays;
        if (dom.Step > 1)
            onDays = "on every " + Ordinal(dom.Step) + " day of the month";
        else if (!monAll && mon.Values.Count == 1 && dowAll)
            return "on the " + OrdinalList(dom.Values) + " of " + MonthWords[mon.Values[0] - 1];
        else
            onDays = "on the " + OrdinalList(dom.Values) + " of the month";

        if (dowAll) return monAll ? onDays : onDays + ", " + inMonths;

        // When both day fields are restricted, CronExpression decides whether either one is enough
        // or both must hold. The wording follows that rule.
        string both = e.DaysAreEitherOr
            ? onDays + ", and also " + weekday
            : onDays + ", but only when that day is " + WeekdayNames(dow);
        return monAll ? both : both + ", " + inMonths;
    }

    private static string WeekdayText(CronField dow)
    {
        var v = dow.Values;
        if (v.SequenceEqual(new[] { 1, 2, 3, 4, 5 })) return "on weekdays";
        if (v.SequenceEqual(new[] { 0, 6 })) return "at weekends";
        return "on " + NameList(v, DayWords, 0);
    }

    private static string WeekdayNames(CronField dow)
    {
        var v = dow.Values;
        if (v.SequenceEqual(new[] { 1, 2, 3, 4, 5 })) return "a weekday";
        if (v.SequenceEqual(new[] { 0, 6 })) return "at the weekend";
        return "a " + JoinOr(v.Select(d => DayWords[d]));
    }

    private static bool IsRun(IReadOnlyList<int> v)
    {
        for (int i = 1; i < v.Count; i++) if (v[i] != v[i - 1] + 1) return false;
        // An empty list is not a run, so callers can index [0] and [^1] after a true result.
        return v.Count >= 1;
    }

    private static string NameList(IReadOnlyList<int> values, string[] words, int nameBase)
    {
        var parts = new List<string>();
        for (int i = 0; i < values.Count; )
        {
            int j = i;
            while (j + 1 < values.Count && values[j + 1] == values[j] + 1) j++;
            // Three or more values in a row become "X to Y". Two in a row are kept as separate
            // items.
            if (j - i >= 2) parts.Add(words[values[i] - nameBase] + " to " + words[values[j] - nameBase]);
            else for (int k = i; k <= j; k++) parts.Add(words[values[k] - nameBase]);
            i = j + 1;
        }
        return JoinAnd(parts);
    }

    private static string NumberList(IReadOnlyList<int> values)
    {
        var parts = new List<string>();
        for (int i = 0; i < values.Count; )
        {
            int j = i;
            while (j + 1 < values.Count && values[j + 1] == values[j] + 1) j++;
            if (j - i >= 2) parts.Add($"{values[i]} to {values[j]}");
            else for (int k = i; k <= j; k++) parts.Add(values[k].ToString(Inv));
            i = j + 1;
        }
        return JoinAnd(parts);
    }

    private static string OrdinalList(IReadOnlyList<int> values)
    {
        var parts = new List<string>();
        for (int i = 0; i < values.Count; )
        {
            int j = i;
            while (j + 1 < values.Count && values[j + 1] == values[j] + 1) j++;
            if (j - i >= 2) parts.Add(Ordinal(values[i]) + " to " + Ordinal(values[j]));
            else for (int k = i; k <= j; k++) parts.Add(Ordinal(values[k]));
            i = j + 1;
        }
        return JoinAnd(parts);
    }

    private static string JoinAnd(IEnumerable<string> items) => Join(items, " and ");
    private static string JoinOr(IEnumerable<string> items) => Join(items, " or ");
    private static string Join(IEnumerable<string> items, string last)
    {
        var a = items.ToList();
        return a.Count switch { 0 => "", 1 => a[0], _ => string.Join(", ", a.Take(a.Count - 1)) + last + a[^1] };
    }

    internal static string Ordinal(int n)
    {
        int m = n % 100;
        // 11, 12 and 13 take "th" even though they end in 1, 2 or 3, and so do 111 and 112.
        string suffix = m is >= 11 and <= 13 ? "th" : (n % 10) switch { 1 => "st", 2 => "nd", 3 => "rd", _ => "th" };
        return n.ToString(Inv) + suffix;
    }

    // ----- when it runs -----

    /// <summary>
    /// The next <paramref name="count"/> moments the expression comes due (at most 10,000), as the
    /// moment in the given time zone, never in the machine's own. Where a wall-clock time cannot
    /// happen, as at a clock change's skipped hour, it is moved past the change, unless the hour
    /// field starts with a star, when it is left out. Where it happens twice, as at the autumn
    /// repeat, it is listed at its first passing, and at its second too when the hour field
    /// starts with a star.
    /// </summary>
    public static IReadOnlyList<DateTimeOffset> NextRuns(string expression, DateTimeOffset after, TimeZoneInfo zone, int count)
        => NextRuns(Parse(expression), after, zone, count);

    /// <summary>Same, from an expression already read.</summary>
    public static IReadOnlyList<DateTimeOffset> NextRuns(CronExpression e, DateTimeOffset after, TimeZoneInfo zone, int count)
    {
        ArgumentNullException.ThrowIfNull(e);
        ArgumentNullException.ThrowIfNull(zone);

        var results = new List<DateTimeOffset>();
        void Emit(DateTimeOffset t)
        {
            // Once count is reached, or for anything at or before `after`, the instant is dropped.
            // The limit also covers the second passings that are flushed from the queue.
            if (results.Count >= count || t <= after) return;
            // keep them unique in instant, since the same moment reached twice is the same moment
            if (results.Count > 0 && t <= results.Last()) return;
            results.Add(TimeZoneInfo.ConvertTime(t, zone));
        }
        if (count <= 0) return results;
        // The cap is applied after the count <= 0 check, so a zero or negative count returns an
        // empty list.
        count = Math.Min(count, 10_000);   // a cap, not an endless list

        bool hourStar = e.Hour.StartsWithStar;

        // Searching is done in the zone's wall-clock time. `after` is converted first, so the
        // machine's own zone never takes part.
        var w = TimeZoneInfo.ConvertTime(after, zone).DateTime;
        // Sub-second parts are always dropped, and seconds too when the expression has no seconds
        // field. Each search step then lands on a whole minute or second.
        w = new DateTime(w.Year, w.Month, w.Day, w.Hour, w.Minute, e.HasSeconds ? w.Second : 0);
        // The search stops a century out, and never later than 9998, so AddMonths and AddDays
        // inside NextWall stay below DateTime's year 9999 limit.
        int lastYear = Math.Min(w.Year + 100, 9998);
        var step = e.HasSeconds ? TimeSpan.FromSeconds(1) : TimeSpan.FromMinutes(1);

        var second = new Queue<DateTimeOffset>();   // second passings of a repeated hour, waiting their turn

        while (results.Count < count)
        {
            var next = w.Year > lastYear ? null : NextWall(e, w, lastYear);
            if (next is not { } local)
            {
                while (second.Count > 0) Emit(second.Dequeue());
                break;
            }

            DateTimeOffset put;
            DateTimeOffset? again = null;
            bool dropMoved = false;
            if (zone.IsInvalidTime(local))
            {
                // A wall time that falls in the skipped hour is moved past the change. With a star
                // in the hour field the other hours already cover that span, so the moved copy is
                // dropped instead of doubling up.
                put = TimeZones.Around(local, zone).Moment;
                dropMoved = hourStar;
            }
            else if (zone.IsAmbiguousTime(local))
            {
                var offsets = zone.GetAmbiguousTimeOffsets(local);
                // For the repeated hour the larger offset is the earlier instant. Listing that one
                // first gives the first passing.
                put = new DateTimeOffset(local, offsets.Max());
                // Only a starred hour field wants both passings. The second is held in a queue
                // because instants found later in wall time can still come before it.
                if (hourStar) again = new DateTimeOffset(local, offsets.Min());
            }
            else
            {
                put = new DateTimeOffset(local, zone.GetUtcOffset(local));
            }

            if (!dropMoved)
            {
                // Second passings that fall before this moment go first.
                while (second.Count > 0 && second.Peek() <= put) Emit(second.Dequeue());
                Emit(put);
            }

            if (again is { } a) second.Enqueue(a);

            // Searching resumes one unit after the wall time just used, not after the shifted
            // instant. This way a skipped-hour time never moves the search past later times on the
            // same day.
            w = local + step;
        }

        return results;
    }

    /// <summary>
    /// The next local time at or after <paramref name="w"/> that every field is happy with, or
    /// <c>null</c> once the year is past <paramref name="lastYear"/>. Months are skipped a whole
    /// month at a time, days a whole day, and an hour a whole hour, so a long search checks far
    /// fewer moments than one step at a time would.
    /// </summary>
    private static DateTime? NextWall(CronExpression e, DateTime w, int lastYear)
    {
        while (true)
        {
            if (w.Year > lastYear) return null;
            // Jumping to the first of the next month also resets the day, hour and minute, which
            // is what the finer checks below expect.
            if (!e.Month.Has(w.Month)) { w = new DateTime(w.Year, w.Month, 1).AddMonths(1); continue; }
            if (!e.MatchesDay(w)) { w = w.Date.AddDays(1); continue; }
            if (!e.Hour.Has(w.Hour))
            {
                // A result outside 0-23 means no hour is left today. Going to midnight tomorrow
                // lets the day check run again.
                int hh = e.Hour.Next(w.Hour + 1);
                w = hh is >= 0 and <= 23 ? w.Date.AddHours(hh) : w.Date.AddDays(1);
                continue;
            }
            // With no minute left in this hour, the search moves to the top of the next hour.
            // AddHours carries over into the next day at 23:00.
            if (!e.Minute.Has(w.Minute)) { int mm = e.Minute.Next(w.Minute + 1); w = mm is < 0 or > 59 ? w.Date.AddHours(w.Hour).AddHours(1) : w.Date.AddHours(w.Hour).AddMinutes(mm); continue; }
            if (e.Second is not { } s || s.Has(w.Second)) break;
            int ss = s.Next(w.Second + 1);
            // With no second left in this minute, the search moves to the start of the next
            // minute.
            w = ss is < 0 or > 59 ? w.Date.AddHours(w.Hour).AddMinutes(w.Minute).AddMinutes(1) : w.Date.AddHours(w.Hour).AddMinutes(w.Minute).AddSeconds(ss);
        }
        return w;
    }

    // ----- writing one -----

    /// <summary>Every <c>n</c> minutes, from <c>*/n * * * *</c>.</summary>
    public static string EveryMinutes(int n)
    {
        if (n is < 1 or > 59) throw new InputException("Choose a number of minutes from 1 to 59.", 0, 0);
        return n == 1 ? "* * * * *" : $"*/{n} * * * *";
    }

    /// <summary>At <paramref name="minute"/> past every hour.</summary>
    public static string HourlyAt(int minute) { CheckMinute(minute); return $"{minute} * * * *"; }

    /// <summary>At a time of day, every day.</summary>
    public static string DailyAt(int hour, int minute) { CheckTime(hour, minute); return $"{minute} {hour} * * *"; }

    /// <summary>At a time of day on the named days of the week.</summary>
    public static string WeeklyOn(IEnumerable<DayOfWeek> days, int hour, int minute)
    {
        ArgumentNullException.ThrowIfNull(days);
        CheckTime(hour, minute);
        // Duplicates are removed and the days sorted before compressing, so the same chosen days
        // always give the same text.
        var d = days.Select(x => (int)x).Distinct().OrderBy(x => x).ToList();
        if (d.Count == 0) throw new InputException("Choose at least one day of the week.", 0, 0);
        // DayOfWeek is an enum, so a cast outside 0-6 is a mistake by the caller and throws
        // ArgumentException, not an input message.
        if (d.Any(x => x is < 0 or > 6)) throw new ArgumentException("Unknown day of the week.", nameof(days));
        // All seven days are written as "*" so Explain and NextRuns treat them as unrestricted.
        return $"{minute} {hour} * * {(d.Count == 7 ? "*" : Compress(d))}";
    }

    /// <summary>At a time of day on a day of the month.</summary>
    public static string MonthlyOn(int day, int hour, int minute)
    {
        if (day is < 1 or > 31) throw new InputException("Choose a day of the month from 1 to 31.", 0, 0);
        CheckTime(hour, minute);
        return $"{minute} {hour} {day} * *";
    }

    /// <summary>
    /// A five-field expression assembled from five typed fields, checked as whole. The values are
    /// given as text because that is what a crontab fragment is; an empty field becomes <c>*</c>.
    /// </summary>
    public static string Custom(string minute, string hour, string dayOfMonth, string month, string dayOfWeek)
    {
        string e = $"{FieldOrStar(minute)} {FieldOrStar(hour)} {FieldOrStar(dayOfMonth)} {FieldOrStar(month)} {FieldOrStar(dayOfWeek)}";
        // Parsing is done only so that bad input throws with its message. The string returned is
        // the joined text, not something rebuilt from the parse.
        Parse(e);
        return e;
    }

    internal static string FieldOrStar(string s) => string.IsNullOrWhiteSpace(s) ? "*"
        : new string(s.Where(c => !char.IsWhiteSpace(c)).ToArray());

    private static void CheckMinute(int minute) { if (minute is < 0 or > 59) throw new InputException("The minute must be from 0 to 59.", 0, 0); }
    private static void CheckTime(int hour, int minute) { if (hour is < 0 or > 23) throw new InputException("The hour must be from 0 to 23.", 0, 0); CheckMinute(minute); }

    // runs of three or more ascending values become a range such as "1-5"; the rest stay a list
    private static string Compress(List<int> v)
    {
        var sb = new StringBuilder();
        for (int i = 0; i < v.Count; )
        {
            int j = i;
            while (j + 1 < v.Count && v[j + 1] == v[j] + 1) j++;
            if (sb.Length > 0) sb.Append(',');
            if (j - i >= 2) sb.Append(v[i]).Append('-').Append(v[j]);
            else sb.Append(string.Join(",", v.Skip(i).Take(j - i + 1)));
            i = j + 1;
        }
        return sb.ToString();
    }
}
