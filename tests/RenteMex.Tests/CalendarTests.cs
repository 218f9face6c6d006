/*
 * Checks the calendar code without any session. CalendarMath expands recurring events into
 * occurrences within a date range, Ics parses and builds iCalendar text, CalendarJson round-trips
 * events, and CalendarReminders picks the events whose reminder is due. Events are given as UTC
 * millisecond instants plus an IANA zone name. Expected results are read back as wall-clock days
 * in that zone, which pins down zone handling, line folding and independence from the current
 * culture.
 */
using System.Globalization;
using System.Text;
using RenteMex.Calendar;
using RenteMex.Vault;
using Xunit;

namespace RenteMex.Tests;

public class CalendarTests
{
    /// <summary>
    /// Turns an ISO string with an offset into Unix milliseconds, the unit of every StartMs and
    /// EndMs; "2024-01-01T10:00:00Z" gives 1704103200000.
    /// </summary>
    static long Ms(string iso) => DateTimeOffset.Parse(iso).ToUnixTimeMilliseconds();

    [Fact]
    public void Recurrence_StopsAtUntilInTheEventsZone_MonthEndReturns_OldSeriesReachTheRange()
    {
        var weekly = new CalendarEvent { Id = "w", Timezone = "UTC", StartMs = Ms("2024-01-01T10:00:00Z"), EndMs = Ms("2024-01-01T11:00:00Z"),
            Recurrence = "weekly", RecurrenceUntil = "2024-01-15T10:00:00.000Z" };
        var monthly = new CalendarEvent { Id = "m", Timezone = "UTC", StartMs = Ms("2024-01-31T09:00:00Z"), Recurrence = "monthly" };
        var all = CalendarMath.OccurrencesBetween([weekly, monthly], new DateTime(2024, 1, 1), new DateTime(2024, 4, 1));
        // RecurrenceUntil equals the third start exactly, and Jan 15 is still listed, so the until
        // bound is inclusive.
        Assert.Equal([1, 8, 15], all.Where(o => o.Event.Id == "w").Select(o => o.Start.Day));
        // A monthly series from the 31st falls on the last day of a shorter month (Feb 29, since
        // 2024 is a leap year) and goes back to the 31st in March instead of staying on the 29th.
        Assert.Equal(["01-31", "02-29", "03-31"], all.Where(o => o.Event.Id == "m").Select(o => o.Start.ToString("MM-dd")));
        // A New York series split on Jan 21 ends a minute before that occurrence, whatever the machine's zone.
        var split = new CalendarEvent { Id = "ny", Timezone = "America/New_York", StartMs = Ms("2030-01-07T14:00:00Z"), Recurrence = "weekly", RecurrenceUntil = "2030-01-21T13:59:00.000Z" };
        // 14:00Z is 09:00 in New York in January (UTC−5), so an until of 13:59Z on Jan 21 cuts off
        // exactly that day's occurrence.
        Assert.Equal([7, 14], CalendarMath.OccurrencesBetween([split], new DateTime(2030, 1, 1), new DateTime(2030, 2, 1)).Select(o => o.Start.Day));
        var daily = new CalendarEvent { Id = "d", Timezone = "UTC", StartMs = Ms("2028-06-01T08:00:00Z"), Recurrence = "daily" };
        var since2018 = new CalendarEvent { Id = "s", Timezone = "UTC", StartMs = Ms("2018-01-01T10:00:00Z"), Recurrence = "weekly" };
        // Jan 7 2030 and Jan 1 2018 are both Mondays, so the weekly series from 2018 still lands
        // on this day, and the results come in time-of-day order, 08:00 before 10:00.
        Assert.Equal(["d", "s"], CalendarMath.EventsOnDay([daily, since2018], new DateTime(2030, 1, 7)).Select(o => o.Event.Id));
    }

