/*
 * Converts between Unix timestamps and dates, shifts clock times between zones, measures the gap
 * between two dates, shows the current time and lists zones, each as one mode of the same text
 * tool. Build returns the spec; ModeFor picks a mode from what was pasted, and each mode's Run
 * reads its options through a, parses with UnixTime or DateParser, and returns facts or plain
 * text. The "from" and "to" modes are each other's reverse: "from" copies the local ISO reading,
 * which "to" parses back, and "to" copies a timestamp in seconds, which "from" reads again.
 */
using Anvil.Core;
using Anvil.Core.Time;
using Anvil.Ui;
using System.Text;
using System.Windows;
using System.Windows.Threading;

namespace Anvil.Tools;

/// <summary>Unix timestamps, ISO 8601, zones, and differences.</summary>
public sealed class TimeTool : TextTool
{
    /// <summary>
    /// The id "time" is the key Toolbox looks up in its order list and that Get finds the tool by.
    /// </summary>
    public override string Id => "time";
    public override string Name => "Time and timestamps";
    public override string Category => Categories.Time;
    public override string Glyph => "\uE823";
    public override string Summary => "Unix timestamps, ISO 8601, time zones, date differences";
    public override string[] Keywords => ["epoch", "unix", "timestamp", "date", "iso 8601", "utc", "timezone", "time zone", "now", "difference", "duration", "milliseconds"];

    /// <summary>
    /// Anchored at both ends with optional surrounding whitespace: a bare date such as
    /// "2024-02-29", or a date and minutes with optional seconds, fraction and zone, where the
    /// offset may drop its colon ("+0530"). "2024-02-29T14" fails, because a time needs its
    /// minutes.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex IsoDate = new(
        @"^\s*\d{4}-\d{2}-\d{2}([T ]\d{2}:\d{2}(:\d{2}(\.\d+)?)?\s*(Z|[+-]\d{2}:?\d{2})?)?\s*$",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>
    /// The 40-character cap keeps long text from being offered here, since the fraction's digits
    /// are otherwise unbounded; "2024-02-29T14:30:00.123+05:30" is 29 characters and passes at
    /// 0.85.
    /// </summary>
    public override Recognition? Recognise(string sample) =>
        sample.Length <= 40 && IsoDate.IsMatch(sample) ? new Recognition(0.85, "A date") : null;

