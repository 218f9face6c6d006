/*
 * Turns stored events (Unix-millisecond start and end plus a time zone id) into wall-clock
 * occurrences and builds the date windows and grids the calendar views display. RangeForView and
 * RangeForMonth turn an anchor date and a view name into a half-open [Start, End) window, and
 * ShiftAnchor moves the anchor for paging. OccurrencesBetween expands one-off and recurring events
 * into such a window, converting instants through UtcToWall and ZoneOrLocal. MonthDays and
 * EventsOnDay build on it. Every member is static and keeps no state between calls.
 */
using System.Globalization;
using RenteMex.Vault;

namespace RenteMex.Calendar;

/// <summary>
/// One cell of the month grid; EventCount counts the occurrences that start on that date.
/// </summary>
public readonly record struct CalendarDay(
    DateTime Date,
    bool InMonth,
    bool IsToday,
    bool IsSelected,
    int EventCount
);

/// <summary>
/// Start and End are wall-clock times in the event's own zone, produced by UtcToWall, not UTC.
/// </summary>
public readonly record struct CalendarOccurrence(CalendarEvent Event, DateTime Start, DateTime End);

/// <summary>Day-range math and occurrence expansion for the calendar UI.</summary>
public static class CalendarMath
{
    public static DateTime StartOfDay(DateTime value) => value.Date;

    public static DateTime StartOfWeek(DateTime value, int weekStartsOn = 0)
    {
        var date = StartOfDay(value);
        // The +7 keeps the result non-negative: Sunday (0) with weekStartsOn 1 gives (0-1+7)%7 =
        // 6, stepping back to Monday; Wednesday (3) with 1 gives 2.
        var diff = ((int)date.DayOfWeek - weekStartsOn + 7) % 7;
        return date.AddDays(-diff);
    }

    public static DateTime MonthAnchor(DateTime value) => new(value.Year, value.Month, 1);

    public static (DateTime Start, DateTime End) RangeForView(
        DateTime anchor,
        string view,
        int weekStartsOn = 0
    )
    {
        var day = StartOfDay(anchor);
        // End is exclusive in every case. With the default Sunday start, "workweek" runs Monday
        // through Friday, ending at Saturday's midnight. Any unrecognised view name gets the month
        // grid.
        return view switch
        {
            "day" => (day, day.AddDays(1)),
            "week" => (StartOfWeek(day, weekStartsOn), StartOfWeek(day, weekStartsOn).AddDays(7)),
            "workweek" => (
                StartOfWeek(day, weekStartsOn).AddDays(1),
                StartOfWeek(day, weekStartsOn).AddDays(6)
            ),
            "agenda" => (day, day.AddDays(90)),
            _ => RangeForMonth(anchor, weekStartsOn),
        };
    }

    public static (DateTime Start, DateTime End) RangeForMonth(
        DateTime anchor,
        int weekStartsOn = 0
    )
    {
        var first = MonthAnchor(anchor);
        var gridStart = StartOfWeek(first, weekStartsOn);
        // Forty-two days (six weeks) always cover the whole month: the first lies at most 6 days
        // into the grid and 6 + 31 = 37.
        return (gridStart, gridStart.AddDays(42));
    }

    public static DateTime ShiftMonth(DateTime anchor, int direction) =>
        MonthAnchor(anchor).AddMonths(direction);

    public static DateTime ShiftAnchor(DateTime anchor, string view, int direction)
    {
        // Unrecognised views page by month, which also snaps the anchor to the 1st. Agenda pages
        // 30 days at a time although its range spans 90.
        return view switch
        {
            "day" => anchor.AddDays(direction),
            "week" => anchor.AddDays(7 * direction),
            "workweek" => anchor.AddDays(7 * direction),
            "agenda" => anchor.AddDays(30 * direction),
            _ => ShiftMonth(anchor, direction),
        };
    }

    public static string DayKey(DateTime value) => value.ToString("yyyy-MM-dd");