    [Fact]
    public void Ics_ParsesAnInvite_AndBuildRoundTripsFolded()
    {
        // The invite covers an escaped comma in SUMMARY, a folded DESCRIPTION line, parameters on
        // ORGANIZER and ATTENDEE, and a nested VALARM whose own DESCRIPTION and ATTENDEE must not
        // leak into the event.
        var text = "BEGIN:VCALENDAR\r\nMETHOD:REQUEST\r\nBEGIN:VEVENT\r\nUID:Abc@X\r\nDTSTART:20240102T090000Z\r\n" +
                   "DTEND:20240102T100000Z\r\nSUMMARY:Plan\\, review\r\nRRULE:FREQ=WEEKLY;UNTIL=20240130T090000Z\r\n" +
                   "ORGANIZER;CN=Bo:mailto:Bo@X.org\r\nATTENDEE;CN=Ann;PARTSTAT=ACCEPTED:mailto:ann@x.org\r\n" +
                   "DESCRIPTION:first part\r\n second part\r\nBEGIN:VALARM\r\nTRIGGER:-PT15M\r\nDESCRIPTION:Reminder\r\n" +
                   "ATTENDEE:mailto:me@x.org\r\nEND:VALARM\r\nEND:VEVENT\r\nEND:VCALENDAR\r\n";
        var ev = Assert.Single(Ics.Parse(text));
        Assert.Equal("REQUEST", Ics.MethodOf(text));
        // The id comes from the UID through StableInviteEventId, and the organizer is lower-cased
        // without mailto:. UNTIL becomes ISO text with milliseconds, and the folded line is joined
        // without its leading space.
        Assert.Equal((Ics.StableInviteEventId("Abc@X"), "Plan, review", "weekly", "2024-01-30T09:00:00.000Z", "bo@x.org", "first partsecond part"),
            (ev.Id, ev.Title, ev.Recurrence, ev.RecurrenceUntil, ev.Organizer, ev.Notes));
        var ann = Assert.Single(ev.Attendees);
        // PARTSTAT ends up lower-cased in Status, and CN in Name.
        Assert.Equal(("ann@x.org", "Ann", "accepted"), (ann.Email, ann.Name, ann.Status));

        // A 200-character title containing a semicolon forces both folding and escaping on build.
        ev.Title = new string('x', 200) + "; done";
        var built = Ics.Build([ev]);
        // Every CRLF-separated line is at most 75 characters, the iCalendar fold limit.
        Assert.All(built.Split("\r\n"), line => Assert.True(line.Length <= 75));
        var back = Assert.Single(Ics.Parse(built));
        Assert.Equal((ev.Title, ev.StartMs, ev.EndMs, "weekly"), (back.Title, back.StartMs, back.EndMs, back.Recurrence));
    }