    /// <summary>
    /// ModeFor sends "1700000000" and "-1.5" to "from", because the leading minus is trimmed and
    /// only digits and dots remain; whitespace-only text also gives "from", since All is true for
    /// no characters.
    /// </summary>
    protected override Spec Build() => new()
    {
        // A number can be a timestamp; a date is a date. Anything else is anything.
        ModeFor = text => IsoDate.IsMatch(text) ? "to"
            : text.Trim().TrimStart('-').All(c => char.IsAsciiDigit(c) || c == '.') ? "from" : null,

        Modes =
        [
            new Mode
            {
                Id = "from", Label = "Timestamp to date", Reverse = "to",
                Sample = "1700000000",
                InputTitle = "Unix timestamp",
                OutputTitle = "Date",
                Options = [
                    new Choice("unit", "Unit", [
                        ("auto", "Work it out"), ("s", "Seconds"), ("ms", "Milliseconds"),
                        ("us", "Microseconds"), ("ns", "Nanoseconds")]),
                    Shared.ZoneOpt("zone", "Time zone"),
                ],
                Run = a =>
                {
                    // Anything other than the four named units, "auto" included, falls to
                    // EpochUnit.Auto, so the parser works the unit out.
                    var unitChoice = a.Choice("unit") switch
                    {
                        "s" => EpochUnit.Seconds,
                        "ms" => EpochUnit.Milliseconds,
                        "us" => EpochUnit.Microseconds,
                        "ns" => EpochUnit.Nanoseconds,
                        _ => EpochUnit.Auto,
                    };
                    var zone = Shared.Zone(a.Str("zone"));

                    // Empty lines are dropped and each line is trimmed, so "1700000000\r\n\r\n"
                    // counts as one line and takes the single-timestamp path below.
                    var lines = a.Text.Split('\n', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries);
                    if (lines.Length > 1)
                    {
                        var sb = new StringBuilder();
                        for (var i = 0; i < lines.Length; i++)
                        {
                            a.Work.Check();
                            EpochReading reading;
                            try { reading = UnixTime.Parse(lines[i], unitChoice); }
                            catch (InputException ex)
                            {
                                throw new InputException(ex.Message, i + 1, inner: ex);
                            }

                            var line = UnixTime.Describe(reading.Utc, zone, a.Now);
                            // One row per input line: the line as given, then UTC ISO, ISO in the
                            // chosen zone and the relative phrase, separated by four spaces.
                            sb.Append(lines[i]).Append("    ").Append(line.Iso8601Utc)
                              .Append("    ").Append(line.Iso8601Local).Append("    ").AppendLine(line.Relative);
                        }
                        // TrimEnd removes the newline AppendLine left after the last row; the
                        // summary counts the non-empty lines, such as "3 timestamps".
                        return Result.Of(sb.ToString().TrimEnd(), $"{lines.Length} timestamps");
                    }

                    // With one line the whole text is parsed, and the result becomes labelled
                    // facts rather than a table.
                    var read = UnixTime.Parse(a.Text, unitChoice);
                    var formats = UnixTime.Describe(read.Utc, zone, a.Now);
                    var facts = Shared.Formats(formats);
                    // Inserted at index 0 so "Read as" leads the facts; the suffix appears only
                    // when the unit was detected rather than chosen.
                    facts.Insert(0, new Fact("Read as", UnixTime.UnitName(read.Unit) +
                        (read.UnitWasDetected ? " (worked out from its size)" : "")));

                    var r = Result.Facts([new Section("", facts)]);
                    // The copyable text is the reading in the chosen zone, which "to" reads back.
                    r.Text = formats.Iso8601Local;
                    // A note is added only when the parser left one.
                    if (read.Note.Length > 0) r.Note(read.Note);
                    return r;
                },
            },

            new Mode
            {
                Id = "to", Label = "Date to timestamp", Reverse = "from",
                Sample = "2024-02-29T14:30:00+05:30",
                InputTitle = "Date and time",
                OutputTitle = "Timestamp",
                Options = [Shared.ZoneOpt("zone", "If the date names no zone, assume")],
                Run = a =>
                {
                    var zone = Shared.Zone(a.Str("zone"));
                    // The zone is what the mode's option label says: the zone assumed when the
                    // text names none.
                    var parsed = DateParser.Parse(a.Text, zone);

                    var facts = Shared.Formats(UnixTime.Describe(parsed.Moment, zone, a.Now));
                    facts.Insert(0, new Fact("Read as", parsed.Form));

                    var r = Result.Facts([new Section("", facts)]);
                    // The copyable text is the moment as a seconds timestamp, the unit "from" can
                    // read back.
                    r.Text = UnixTime.ToUnixText(parsed.Moment, EpochUnit.Seconds, whole: false);
                    if (parsed.Note.Length > 0) r.Note(parsed.Note);
                    return r;
                },
            },

            new Mode
            {
                Id = "zones", Label = "Between time zones",
                Sample = "2024-03-10 09:30",
                InputTitle = "Clock time",
                OutputTitle = "In the other zone",
                Options = [
                    Shared.ZoneOpt("from", "From"),
                    new TextOpt("to", "To", "UTC",
                        Hint: "Local, UTC, an offset such as +05:30, or a zone name such as " +
                              "Europe/London or India Standard Time", Width: 170, Lines: 1),
                ],
                Run = a =>
                {
                    var from = Shared.Zone(a.Str("from"));
                    var to = Shared.Zone(a.Str("to"));
                    // Parsed against the "From" zone, which is used only when the text carries no
                    // offset of its own.
                    var parsed = DateParser.Parse(a.Text, from);

                    // An absolute moment needs no zone: just show it in the target.
                    if (parsed.HasOffset)
                    {
                        // Converting directly shows the fixed moment in the target zone, leaving
                        // the "From" zone unused.
                        var fromIt = TimeZones.Convert(parsed.Moment, to);
                        return Result.Facts([new Section("",
                        [
                            new Fact("Given", parsed.Moment.ToString("yyyy-MM-dd HH:mm:ss zzz")),
                            new Fact("In " + to.Id, fromIt.ToString("yyyy-MM-dd HH:mm:ss zzz"), Tone: "accent"),
                            new Fact("UTC", parsed.Moment.UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss") + "Z"),
                        ])])
                        .Note("The date names its own offset, so the \"From\" zone was not used.");
                    }

                    // A clock time moves by the difference between the two zones.
                    var moment = TimeZoneInfo.ConvertTime(parsed.Moment, from);
                    // The clock reading in the source zone is marked Unspecified so it carries
                    // only the wall time, not a kind that names a zone, and TimeZones.Convert
                    // reads it as a time in from.
                    var conversion = TimeZones.Convert(DateTime.SpecifyKind(moment.DateTime, DateTimeKind.Unspecified), from, to);
                    var facts = new List<Fact>
                    {
                        new("In " + from.Id, conversion.Source.ToString("yyyy-MM-dd HH:mm:ss zzz")),
                        new("In " + to.Id, conversion.Target.ToString("yyyy-MM-dd HH:mm:ss zzz"), Tone: "accent"),
                        new("UTC", conversion.Source.UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss") + "Z"),
                    };
                    // A second reading, when the conversion returns both halves of one, is listed
                    // in the "watch" tone beneath the main pair.
                    if (conversion.OtherSource is { } os && conversion.OtherTarget is { } ot)
                    {
                        facts.Add(new Fact("Other reading, " + from.Id, os.ToString("yyyy-MM-dd HH:mm:ss zzz"), Tone: "watch"));
                        facts.Add(new Fact("Other reading, " + to.Id, ot.ToString("yyyy-MM-dd HH:mm:ss zzz"), Tone: "watch"));
                    }

                    var r = Result.Facts([new Section("", facts)]);
                    // The explanation is added only when the wall time was not a normal one.
                    if (conversion.Kind != WallClockKind.Normal) r.Note(conversion.Explanation);
                    return r;
                },
            },

            new Mode
            {
                Id = "now", Label = "Now", Input = InputKind.None,
                Ticks = true,
                OutputTitle = "The current time",
                Options = [Shared.ZoneOpt("zone", "Time zone")],
                Run = a =>
                {
                    var zone = Shared.Zone(a.Str("zone"));
                    var now = UnixTime.Now(Clock.SystemNow(), zone);
                    // "From now" is dropped, because it would measure the current moment against
                    // itself.
                    var facts = Shared.Formats(now).Where(f => f.Label != "From now").ToList();
                    return Result.Facts([new Section("", facts)]);
                },
            },

            new Mode
            {
                Id = "diff", Label = "Difference",
                Sample = "2024-02-29 08:00\n2025-03-01 17:45",
                InputTitle = "Two dates, one per line",
                OutputTitle = "Difference",
                Options = [Shared.ZoneOpt("zone", "Time zone")],
                Run = a =>
                {
                    // Lines past the second are ignored, as only lines[0] and lines[1] are read.
                    var lines = a.Text.Split('\n', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries);
                    if (lines.Length < 2)
                        throw new InputException("Put two dates here, one on each line. Use \"now\" for the current time.");

                    var zone = Shared.Zone(a.Str("zone"));
                    // "now", in any case, stands for a.Now; a parse error on any other text is
                    // rethrown with the 1-based line it came from.
                    DateTimeOffset Day(string s, int line)
                    {
                        if (s.Equals("now", System.StringComparison.OrdinalIgnoreCase))
                            return a.Now;
                        try { return DateParser.Parse(s, zone).Moment; }
                        catch (InputException ex) { throw new InputException(ex.Message, line, inner: ex); }
                    }

                    var from = Day(lines[0], 1);
                    var to = Day(lines[1], 2);
                    // gap.Sign drives the Direction fact: negative when the second date is
                    // earlier, zero when both are the same moment.
                    var gap = DateDifference.Between(from, to, zone);

                    // The formats group thousands and keep only the decimals they need: 1234.25
                    // days shows as "1,234.25", and 2 days as "2".
                    return Result.Facts([new Section("",
                    [
                        new Fact("Difference", gap.Summary, Tone: "accent"),
                        new Fact("Direction", gap.Sign < 0 ? "The second date is earlier" :
                                              gap.Sign > 0 ? "The second date is later" : "The same moment"),
                        new Fact("Total days", gap.TotalDays.ToString("#,0.#####")),
                        new Fact("Total hours", gap.TotalHours.ToString("#,0.####")),
                        new Fact("Total minutes", gap.TotalMinutes.ToString("#,0.##")),
                        new Fact("Total seconds", gap.TotalSeconds.ToString("#,0.###")),
                    ])]);
                },
            },

            new Mode
            {
                Id = "list", Label = "Zone list",
                RunsEmpty = true,
                InputTitle = "Filter (optional)",
                OutputTitle = "Time zones and their offsets right now",
                Run = a =>
                {
                    // RunsEmpty lets this mode run with no text, and an empty filter keeps every
                    // zone.
                    var filter = a.Text.Trim();
                    // A zone stays when the filter appears, ignoring case, in its label, its IANA
                    // id (read as empty when null) or its own id.
                    var zones = TimeZones.List(a.Now)
                        .Where(z => filter.Length == 0 ||
                            z.Label.Contains(filter, System.StringComparison.OrdinalIgnoreCase) ||
                            (z.IanaId ?? "").Contains(filter, System.StringComparison.OrdinalIgnoreCase) ||
                            z.Id.Contains(filter, System.StringComparison.OrdinalIgnoreCase))
                        .ToList();

                    var sb = new StringBuilder();
                    // Every row is "UTC" and the offset, then " DST  " or six spaces, both six
                    // characters wide, so the IANA column padded to 32 lines up before the zone's
                    // id.
                    foreach (var z in zones)
                        sb.Append("UTC").Append(z.OffsetText).Append(z.IsDaylightSaving ? " DST  " : "      ")
                          .Append((z.IanaId ?? "").PadRight(32)).AppendLine(z.Id);
                    // The summary counts the zones left after filtering, such as "12 zones".
                    return Result.Of(sb.ToString().TrimEnd(), $"{zones.Count} zones");
                },
            },
        ],
    };
}
