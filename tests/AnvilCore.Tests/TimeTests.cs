using Anvil.Core.Time;
using Xunit;

namespace Anvil.Core.Tests;

public class TimeTests
{
    static readonly TimeZoneInfo NewYork = TimeZones.Find("America/New_York");

    [Fact]
    public void TimeTool_BetweenZones_MovesClockReading()
    {
        // As the "zones" mode runs: both zones from the boxes, the text read in "from".
        var from = TimeZones.Find("India Standard Time");
        var to = TimeZones.Find("Europe/London");
        var parsed = DateParser.Parse("2024-03-10 09:30", from);
        // Re-express the parsed moment in "from" so its clock reading is the one typed there.
        var moment = TimeZoneInfo.ConvertTime(parsed.Moment, from);
        // Unspecified kind makes Convert treat the value as a wall-clock reading in "from".
        var c = TimeZones.Convert(DateTime.SpecifyKind(moment.DateTime, DateTimeKind.Unspecified), from, to);

        Assert.Equal(new DateTimeOffset(2024, 3, 10, 9, 30, 0, TimeSpan.FromHours(5.5)), c.Source);
        // 09:30 at +05:30 is 04:00 UTC, and London is still on GMT on 10 March.
        Assert.Equal(new DateTimeOffset(2024, 3, 10, 4, 0, 0, TimeSpan.Zero), c.Target);
        Assert.Equal(WallClockKind.Normal, c.Kind);
        Assert.Null(c.OtherSource);
    }

    [Fact]
    public void CronTool_Explain_ListsRunsInOffsetZone()
    {
        // As Describe runs: parse, the next 10 runs in the zone, and the meaning.
        var parsed = Cron.Parse("*/15 9-17 * * 1-5");
        var runs = Cron.NextRuns(parsed, new DateTimeOffset(2024, 3, 8, 12, 0, 0, TimeSpan.Zero), TimeZones.Find("+05:30"), 10);

        Assert.Equal("Every 15 minutes between 09:00 and 17:59 on weekdays", Cron.Explain(parsed));
        Assert.Equal(10, runs.Count);
        // The start, 12:00 UTC, is 17:30 on Friday at +05:30, so 17:45 is the last run that day.
        Assert.Equal(new DateTimeOffset(2024, 3, 8, 17, 45, 0, TimeSpan.FromHours(5.5)), runs[0]);
        // The weekend is skipped, so the next run is Monday at 09:00.
        Assert.Equal(new DateTimeOffset(2024, 3, 11, 9, 0, 0, TimeSpan.FromHours(5.5)), runs[1]);
    }

    [Fact]
    public void SkippedHour_IsReadPastTheJump_AndCronRunsAtTheJump()
    {
        var r = TimeZones.Resolve(new DateTime(2024, 3, 10, 2, 30, 0), NewYork);
        Assert.Equal(WallClockKind.Skipped, r.Kind);
        // 02:30 does not exist that night in New York, so it is read one hour on, as 03:30 EDT.
        Assert.Equal(new DateTimeOffset(2024, 3, 10, 3, 30, 0, TimeSpan.FromHours(-4)), r.Moment);

        var runs = Cron.NextRuns("30 2 * * *", new DateTimeOffset(2024, 3, 9, 12, 0, 0, TimeSpan.Zero), NewYork, 2);
        // The 02:30 run falls in the gap and fires at the jump, 03:00, not at 03:30.
        Assert.Equal([new DateTimeOffset(2024, 3, 10, 3, 0, 0, TimeSpan.FromHours(-4)),
                      new DateTimeOffset(2024, 3, 11, 2, 30, 0, TimeSpan.FromHours(-4))], runs);
    }

    [Fact]
    public void RepeatedHour_TakesFirstPassing_AndGivesTheSecond()
    {
        var c = TimeZones.Convert(new DateTime(2024, 11, 3, 1, 30, 0), NewYork, TimeZoneInfo.Utc);
        Assert.Equal(WallClockKind.Repeated, c.Kind);
        // 01:30 occurs twice: first under EDT (-4), giving 05:30 UTC, then under EST (-5), giving
        // 06:30 UTC.
        Assert.Equal(new DateTimeOffset(2024, 11, 3, 5, 30, 0, TimeSpan.Zero), c.Target);
        Assert.Equal(new DateTimeOffset(2024, 11, 3, 1, 30, 0, TimeSpan.FromHours(-5)), c.OtherSource);
        Assert.Equal(new DateTimeOffset(2024, 11, 3, 6, 30, 0, TimeSpan.Zero), c.OtherTarget);
    }

    [Fact]
    public void Find_UnknownName_Throws() =>
        Assert.Throws<InputException>(() => TimeZones.Find("Mars/Olympus"));
}