    [Fact]
    public void Ics_HonoursTzidAndCount_KeepsAllDayDates_AndText()
    {
        // In C# source, C:\\\\new\\\\notes is C:\\new\\notes in the file, and that unescapes to
        // C:\new\notes.
        var text = "BEGIN:VCALENDAR\r\nBEGIN:VEVENT\r\nUID:z@x\r\nDTSTART;TZID=Europe/Berlin:20250110T090000\r\nDTEND;TZID=Europe/Berlin:20250110T100000\r\n" +
                   "RRULE:FREQ=WEEKLY;COUNT=3\r\nSUMMARY:C:\\\\new\\\\notes\r\nEND:VEVENT\r\nEND:VCALENDAR\r\n";
        var ev = Assert.Single(Ics.Parse(text));
        // Berlin is UTC+1 in January, so 09:00 local starts at 08:00Z. COUNT=3 weekly from Jan 10
        // becomes an until at the third start, Jan 24 08:00Z.
        Assert.Equal((Ms("2025-01-10T08:00:00Z"), "Europe/Berlin", "2025-01-24T08:00:00.000Z", @"C:\new\notes"), (ev.StartMs, ev.Timezone, ev.RecurrenceUntil, ev.Title));
        // Building writes the count back as a UTC UNTIL, not as COUNT.
        Assert.Contains("RRULE:FREQ=WEEKLY;UNTIL=20250124T080000Z", Ics.Build([ev]));

        // A Berlin all-day day as the editor stores it, titled so an emoji meets the fold, through a UTF-8 file.
        var day = new CalendarEvent { Title = new string('x', 66) + "😀", AllDay = true, Timezone = "Europe/Berlin",
            StartMs = CalendarMath.WallTimeToUtcMs(new DateTime(2030, 3, 10), "Europe/Berlin"), EndMs = CalendarMath.WallTimeToUtcMs(new DateTime(2030, 3, 11), "Europe/Berlin") };
        // "SUMMARY:" is 8 characters, and 8 + 66 = 74, so the emoji's two UTF-16 units straddle
        // the 75-character limit. The UTF-8 round trip shows the fold kept the pair whole.
        var file = Encoding.UTF8.GetString(Encoding.UTF8.GetBytes(Ics.Build([day])));
        // An all-day event is written as a plain DATE value, not as a timed instant.
        Assert.Contains("DTSTART;VALUE=DATE:20300310", file);
        var back = Assert.Single(Ics.Parse(file));
        // Read back in the event's own zone, start and end are still the local midnights of Mar 10
        // and Mar 11.
        Assert.Equal((day.Title, new DateTime(2030, 3, 10), new DateTime(2030, 3, 11)),
            (back.Title, CalendarMath.UtcToWall(back.StartMs, back.Timezone), CalendarMath.UtcToWall(back.EndMs, back.Timezone)));
    }

    [Fact]
    public void JsonAndIcs_WriteTheSameInstants_UnderAThaiBuddhistCulture()
    {
        var ev = new CalendarEvent { Id = "t", Timezone = "UTC", StartMs = Ms("2030-01-07T09:00:00Z"), EndMs = Ms("2030-01-07T10:00:00Z"),
            Recurrence = "weekly", RecurrenceUntil = "2030-02-04T09:00:00.000Z" };
        var culture = CultureInfo.CurrentCulture;
        // th-TH uses the Thai Buddhist calendar, whose years run 543 ahead. Any culture-dependent
        // formatting would therefore write 2573 for 2030 and break the instants.
        CultureInfo.CurrentCulture = new CultureInfo("th-TH");
        try
        {
            var back = CalendarJson.FromJson(CalendarJson.ToJson(ev));
            Assert.Equal((ev.StartMs, ev.EndMs, ev.RecurrenceUntil), (back.StartMs, back.EndMs, back.RecurrenceUntil));
            Assert.Contains("DTSTART:20300107T090000Z", Ics.Build([ev]));
        }
        finally
        {
            // Restoring the culture in finally keeps the change from reaching later code on this
            // thread, even when an assertion throws.
            CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public void Reminders_FindLongLeads_AndEventsInOtherZones()
    {
        var now = DateTimeOffset.Parse("2030-01-10T12:00:00Z");
        CalendarEvent Soon(string id, string zone, double minutes, int reminder) =>
            new() { Id = id, Timezone = zone, StartMs = now.AddMinutes(minutes).ToUnixTimeMilliseconds(), ReminderMinutes = reminder };
        // twodays starts in 2879 minutes with a 2880-minute lead, so its reminder time passed a
        // minute ago. tokyo and la start in 10 minutes with 15-minute leads, so they are due
        // whatever their zones.
        var due = CalendarReminders.Due([Soon("twodays", "UTC", 2879, 2880), Soon("tokyo", "Asia/Tokyo", 10, 15), Soon("la", "America/Los_Angeles", 10, 15)], now);
        // The ids are sorted before comparing because the order Due returns them in is not
        // checked.
        Assert.Equal(["la", "tokyo", "twodays"], due.Select(d => d.Occurrence.Event.Id).Order());
    }
}