    /// <summary>
    /// The week and workweek titles call StartOfWeek with its default start, and the names come
    /// from the current culture's formatting.
    /// </summary>
    public static string PeriodTitle(DateTime anchor, string view = "month") =>
        view switch
        {
            "day" => anchor.ToString("dddd, MMMM d"),
            "week" =>
                $"{StartOfWeek(anchor).ToString("MMM d")} – {StartOfWeek(anchor).AddDays(6).ToString("MMM d, yyyy")}",
            "workweek" =>
                $"{StartOfWeek(anchor).AddDays(1).ToString("MMM d")} – {StartOfWeek(anchor).AddDays(5).ToString("MMM d, yyyy")}",
            "agenda" => "Next 90 days",
            _ => anchor.ToString("MMMM yyyy"),
        };

    public static IReadOnlyList<CalendarDay> MonthDays(
        DateTime anchor,
        DateTime selected,
        IEnumerable<CalendarEvent> events,
        int weekStartsOn = 0
    )
    {
        var (start, _) = RangeForMonth(anchor, weekStartsOn);
        var today = DateTime.Today;
        // Occurrences are tallied only under the day they start, so a multi-day event adds to one
        // cell.
        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var occurrence in OccurrencesBetween(events, start, start.AddDays(42)))
        {
            var key = DayKey(occurrence.Start);
            counts[key] = counts.GetValueOrDefault(key) + 1;
        }

