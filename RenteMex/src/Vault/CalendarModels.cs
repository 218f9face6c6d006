namespace RenteMex.Vault;

/// <summary>
/// Defaults for a new event: a personal draft, status "confirmed", RSVP "needs-action". Every
/// string starts as "" rather than null.
/// </summary>
public sealed class CalendarEvent
{
    public string Id { get; set; } = "";
    public string CalendarId { get; set; } = "personal";
    public string Title { get; set; } = "";
    public long StartMs { get; set; }
    public long EndMs { get; set; }
    public bool AllDay { get; set; }
    /// <summary>"none", "daily", "weekly", "monthly" or "yearly".</summary>
    public string Recurrence { get; set; } = "none";
    /// <summary>ISO-8601 UTC, or "" for no end.</summary>
    public string RecurrenceUntil { get; set; } = "";
    public string Location { get; set; } = "";
    public string MeetingUrl { get; set; } = "";
    public string Notes { get; set; } = "";
    /// <summary>The organizer's email.</summary>
    public string Organizer { get; set; } = "";
    public string IdentityAddress { get; set; } = "";
    /// <summary>Windows or IANA zone id; "" is the machine's zone.</summary>
    public string Timezone { get; set; } = "";
    public string InvitationState { get; set; } = "draft";
    public string RsvpStatus { get; set; } = "needs-action";
    public string Color { get; set; } = "#087a55";
    public string Status { get; set; } = "confirmed";
    public string Source { get; set; } = "seltania";
    /// <summary>The iCalendar UID.</summary>
    public string SourceEventId { get; set; } = "";
    public int Sequence { get; set; }
    public int ReminderMinutes { get; set; }
    public long CreatedAt { get; set; }
    public long UpdatedAt { get; set; }
    /// <summary>
    /// Attendees starts empty, never null. Meeting stays null until a room is attached.
    /// </summary>
    public List<CalendarAttendee> Attendees { get; set; } = new();
    public CalendarMeeting? Meeting { get; set; }
}

public sealed class CalendarAttendee
{
    public string Email { get; set; } = "";
    public string Name { get; set; } = "";
    public string Status { get; set; } = "needs-action";
    public string Role { get; set; } = "required";
    public string InvitationId { get; set; } = "";
    public bool Verified { get; set; }
}

/// <summary>The SELTANIA meeting room attached to an event.</summary>
public sealed class CalendarMeeting
{
    public string Provider { get; set; } = "seltania";
    public string RoomId { get; set; } = "";
    public string HostToken { get; set; } = "";
    public string GuestToken { get; set; } = "";
    public string MeetingKey { get; set; } = "";
    public string JoinUrl { get; set; } = "";
    public string HostUrl { get; set; } = "";
    public string Status { get; set; } = "scheduled";
    /// <summary>
    /// Settings and Invites start non-null, so a new meeting can be read without null checks.
    /// </summary>
    public CalendarMeetingSettings Settings { get; set; } = new();
    public List<CalendarInvite> Invites { get; set; } = new();
    public long CreatedAt { get; set; }
    public long UpdatedAt { get; set; }
}

public sealed class CalendarMeetingSettings
{
    /// <summary>
    /// Without other values, a room has the lobby on, every guest permission granted, nothing muted
    /// or off, and at most 4 participants.
    /// </summary>
    public bool Lobby { get; set; } = true;
    public bool AutoAdmitVerified { get; set; }
    public bool AllowGuestScreenShare { get; set; } = true;
    public bool AllowGuestChat { get; set; } = true;
    public bool AllowGuestMicrophone { get; set; } = true;
    public bool AllowGuestCamera { get; set; } = true;
    public bool StartMuted { get; set; }
    public bool StartCameraOff { get; set; }
    public int MaxParticipants { get; set; } = 4;
}

/// <summary>The room service's invite for one attendee, matched by the email hash.</summary>
public sealed class CalendarInvite
{
    public string Email { get; set; } = "";
    public string EmailHash { get; set; } = "";
    public string Id { get; set; } = "";
    public string Status { get; set; } = "needs-action";
    public long UpdatedAt { get; set; }
}
