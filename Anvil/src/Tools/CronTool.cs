/*
 * Explains a cron expression, lists its next runs, or builds one; nothing is scheduled. Both modes
 * end in Describe. Describe parses the expression with Cron.Parse and asks Cron.NextRuns for up to
 * ten runs in the chosen zone, counted from the args' current time. It then lays out the
 * expression, its meaning and those runs as facts. The build mode first assembles an expression
 * from its options. Along the way, Days turns the typed weekday box into a list and a local Custom
 * checks the custom box.
 */
using Anvil.Core;
using Anvil.Core.Time;
using Anvil.Ui;

namespace Anvil.Tools;

/// <summary>
/// Two jobs. "Explain" takes a cron expression and says what it means, how it counts the
/// days, and the next runs in a chosen zone. "Build" makes the common ones as proper
/// five-field expressions. This tool does not run anything.
/// </summary>
public sealed class CronTool : TextTool
{
	public override string Id => "cron";
	public override string Name => "Cron";
	public override string Category => "Time";
	public override string Glyph => "\uE787";
	public override string Summary => "Explain a cron expression, list its next runs, or build one";

	public override string[] Keywords =>
		["crontab", "schedule", "job", "next run", "every", "scheduler"];

	/// <summary>
	/// Ordered to match DayOfWeek's numbering with Sunday at index 0, so an index from One is also
	/// a cron day number.
	/// </summary>
	private static readonly DayOfWeek[] Week =
	[
		DayOfWeek.Sunday, DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday,
		DayOfWeek.Thursday, DayOfWeek.Friday, DayOfWeek.Saturday
	];

	private static Result Describe(string expression, TimeZoneInfo zone, DateTimeOffset now)
	{
		var parsed = Cron.Parse(expression);

		List<Fact> runs = [];
		// Run numbers start at 1 and label each fact.
		var i = 1;
		foreach (var run in Cron.NextRuns(parsed, now, zone, 10))
		{
			runs.Add(new Fact((i++).ToString(),
				$"{run:ddd d MMM yyyy, HH:mm:ss zzz}    {UnixTime.Relative(run, now)}"));
		}
		// When no future run comes back, a single unlabelled fact says so in place of the list.
		if (runs.Count == 0)
		{
			runs.Add(new Fact("", "This expression never runs again.", "watch"));
		}

		var result = Result.Facts(
		[
			new Section("", new List<Fact>
			{
				new("Expression", parsed.Normalised),
				new("Meaning", Cron.Explain(parsed), "accent"),
				new("Form", parsed.FormLabel)
			}),
			new Section("Next 10 run times in " + zone.Id, runs,
				"Across a clock change: a job at a fixed hour that falls in a skipped hour runs once when the clocks jump, and a job in a repeated hour runs only the first time.")
		]);
		// The normalised expression becomes the text output as well as the first fact.
		result.Text = parsed.Normalised;

		if (parsed.DaysAreEitherOr)
		{
			result.Note("Both the day of the month and the day of the week are set, so the job runs when either one matches (the standard cron rule).");
		}
		return result;
	}

