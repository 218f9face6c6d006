using System.Globalization;
using RenteMex.Vault;

namespace RenteMex.Calendar;

public readonly record struct DueReminder(CalendarOccurrence Occurrence, long RemindAtMs);

/// <summary>Pure "what toasts are due now" logic for the desktop reminder engine.</summary>
public static class CalendarReminders
{
    public const long DefaultCatchUpWindowMs = 30 * 60 * 1000;

    /// <summary>
    /// Occurrences whose reminder instant (start minus ReminderMinutes) falls inside
    /// the catch-up window before <paramref name="now"/> (and at or before it).
    /// <paramref name="alreadyFired"/> keys (<see cref="OccurrenceKey"/>) are
    /// excluded and, when provided, every due occurrence is added to it — the caller
    /// persists that set so a relaunch never re-toasts.
    /// </summary>
    public static IReadOnlyList<DueReminder> Due(
        IEnumerable<CalendarEvent> events,
        DateTimeOffset now,
        ISet<string>? alreadyFired = null,
        long windowMs = DefaultCatchUpWindowMs
    )
    {
        // The window is never shorter than one minute.
        var window = Math.Max(60_000, windowMs);
        var rangeStart = now.AddMilliseconds(-window);
        // Occurrences starting up to the longest reminder ahead of now (that moment included) are
        // examined, each event's range read in its own zone like its occurrences.
        var rangeEnd = now.AddMinutes((events.Max(ev => (int?)ev.ReminderMinutes) ?? 0) + 1);
        var due = new List<DueReminder>();
        foreach (var occ in events.SelectMany(ev => CalendarMath.OccurrencesBetween([ev],
            CalendarMath.UtcToWall(rangeStart.ToUnixTimeMilliseconds(), ev.Timezone), CalendarMath.UtcToWall(rangeEnd.ToUnixTimeMilliseconds(), ev.Timezone))))
        {
            var minutes = occ.Event.ReminderMinutes;
            if (minutes <= 0)
                continue;
            var remindAtMs = CalendarMath.WallTimeToUtcMs(occ.Start.AddMinutes(-minutes), occ.Event.Timezone);
            var nowMs = now.ToUnixTimeMilliseconds();
            // With a 30-minute window at 10:00, a 10:15 start with a 15-minute reminder is due;
            // one whose reminder fell at 9:29 is skipped as too old.
            if (remindAtMs > nowMs || nowMs - remindAtMs > window)
                continue;
            var key = OccurrenceKey(occ);
            if (alreadyFired is not null)
            {
                // Add both checks and records the key, so the occurrence counts as fired as soon
                // as it is returned.
                if (!alreadyFired.Add(key))
                    continue;
            }
            else if (due.Any(d => OccurrenceKey(d.Occurrence) == key))
            {
                // Without a set, duplicates are dropped only within this call.
                continue;
            }

            due.Add(new DueReminder(occ, remindAtMs));
        }

        return due.OrderBy(d => d.RemindAtMs).ToList();
    }

    /// <summary>Stable identity for one firing: event id plus occurrence start instant (Unix ms).</summary>
    public static string OccurrenceKey(CalendarOccurrence occ) =>
        occ.Event.Id + "@" + new DateTimeOffset(occ.Start).ToUnixTimeMilliseconds().ToString();

    public static string ToastTitle(CalendarEvent ev)
    {
        var title = (ev.Title ?? "").Trim();
        return title.Length > 0 ? title : "Event starting";
    }

    public static string ToastBody(long startMs, string? timeZoneId, int reminderMinutes)
    {
        var start = CalendarMath.UtcToWall(startMs, timeZoneId);
        var text = start.Date == DateTime.Today
            ? start.ToString("t")
            : start.ToString("m") + " " + start.ToString("t");
        return reminderMinutes > 0 ? "Starts " + text + " · in " + HumanSpan(reminderMinutes) : "Starting " + text;
    }

    private static string HumanSpan(int minutes)
    {
        if (minutes < 60) return minutes <= 1 ? "1 minute" : minutes + " minutes";
        // 90 minutes reads "1.5 hours".
        if (minutes < 1440) return minutes == 60 ? "1 hour" : (minutes / 60.0).ToString("0.#") + " hours";
        // Whole days only: 1500 minutes reads "1 day".
        return minutes / 1440 == 1 ? "1 day" : (minutes / 1440) + " days";
    }

    /// <summary>Toast payload for the desktop shell's native toast dispatchers; both text rows are XML-escaped.</summary>
    public static string ToastXml(string title, string body) =>
        "<toast scenario=\"reminder\" duration=\"short\"><visual><binding template=\"ToastGeneric\"><text>"
        + Esc(title) + "</text><text>" + Esc(body) + "</text></binding></visual><audio silent=\"true\"/></toast>";

    private static string Esc(string value) =>
        value.Replace("&", "&amp;", StringComparison.Ordinal).Replace("<", "&lt;", StringComparison.Ordinal).Replace(">", "&gt;", StringComparison.Ordinal).Replace("\"", "&quot;", StringComparison.Ordinal);
}
