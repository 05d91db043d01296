using System;
using System.Collections.Generic;

namespace Anvil.Core.Time;

/// <summary>
/// One field of a cron expression together with the instants it denotes. A field is
/// stored as its instant set — a bit set over its range — alongside its source text.
/// </summary>
public sealed class CronField
{
    /// <summary>The name the field is reported by in diagnostics — <c>minute</c>, <c>day-of-week</c> and the rest.</summary>
    public string Name { get; }

    /// <summary>The source text the field was written as.</summary>
    public string Text { get; }

    /// <summary>Every instant the field denotes, in ascending order.</summary>
    public IReadOnlyList<int> Values { get; }

    /// <summary>Whether the field is a bare <c>*</c> — matching every instant of its range.</summary>
    public bool IsWildcard { get; }

    /// <summary>
    /// The step of a <c>*&#47;n</c> field, or zero when the field is not a step of the whole range.
    /// </summary>
    public int Step { get; }

    /// <summary>Whether the field is introduced by <c>*</c> or <c>?</c>, which feeds day-of-month/day-of-week composition.</summary>
    public bool StartsWithStar { get; }

    /// <summary>The instant set as a bit mask — bit <c>n</c> is set when instant <c>n</c> is denoted.</summary>
    internal ulong Mask { get; }

    /// <summary>Builds a field from its instant set.</summary>
    internal CronField(string name, string text, ulong mask, bool wildcard, int step)
    {
        this.Name = name;
        this.Text = text;
        this.Mask = mask;
        this.IsWildcard = wildcard;
        this.Step = step;
        this.StartsWithStar = text.StartsWith('*') || text.StartsWith('?');
        var values = new List<int>();
        for (var instant = 0; instant < 64; instant++)
        {
            // A mask has 64 bits, so only instants 0 to 63 can be denoted; a mask of 0b1010 yields
            // Values [1, 3].
            if ((mask >> instant & 1UL) != 0)
            {
                values.Add(instant);
            }
        }
        // Values is filled in ascending bit order, so it is always sorted and holds no duplicates.
        this.Values = values;
    }

    /// <summary>Whether the field denotes <paramref name="value"/>.</summary>
    internal bool Has(int value) => (this.Mask >> value & 1UL) != 0;

    /// <summary>The next denoted instant at or after <paramref name="from"/>, or <c>-1</c> when there is none.</summary>
    internal int Next(int from)
    {
        // A start at or beyond 64 skips the loop and returns -1, and so does a mask with no bit at
        // or after the start.
        for (var value = from; value < 64; value++)
        {
            if ((this.Mask >> value & 1UL) != 0)
            {
                return value;
            }
        }
        return -1;
    }
}

/// <summary>
/// A validated cron expression: five or six fields, or an <c>@</c>-shortcut.
/// </summary>
public sealed class CronExpression
{
    /// <summary>The expression text as given, before shortcut expansion.</summary>
    public string Source { get; }

    /// <summary>Whether the expression carries a seconds field — six fields rather than five.</summary>
    public bool HasSeconds { get; }

    /// <summary>The shortcut the expression was written as, or <c>null</c> when it was written in full.</summary>
    public string? Shortcut { get; }

    /// <summary>The seconds field, or <c>null</c> when the expression has none.</summary>
    public CronField? Second { get; }

    /// <summary>The minute field.</summary>
    public CronField Minute { get; }

    /// <summary>The hour field.</summary>
    public CronField Hour { get; }

    /// <summary>The day-of-month field.</summary>
    public CronField DayOfMonth { get; }

    /// <summary>The month field.</summary>
    public CronField Month { get; }

    /// <summary>The day-of-week field.</summary>
    public CronField DayOfWeek { get; }

    /// <summary>The normalised text: the expression in full form, fields separated by single spaces.</summary>
    public string Normalised { get; }

    /// <summary>A label describing the form the expression was written in.</summary>
    public string FormLabel =>
        this.Shortcut == null
            ? (this.HasSeconds ? "6 fields (second minute hour day-of-month month day-of-week)" : "5 fields (minute hour day-of-month month day-of-week)")
            : $"Shortcut for {this.Normalised}";

    /// <summary>
    /// Whether day-of-month and day-of-week are combined with OR rather than AND — set when both are
    /// restricted.
    /// </summary>
    public bool DaysAreEitherOr => !this.DayOfMonth.StartsWithStar && !this.DayOfWeek.StartsWithStar;

    /// <summary>Builds an expression from its validated fields.</summary>
    internal CronExpression(
        string source, string? shortcut, CronField? second, CronField minute, CronField hour,
        CronField dom, CronField month, CronField dow)
    {
        this.Source = source;
        this.Shortcut = shortcut;
        this.Second = second;
        // HasSeconds is derived from the field rather than passed in, so the two can never
        // disagree.
        this.HasSeconds = second != null;
        this.Minute = minute;
        this.Hour = hour;
        this.DayOfMonth = dom;
        this.Month = month;
        this.DayOfWeek = dow;
        // Normalised is rebuilt from each field's own text with single spaces, so a shortcut
        // expands to its full form here while Source keeps it as written.
        this.Normalised = (second != null ? second.Text + " " : "")
            + $"{minute.Text} {hour.Text} {dom.Text} {month.Text} {dow.Text}";
    }

    /// <summary>Whether the date part of a day matches — month, then the day-of-month/day-of-week combination.</summary>
    public bool MatchesDay(DateTime day)
    {
        // Month is checked first and rejects outright, because the day combination below never
        // overrides it.
        if (!this.Month.Has(day.Month))
        {
            return false;
        }
        var inDom = this.DayOfMonth.Has(day.Day);
        // DayOfWeek counts Sunday as 0, so the field's bits must use the same numbering.
        var inDow = this.DayOfWeek.Has((int)day.DayOfWeek);
        // Cron's rule is that when both day fields are restricted, either one matching is enough;
        // otherwise both must hold, and a starred field is expected to denote every day, so only
        // the other decides.
        return this.DaysAreEitherOr ? inDom || inDow : inDom && inDow;
    }

    /// <summary>The normalised text.</summary>
    public override string ToString() => this.Normalised;
}