	/// <summary>
	/// Reads the weekday box. Accepts ranges ("Mon-Fri"), lists ("Tue, Thu"), names in full or
	/// short, digits 0 to 7 (7 is another Sunday), and the words "weekdays" and "weekends".
	/// </summary>
	private static List<DayOfWeek> Days(string typed)
	{
		var text = typed.Trim().ToLowerInvariant();
		if (text is "" or "every day" or "daily" or "all" or "*")
		{
			return [.. Week];
		}
		if (text is "weekdays" or "weekday")
		{
			// Indices 1 to 5, Monday through Friday.
			return [.. Week[1..6]];
		}
		if (text is "weekend" or "weekends")
		{
			return [DayOfWeek.Saturday, DayOfWeek.Sunday];
		}

		List<DayOfWeek> days = [];
		foreach (var part in text.Split(',', StringSplitOptions.RemoveEmptyEntries))
		{
			// A part with exactly one hyphen is a range; a part with more hyphens falls through to
			// One, which rejects it as not a day.
			var pieces = part.Split('-');
			if (pieces.Length == 2)
			{
				var from = One(pieces[0]);
				var to = One(pieces[1]);
				// Cron allows a range to wrap the end of the week ("sat-mon").
				for (var d = from; ; d = (d + 1) % 7)
				{
					// Walks forward from the start day, wrapping modulo 7, until the end day is
					// added: "sat-mon" gives Saturday, Sunday, Monday, and "wed-wed" gives
					// Wednesday alone.
					days.Add(Week[d]);
					if (d == to)
					{
						break;
					}
				}
				continue;
			}
			days.Add(Week[One(part)]);
		}
		// Distinct drops days named twice while keeping the order of first mention.
		return [.. days.Distinct()];

		static int One(string s)
		{
			s = s.Trim();
			// Digits 0 to 7 are accepted and 7 becomes 0, Sunday.
			if (int.TryParse(s, out var number) && number is >= 0 and <= 7)
			{
				return number % 7;
			}
			// A name matches as a prefix of the English day name, ignoring case, and needs at
			// least two letters: "tu" is Tuesday, while "t" or "s" match nothing and are rejected.
			var named = Array.FindIndex(Week, q =>
				q.ToString().StartsWith(s, StringComparison.OrdinalIgnoreCase) && s.Length >= 2);
			if (named < 0)
			{
				throw new InputException("\"" + s + "\" is not a day of the week. Write days like Mon-Fri or Mon, Wed, Fri.");
			}
			return named;
		}
	}

	protected override Spec Build() => new()
	{
		Modes =
		[
			new Mode
			{
				Id = "explain", Label = "Explain", Sample = "*/15 9-17 * * 1-5",
				InputTitle = "Cron expression", OutputTitle = "What it means",
				Options = [Shared.ZoneOpt("zone", "Time zone")],
				Run = a => Describe(a.Text.Trim(), Shared.Zone(a.Str("zone")), a.Now)
			},
			new Mode
			{
				Id = "build", Label = "Build", Input = InputKind.None, OutputTitle = "The expression",
				Options =
				[
					new Choice("kind", "Run", [("minutes", "Every N minutes"), ("hourly", "Every hour"),
						("daily", "Every day"), ("weekly", "On chosen weekdays"),
						("monthly", "Once a month"), ("custom", "Custom fields")], "daily"),
					new IntOpt("n", "N", 15, 1, 59),
					new IntOpt("hour", "Hour", 9, 0, 23),
					new IntOpt("minute", "Minute", 0, 0, 59),
					new TextOpt("days", "Weekdays", "Mon-Fri", "Mon-Fri, or Mon, Wed, Fri, or weekdays"),
					new IntOpt("day", "Day of month", 1, 1, 31),
					new TextOpt("fields", "Custom (minute hour day month weekday)", "0 9 * * 1-5", "Five fields separated by spaces", 150),
					Shared.ZoneOpt("zone", "Time zone")
				],
				Run = a =>
				{
					// An unknown kind and "daily" both take the default branch.
					string expression = a.Choice("kind") switch
					{
						"minutes" => Cron.EveryMinutes(a.Int("n")),
						"hourly" => Cron.HourlyAt(a.Int("minute")),
						"weekly" => Cron.WeeklyOn(Days(a.Str("days")), a.Int("hour"), a.Int("minute")),
						"monthly" => Cron.MonthlyOn(a.Int("day"), a.Int("hour"), a.Int("minute")),
						"custom" => Custom(a.Str("fields")),
						_ => Cron.DailyAt(a.Int("hour"), a.Int("minute"))
					};
					return Describe(expression, Shared.Zone(a.Str("zone")), a.Now);

					static string Custom(string typed)
					{
						// Empty entries are removed, so several spaces in a row still separate
						// just two fields; tabs are not separators.
						var f = typed.Split(' ', StringSplitOptions.RemoveEmptyEntries);
						if (f.Length != 5)
						{
							throw new InputException("The custom box needs five fields: minute, hour, day of month, month, day of week.");
						}
						return Cron.Custom(f[0], f[1], f[2], f[3], f[4]);
					}
				}
			}
		]
	};
}
