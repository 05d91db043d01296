/*
 * Turns free-form date text into a ParsedDate by trying a fixed list of patterns in order; the
 * first pattern that matches decides how the text is read, and later patterns are never tried.
 * Matched numbers go to Build, which checks the calendar and clock fields and then passes a
 * wall-clock DateTime to Finish. Week and ordinal dates skip Build and go straight to Finish with
 * no time. Finish either applies an explicit offset or resolves the wall clock in the caller's
 * zone through TimeZones.Resolve. Every rejection is an InputException whose message is written
 * for the person who typed the text.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace Anvil.Core.Time;
public static partial class DateParser
{
	/// <summary>
	/// Used for number parsing and for month and day names, so results do not depend on the current
	/// culture.
	/// </summary>
	static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
	/// <summary>
	/// Lowercase so MonthIndex can match prefixes ordinally; index plus one is the month number.
	/// </summary>
	static readonly string[] Months = ["january", "february", "march", "april", "may", "june", "july", "august", "september", "october", "november", "december"];
	/// <summary>
	/// Sunday comes first so each index equals the matching DayOfWeek value, which CheckWeekday
	/// compares against.
	/// </summary>
	static readonly string[] Days = ["sunday", "monday", "tuesday", "wednesday", "thursday", "friday", "saturday"];
	/// <summary>
	/// IgnoreCase lets "FEB", "t", "z" or "PM" match, but group values keep their original case, so
	/// later code lowercases or uppercases them.
	/// </summary>
	const RegexOptions Opt = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;
	// The time that can follow a date.
	const string TimeTail = @"(?:,?\s+(?:at\s+)?(?<h>\d{1,2}):(?<mi>\d{2})(?::(?<s>\d{2})(?:[.,](?<f>\d{1,9}))?)?(?:\s*(?<ap>[ap]\.?m\.?))?(?:\s*(?<z>Z|UTC|GMT|[+-]\d{2}:?\d{2}))?)?";

	/// <summary>
	/// Accepts T or a space before the time, and the zone may follow one optional space, e.g.
	/// "2024-02-29 14:30" or "2024-02-29T14:30:00.5Z".
	/// </summary>
	[GeneratedRegex(@"^(?<y>\d{4})-(?<mo>\d{2})-(?<d>\d{2})(?:(?<sep>[T ])(?<h>\d{2}):(?<mi>\d{2})(?::(?<s>\d{2})(?:[.,](?<f>\d{1,9}))?)?\s?(?<z>Z|UTC|GMT|[+-]\d{2}(?::?\d{2})?)?)?$", Opt)]
	private static partial Regex IsoExtended();
	/// <summary>
	/// Compact form always needs the T and a time, e.g. "20240229T143000Z".
	/// </summary>
	[GeneratedRegex(@"^(?<y>\d{4})(?<mo>\d{2})(?<d>\d{2})T(?<h>\d{2})(?<mi>\d{2})(?<s>\d{2})?(?:[.,](?<f>\d{1,9}))?(?<z>Z|[+-]\d{2}(?::?\d{2})?)?$", Opt)]
	private static partial Regex IsoBasic();
	/// <summary>
	/// Matches forms such as "2024-W09-4" and "2024W094"; a missing weekday means Monday.
	/// </summary>
	[GeneratedRegex(@"^(?<y>\d{4})-?W(?<w>\d{2})(?:-?(?<wd>\d))?$", Opt)]
	private static partial Regex IsoWeek();
	[GeneratedRegex(@"^(?<y>\d{4})-(?<doy>\d{3})$", Opt)]
	private static partial Regex IsoOrdinal();
	/// <summary>
	/// The zone group also accepts any one to five letters, so "am" or "pm" can land there; Parse
	/// rejects those cases.
	/// </summary>
	[GeneratedRegex(@"^(?:(?<dow>[a-z]{3}),\s*)?(?<d>\d{1,2})\s+(?<mon>[a-z]{3})\s+(?<y>\d{4})\s+(?<h>\d{2}):(?<mi>\d{2})(?::(?<s>\d{2}))?\s+(?<z>[+-]\d{4}|[a-z]{1,5})$", Opt)]
	private static partial Regex Rfc2822();
	[GeneratedRegex(@"^(?:(?<dow>[a-z]+),?\s+)?(?<d>\d{1,2})(?:st|nd|rd|th)?\s+(?<mon>[a-z]+)\.?,?\s+(?<y>\d{4})" + TimeTail + "$", Opt)]
	private static partial Regex DayMonthYear();
	[GeneratedRegex(@"^(?:(?<dow>[a-z]+),?\s+)?(?<mon>[a-z]+)\.?\s+(?<d>\d{1,2})(?:st|nd|rd|th)?,?\s+(?<y>\d{4})" + TimeTail + "$", Opt)]
	private static partial Regex MonthDayYear();
	/// <summary>
	/// \k&lt;q&gt; makes both separators the same, so "2024/02.29" does not match.
	/// </summary>
	[GeneratedRegex(@"^(?<y>\d{4})(?<q>[/.])(?<mo>\d{1,2})\k<q>(?<d>\d{1,2})" + TimeTail + "$", Opt)]
	private static partial Regex YearFirst();
	/// <summary>
	/// Allows two-digit years so that Parse can reject them with a specific hint.
	/// </summary>
	[GeneratedRegex(@"^(?<a>\d{1,2})(?<q>[/.\-])(?<b>\d{1,2})\k<q>(?<y>\d{2,4})" + TimeTail + "$", Opt)]
	private static partial Regex Numeric();

	public static ParsedDate Parse(string? text, TimeZoneInfo zone)
	{
		ArgumentNullException.ThrowIfNull(zone);
		// Null and whitespace-only input both reach the empty-input message.
		var t = (text ?? "").Trim();
		if (t.Length == 0)
			throw new InputException("Type a date, for example 2024-02-29 14:30 or 29 Feb 2024.");
		if (t.Length > 100)
			throw new InputException("That is too long to be a date.");
		Match m;

		if ((m = IsoExtended().Match(t)).Success)
		{
			// No hour gives a date-only label; a space separator gives the named pattern label.
			string form = !m.Groups["h"].Success ? "ISO 8601 date"
				: m.Groups["sep"].Value == " " ? "Date and time (yyyy-MM-dd HH:mm:ss)" : "ISO 8601 date and time";
			return Build(m, Num(m, "y"), Num(m, "mo"), Num(m, "d"), form, zone);
		}
		if ((m = IsoBasic().Match(t)).Success)
			return Build(m, Num(m, "y"), Num(m, "mo"), Num(m, "d"), "ISO 8601 date and time (compact form)", zone);

		if ((m = IsoWeek().Match(t)).Success)
		{
			int y = Num(m, "y"), w = Num(m, "w");
			int day = m.Groups["wd"].Success ? Num(m, "wd") : 1;
			if (y < 1 || y > 9998)
				throw new InputException("The year must be between 1 and 9998 for a week date.");
			// Either 52 or 53, so week 53 is accepted only in long years.
			int weeks = ISOWeek.GetWeeksInYear(y);
			if (w < 1 || w > weeks)
				throw new InputException($"{y} has ISO weeks 1 to {weeks}; there is no week {w}.");
			if (day < 1 || day > 7)
				throw new InputException("In a week date the day is 1 (Monday) to 7 (Sunday).");
			// ISO numbers Monday 1 to Sunday 7, while DayOfWeek has Sunday 0 and Monday to
			// Saturday 1 to 6, so only 7 needs mapping.
			DateTime when = ISOWeek.ToDateTime(y, w, day == 7 ? DayOfWeek.Sunday : (DayOfWeek)day);
			return Finish(when, null, false, m.Groups["wd"].Success ? "ISO 8601 week date" : "ISO 8601 week (its Monday)", zone);
		}
		if ((m = IsoOrdinal().Match(t)).Success)
		{
			int y = Num(m, "y"), doy = Num(m, "doy");
			CheckYear(y);
			// For example, 2024-366 is accepted, and 2023-366 is rejected.
			int days = DateTime.IsLeapYear(y) ? 366 : 365;
			if (doy < 1 || doy > days)
				throw new InputException($"{y} has days 1 to {days}; there is no day {doy}.");
			// Day 60 of 2024 is 1 January plus 59 days, which is 29 February.
			return Finish(new DateTime(y, 1, 1).AddDays(doy - 1), null, false, "ISO 8601 ordinal date (year and day of year)", zone);
		}

		// An unknown month or an "am"/"pm" zone makes this pattern fail, so text like "29 Feb 2024
		// 02:30 pm" falls through to DayMonthYear, which reads am/pm.
		if ((m = Rfc2822().Match(t)).Success && MonthIndex(m.Groups["mon"].Value) > 0 && !m.Groups["z"].Value.Equals("am", StringComparison.OrdinalIgnoreCase) && !m.Groups["z"].Value.Equals("pm", StringComparison.OrdinalIgnoreCase))
		{
			var rfc = Build(m, Num(m, "y"), MonthIndex(m.Groups["mon"].Value), Num(m, "d"), "RFC 2822", zone);
			// Runs after Build because the weekday is checked against the built result.
			CheckWeekday(m, rfc);
			return rfc;
		}
		if ((m = DayMonthYear().Match(t)).Success)
		{
			// An unknown month name throws here instead of falling through to the numeric
			// patterns.
			var byName = Build(m, Num(m, "y"), MonthOrThrow(m.Groups["mon"].Value), Num(m, "d"), "Day, month name, year", zone);
			CheckWeekday(m, byName);
			return byName;
		}
		if ((m = MonthDayYear().Match(t)).Success)
		{
			var byName = Build(m, Num(m, "y"), MonthOrThrow(m.Groups["mon"].Value), Num(m, "d"), "Month name, day, year", zone);
			CheckWeekday(m, byName);
			return byName;
		}

		if ((m = YearFirst().Match(t)).Success)
			return Build(m, Num(m, "y"), Num(m, "mo"), Num(m, "d"), "Year, month, day", zone);

		if ((m = Numeric().Match(t)).Success)
		{
			if (m.Groups["y"].Length != 4)
				throw new InputException("Write the year with four digits, for example 14/11/2023.");
			int a = Num(m, "a"), b = Num(m, "b"), y = Num(m, "y");
			// Zero, any value over 31, or both over 12 cannot be a day and a month in either
			// order.
			if (a < 1 || b < 1 || (a > 12 && b > 12) || a > 31 || b > 31)
				throw new InputException($"{a} and {b} cannot be a day and a month.");
			// 14/11/2023 is read as 14 November 2023.
			if (a > 12)
				return Build(m, y, b, a, "Day, month, year (the first number is too big to be a month)", zone);
			if (b > 12)
				return Build(m, y, a, b, "Month, day, year (the second number is too big to be a month)", zone);
			// 5/5/2024 reads the same either way.
			if (a == b)
				return Build(m, y, a, a, "Day and month are the same number, so the order does not matter", zone);
			// 03/04/2024 reports 3 April and 4 March and suggests 2024-04-03 or 2024-03-04.
			throw new InputException(
				$"This date is ambiguous: it could be {a} {MonthName(b)} {y} (day first) or {b} {MonthName(a)} {y} (month first). " +
				$"Write it as {y:0000}-{b:00}-{a:00} or {y:0000}-{a:00}-{b:00} to say which.");
		}

		// Only digits, signs and dots are allowed, so text like "1700000000" gets the timestamp
		// hint.
		if (t.All(static c => c is >= '0' and <= '9' or '-' or '+' or '.'))
			throw new InputException("This looks like a number rather than a date. If it is a Unix timestamp, use the timestamp box.");
		throw new InputException("That date is not in a form this tool recognises. Try 2024-02-29 14:30:00, 2024-02-29T14:30:00Z, 29 Feb 2024 or Thu, 29 Feb 2024 14:30:00 +0000.");
	}

	/// <summary>
	/// Only valid for groups that matched digits, so callers check Success first for optional
	/// groups.
	/// </summary>
	static int Num(Match m, string g) => int.Parse(m.Groups[g].Value, Inv);

	static void CheckYear(int y)
	{
		if (y < 1 || y > 9999)
			throw new InputException("The year must be between 1 and 9999.");
	}

	static string MonthName(int month) => Inv.DateTimeFormat.GetMonthName(month);

	/// <summary>
	/// Needs at least three letters and returns the first month in calendar order whose name starts
	/// with them: "mar" gives 3 and "sept" gives 9, while "ma" gives 0.
	/// </summary>
	static int MonthIndex(string name)
	{
		string n = name.ToLowerInvariant();
		if (n.Length < 3)
			return 0;
		for (int i = 0; i < 12; i++)
			if (Months[i].StartsWith(n, StringComparison.Ordinal))
				return i + 1;
		return 0;
	}

	static int MonthOrThrow(string name)
	{
		int m = MonthIndex(name);
		if (m == 0)
			throw new InputException("\"" + name + "\" is not a month name.");
		return m;
	}

	/// <summary>
	/// Uses the same three-letter prefix rule as months and compares against the DayOfWeek of
	/// result.Moment, so "Fri, 29 Feb 2024" is rejected.
	/// </summary>
	static void CheckWeekday(Match m, ParsedDate result)
	{
		if (!m.Groups["dow"].Success)
			return;
		string dow = m.Groups["dow"].Value.ToLowerInvariant();
		int named = dow.Length < 3 ? -1 : Array.FindIndex(Days, d => d.StartsWith(dow, StringComparison.Ordinal));
		if (named < 0)
			throw new InputException("\"" + m.Groups["dow"].Value + "\" is not a day of the week.");
		DayOfWeek actual = result.Moment.DayOfWeek;
		if ((int)actual != named)
			throw new InputException(result.Moment.ToString("d MMMM yyyy", Inv) + " is a " + actual + ", not a " + Inv.DateTimeFormat.GetDayName((DayOfWeek)named) + ".");
	}

	// Rebuild the numbers of a matched date, check them, then settle the zone or offset.
	static ParsedDate Build(Match m, int y, int mo, int d, string form, TimeZoneInfo zone)
	{
		CheckYear(y);
		if (mo < 1 || mo > 12)
			throw new InputException($"There is no month {mo}; months run from 1 to 12.");
		// DaysInMonth needs a valid year and month, hence the checks above run first.
		int days = DateTime.DaysInMonth(y, mo);
		// 2023-02-29 gets the leap-year message, and other bad days get the month's length.
		if (d < 1 || d > days)
			throw new InputException(mo == 2 && d == 29
				? $"{y} is not a leap year, so there is no 29 February {y}."
				: $"{MonthName(mo)} {y} has {days} days; there is no day {d}.");
		bool hasTime = m.Groups["h"].Success;
		int h = 0, mi = 0, s = 0;
		long subTicks = 0;
		if (hasTime)
		{
			h = Num(m, "h");
			mi = Num(m, "mi");
			if (m.Groups["s"].Success)
				s = Num(m, "s");
			if (m.Groups["ap"].Success)
			{
				if (h < 1 || h > 12)
					throw new InputException($"With am or pm the hour is 1 to 12, not {h}.");
				bool pm = char.ToLowerInvariant(m.Groups["ap"].Value[0]) == 'p';
				// 12 am becomes 0, 12 pm stays 12, and 1 pm becomes 13.
				h = h % 12 + (pm ? 12 : 0);
			}
			if (h > 23)
				throw new InputException($"The hour must be 0 to 23, not {h}.");
			if (mi > 59)
				throw new InputException($"The minute must be 0 to 59, not {mi}.");
			if (s == 60)
				throw new InputException("Leap seconds (a seconds value of 60) are not supported.");
			if (s > 59)
				throw new InputException($"The second must be 0 to 59, not {s}.");
			if (m.Groups["f"].Success)
				subTicks = long.Parse(m.Groups["f"].Value.PadRight(9, '0')[..7], Inv);
		}
		DateTime wall = new DateTime(y, mo, d, h, mi, s).AddTicks(subTicks);
		TimeSpan? offset = m.Groups["z"].Success ? Offset(m.Groups["z"].Value) : null;
		return Finish(wall, offset, hasTime, form, zone);
	}

	static ParsedDate Finish(DateTime wall, TimeSpan? offset, bool hasTime, string form, TimeZoneInfo zone)
	{
		// An explicit offset fixes the instant directly; the DateTimeOffset constructor rejects
		// results outside its range, e.g. 0001-01-01 00:00+01:00, which is rethrown as an
		// InputException.
		if (offset is { } o)
		{
			try
			{
				return new ParsedDate(new DateTimeOffset(wall, o), form, hasTime, true, "");
			}
			catch (ArgumentException)
			{
				throw new InputException("With that offset the date falls outside the years 1 to 9999.");
			}
		}
		// Without an offset, the resolver's Kind decides the detail: the default Kind gets an
		// assumed-zone note, and any other Kind uses its explanation.
		WallClockReading r = TimeZones.Resolve(wall, zone);
		// Falls back to the platform zone id when there is no IANA id.
		string name = TimeZones.IanaId(zone) ?? zone.Id;
		string detail = r.Kind == default
			? "No time zone was given, so " + name + " was assumed."
			: r.Explanation;
		return new ParsedDate(r.Moment, form, hasTime, false, detail);
	}

	// "Z", zone abbreviations and numeric offsets, checked. Returns the offset to add to UTC.
	static TimeSpan Offset(string z)
	{
		string t = z.ToUpperInvariant();
		// "+05:30" becomes digits "0530", which is 5 h 30 min, and a two-digit "+05" from
		// IsoExtended gives 0 minutes.
		if (t[0] is '+' or '-')
		{
			string digits = t[1..].Replace(":", "");
			int hours = int.Parse(digits[..2], Inv);
			int minutes = digits.Length >= 4 ? int.Parse(digits[2..4], Inv) : 0;
			if (minutes > 59 || hours > 14 || (hours == 14 && minutes > 0))
				throw new InputException("\"" + z + "\" is not a possible offset from UTC; offsets go from -14:00 to +14:00.");
			TimeSpan abs = new TimeSpan(hours, minutes, 0);
			return t[0] == '-' ? -abs : abs;
		}
		// The abbreviations map to fixed offsets whatever the date; any other name, such as "CET",
		// throws.
		return t switch
		{
			"Z" or "UT" or "UTC" or "GMT" => TimeSpan.Zero,
			"EST"  => TimeSpan.FromHours(-5),
			"EDT"  => TimeSpan.FromHours(-4),
			"CST"  => TimeSpan.FromHours(-6),
			"CDT"  => TimeSpan.FromHours(-5),
			"MST"  => TimeSpan.FromHours(-7),
			"MDT"  => TimeSpan.FromHours(-6),
			"PST"  => TimeSpan.FromHours(-8),
			"PDT"  => TimeSpan.FromHours(-7),
			_ => throw new InputException("The zone \"" + z + "\" is not one this tool can read with certainty. Write the offset as numbers, for example +0100.")
		};
	}
}
