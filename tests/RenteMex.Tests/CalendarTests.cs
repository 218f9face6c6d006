using RenteMex.Calendar;
using RenteMex.Vault;
using Xunit;

namespace RenteMex.Tests;

public class CalendarTests
{
    static long Ms(string iso) => DateTimeOffset.Parse(iso).ToUnixTimeMilliseconds();

    [Fact]
    public void Recurrence_StopsAtUntil_AndMonthlyClampCarriesForward()
    {
        var weekly = new CalendarEvent { Id = "w", Timezone = "UTC", StartMs = Ms("2024-01-01T10:00:00Z"), EndMs = Ms("2024-01-01T11:00:00Z"),
            Recurrence = "weekly", RecurrenceUntil = "2024-01-15T10:00:00.000Z" };
        var monthly = new CalendarEvent { Id = "m", Timezone = "UTC", StartMs = Ms("2024-01-31T09:00:00Z"), Recurrence = "monthly" };
        var all = CalendarMath.OccurrencesBetween([weekly, monthly], new DateTime(2024, 1, 1), new DateTime(2024, 4, 1));
        Assert.Equal([1, 8, 15], all.Where(o => o.Event.Id == "w").Select(o => o.Start.Day));
        Assert.Equal(["01-31", "02-29", "03-29"], all.Where(o => o.Event.Id == "m").Select(o => o.Start.ToString("MM-dd")));
    }

    [Fact]
    public void Ics_ParsesAnInvite_AndBuildRoundTripsFolded()
    {
        var text = "BEGIN:VCALENDAR\r\nMETHOD:REQUEST\r\nBEGIN:VEVENT\r\nUID:Abc@X\r\nDTSTART:20240102T090000Z\r\n" +
                   "DTEND:20240102T100000Z\r\nSUMMARY:Plan\\, review\r\nRRULE:FREQ=WEEKLY;UNTIL=20240130T090000Z\r\n" +
                   "ORGANIZER;CN=Bo:mailto:Bo@X.org\r\nATTENDEE;CN=Ann;PARTSTAT=ACCEPTED:mailto:ann@x.org\r\n" +
                   "DESCRIPTION:first part\r\n second part\r\nEND:VEVENT\r\nEND:VCALENDAR\r\n";
        var ev = Assert.Single(Ics.Parse(text));
        Assert.Equal("REQUEST", Ics.MethodOf(text));
        Assert.Equal((Ics.StableInviteEventId("Abc@X"), "Plan, review", "weekly", "2024-01-30T09:00:00.000Z", "bo@x.org", "first partsecond part"),
            (ev.Id, ev.Title, ev.Recurrence, ev.RecurrenceUntil, ev.Organizer, ev.Notes));
        Assert.Equal(("ann@x.org", "Ann", "accepted"), (ev.Attendees[0].Email, ev.Attendees[0].Name, ev.Attendees[0].Status));

        ev.Title = new string('x', 200) + "; done";
        var built = Ics.Build([ev]);
        Assert.All(built.Split("\r\n"), line => Assert.True(line.Length <= 75));
        var back = Assert.Single(Ics.Parse(built));
        Assert.Equal((ev.Title, ev.StartMs, ev.EndMs, "weekly"), (back.Title, back.StartMs, back.EndMs, back.Recurrence));
    }
}