        return Enumerable
            .Range(0, 42)
            .Select(i =>
            {
                var date = start.AddDays(i);
                return new CalendarDay(
                    date,
                    date.Month == anchor.Month,
                    date.Date == today,
                    date.Date == selected.Date,
                    counts.GetValueOrDefault(DayKey(date))
                );
            })
            .ToList();
    }

    public static IReadOnlyList<CalendarOccurrence> OccurrencesBetween(
        IEnumerable<CalendarEvent> events,
        DateTime start,
        DateTime end
    )
    {
        var occurrences = new List<CalendarOccurrence>();
        foreach (var ev in events)
        {
            // Events without a positive start are skipped entirely.
            if (ev.StartMs <= 0)
                continue;
            var eventStart = UtcToWall(ev.StartMs, ev.Timezone);
            // A missing or non-positive duration becomes one hour.
            var eventEnd = ev.EndMs > ev.StartMs ? UtcToWall(ev.EndMs, ev.Timezone) : eventStart.AddHours(1);
            // Any other recurrence value is treated as a single event. The overlap test is strict,
            // so an event ending exactly at the range start is left out.
            if (ev.Recurrence is not ("daily" or "weekly" or "monthly" or "yearly"))
            {
                if (eventEnd > start && eventStart < end)
                    occurrences.Add(new CalendarOccurrence(ev, eventStart, eventEnd));
                continue;
            }

            // Bounded expansion: at most 400 steps, stopping at the event's UNTIL.
            var until = RecurrenceUntilMs(ev);
            // Each occurrence is computed from the first one and its step number, so a monthly
            // event on Jan 31 returns to the 31st after February. Steps begin just before the
            // range start, so a series begun years ago still reaches it.
            var step = StepsBefore(eventEnd, start, ev.Recurrence);
            // Example: a daily event ending Jan 1 10:00 with the range starting Mar 1 gives 59
            // whole days, so step 58. That occurrence ends Feb 28, just before the range, and the
            // loop walks forward from there.
            var occStart = AddRecurrence(eventStart, ev.Recurrence, step);
            var occEnd = AddRecurrence(eventEnd, ev.Recurrence, step);
            var guard = 0;
            // The 400 cap counts loop steps from the starting step, not whole-series occurrences.
            while (occStart < end && guard++ < 400)
            {
                // The UNTIL check turns the occurrence's wall start back into UTC in the event's
                // zone so it compares like with like.
                if (until is long limit && WallTimeToUtcMs(occStart, ev.Timezone) > limit)
                    break;
                if (occEnd > start && occStart < end)
                    occurrences.Add(new CalendarOccurrence(ev, occStart, occEnd));
                step++;
                occStart = AddRecurrence(eventStart, ev.Recurrence, step);
                occEnd = AddRecurrence(eventEnd, ev.Recurrence, step);
            }
        }

        return occurrences.OrderBy(o => o.Start).ToList();
    }

    /// <summary>
    /// An event's explicit recurrence UNTIL as Unix milliseconds, or null when
    /// the event has no explicit or parseable end.
    /// </summary>
    public static long? RecurrenceUntilMs(CalendarEvent ev)
    {
        if (string.IsNullOrWhiteSpace(ev.RecurrenceUntil))
            return null;
        // RoundtripKind keeps any offset or Z in the text. Text without an offset is read using
        // the machine's local offset.
        if (!DateTimeOffset.TryParse(ev.RecurrenceUntil, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var until))
            return null;
        return until.ToUnixTimeMilliseconds();
    }

    public static DateTimeOffset WallTimeInZone(DateTime wall, string? timeZoneId)
    {
        var zone = ZoneOrLocal(timeZoneId);
        // Marking the value Unspecified makes GetUtcOffset read it as a clock time in the target
        // zone rather than as local or UTC.
        var unspecified = DateTime.SpecifyKind(wall, DateTimeKind.Unspecified);
        var offset = zone.GetUtcOffset(unspecified);
        return new DateTimeOffset(unspecified.Ticks, offset);
    }

    public static long WallTimeToUtcMs(DateTime wall, string? timeZoneId) =>
        WallTimeInZone(wall, timeZoneId).ToUnixTimeMilliseconds();

    public static DateTime UtcToWall(long unixMs, string? timeZoneId)
    {
        var utc = DateTimeOffset.FromUnixTimeMilliseconds(unixMs);
        try
        {
            // Any conversion failure falls back to the machine's local time.
            return TimeZoneInfo.ConvertTime(utc, ZoneOrLocal(timeZoneId)).DateTime;
        }
        catch
        {
            return utc.LocalDateTime;
        }
    }

    private static TimeZoneInfo ZoneOrLocal(string? timeZoneId)
    {
        // A blank or unknown zone id falls back to the machine's local zone, so callers never see
        // a lookup exception.
        if (string.IsNullOrWhiteSpace(timeZoneId))
            return TimeZoneInfo.Local;
        try
        {
            return TimeZoneInfo.FindSystemTimeZoneById(timeZoneId.Trim());
        }
        catch
        {
            return TimeZoneInfo.Local;
        }
    }

    public static IReadOnlyList<CalendarOccurrence> EventsOnDay(IEnumerable<CalendarEvent> events, DateTime day) =>
        OccurrencesBetween(events, day.Date, day.Date.AddDays(1));

    /// <summary>
    /// Steps are always applied to the first occurrence. AddMonths clamps, so Jan 31 + 1 gives Feb
    /// 28 (or 29) but Jan 31 + 2 gives Mar 31.
    /// </summary>
    internal static DateTime AddRecurrence(DateTime value, string? recurrence, int steps) =>
        recurrence switch
        {
            "daily" => value.AddDays(steps),
            "weekly" => value.AddDays(7.0 * steps),
            "monthly" => value.AddMonths(steps),
            "yearly" => value.AddYears(steps),
            _ => value,
        };

    /// <summary>A step number whose occurrence ends before <paramref name="to"/> (0 when none does).</summary>
    private static int StepsBefore(DateTime from, DateTime to, string? recurrence) =>
        Math.Max(0, recurrence switch
        {
            "daily" => (int)(to - from).TotalDays,
            "weekly" => (int)(to - from).TotalDays / 7,
            "monthly" => (to.Year - from.Year) * 12 + to.Month - from.Month,
            "yearly" => to.Year - from.Year,
            _ => 0,
        } - 1);
}
