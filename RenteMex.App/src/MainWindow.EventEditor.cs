/*
 * Runs the calendar event editor: it builds a dialog of form controls from an existing event, or
 * from defaults for a new one, shows it, and on Save writes the controls back into the event and
 * stores it through the session. For a recurring event a scope is asked first, and that scope
 * decides both how Delete works and whether Save splits the series. Series splitting goes through
 * DeleteSeriesScopeAsync, which ends a series before an occurrence, may add a resumed copy after
 * it, and works on a JSON-cloned snapshot. The nested local functions share the dialog's attendee
 * list and controls.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Storage;
using RenteMex.Crypto;
using RenteMex.Calendar;
using RenteMex.Session;
using QRCoder;
using Windows.ApplicationModel.DataTransfer;
using RenteMex.Vault;

namespace RenteMex.App;

public sealed partial class MainWindow
{
    /// <summary>
    /// existing is null for a new event; startLocal is the clicked slot, or the start of the
    /// occurrence that was opened.
    /// </summary>
    private async Task EditEventAsync(MailSession session, CalendarEvent? existing, DateTime startLocal)
    {
        string? seriesScope = null; // "this" | "following" | "series"
        CalendarEvent? seriesOriginal = null;
        // A scope is asked only for an event whose recurrence is non-empty and not "none", so
        // seriesScope stays null for single and new events.
        if (existing is { Recurrence: { Length: > 0 } r } && r != "none")
        {
            // The snapshot is taken before any edit because, on save, ev is the same object as
            // existing and gets overwritten; the split code needs the series as it was.
            seriesOriginal = CloneCalendarEvent(existing);
            var choice = new ContentDialog
            {
                Title = "Recurring event",
                Content = "What do you want to change?",
                PrimaryButtonText = "This event",
                SecondaryButtonText = "This and following",
                CloseButtonText = "Entire series",
                XamlRoot = Content.XamlRoot,
                DefaultButton = ContentDialogButton.Primary
            };
            // Dismissing the dialog without a button returns None, which falls to "series" just
            // like the close button.
            seriesScope = await choice.ShowAsync() switch
            {
                ContentDialogResult.Primary => "this",
                ContentDialogResult.Secondary => "following",
                _ => "series"
            };
        }
        // A whole series (or a single event) opens at its stored start, and a new event (or one
        // with no start) at the clicked local time; "This event" and "This and following" open at
        // the occurrence the caller passes, with the series' length.
        long startMs = existing is { StartMs: > 0 }
            ? existing.StartMs
            : new DateTimeOffset(startLocal).ToUnixTimeMilliseconds();
        // A missing or non-positive length becomes one hour, e.g. a start of 10:00 with EndMs 0
        // gives an end of 11:00.
        long endMs = existing is not null && existing.EndMs > startMs ? existing.EndMs : startMs + 3_600_000L;
        // The times show in the event's own zone (the machine's when it has none), the zone that
        // save reads them in.
        DateTime startD = CalendarMath.UtcToWall(startMs, existing?.Timezone);
        DateTime endD = CalendarMath.UtcToWall(endMs, existing?.Timezone);
        // The series' length is kept, e.g. a 09:00–10:30 series opened on an occurrence at 14:00
        // shows 14:00–15:30.
        if (seriesScope is "this" or "following") (startD, endD) = (startLocal, startLocal + (endD - startD));
        // An all-day end is stored as the midnight after its last day; the End picker shows that day.
        DateTime endDay = (existing?.AllDay == true ? endD.AddMinutes(-1) : endD).Date;
        var meeting = existing?.Meeting;
        var meetSetting = meeting?.Settings ?? new CalendarMeetingSettings();
        var title = new TextBox { Header = "Title", Text = existing?.Title ?? "", PlaceholderText = "Event title", MaxLength = 180 };
        var startDatePicker = new CalendarDatePicker { Header = "Start date", Date = new DateTimeOffset(startD.Date) };
        var startTime = new TimePicker { Header = "Start time", ClockIdentifier = "24HourClock", Time = startD.TimeOfDay };
        var endDatePicker = new CalendarDatePicker { Header = "End date", Date = new DateTimeOffset(endDay) };
        var endTime = new TimePicker { Header = "End time", ClockIdentifier = "24HourClock", Time = endD.TimeOfDay };
        var allDay = new CheckBox { Content = "All day", IsChecked = existing?.AllDay == true };
        var recurringBox = new CheckBox { Content = "Make recurring", IsChecked = (existing?.Recurrence is { Length: > 0 } recRaw) && recRaw != "none" };
        var repeatBox = new ComboBox { Header = "Repeats", IsEnabled = false };
        foreach (var (val, label) in new[] {
            ("none", "Does not repeat"),
            ("daily", "Daily"),
            ("weekly", "Weekly"),
            ("monthly", "Monthly"),
            ("yearly", "Yearly")
        })
        {
            repeatBox.Items.Add(new ComboBoxItem { Content = label, Tag = val });
        }
        // Any other stored value, including "none", selects "Does not repeat", and saving then
        // writes "none" unless another value is picked.
        repeatBox.SelectedIndex = existing?.Recurrence switch
        {
            "daily" => 1,
            "weekly" => 2,
            "monthly" => 3,
            "yearly" => 4,
            _ => 0
        };
        // A null date means the series has no end; it saves as an empty RecurrenceUntil.
        var recUntil = new CalendarDatePicker { Header = "Until", Date = null };
        // It shows the last day the series has an occurrence on: UNTIL in the event's zone, less
        // the occurrences' time of day.
        if (existing?.RecurrenceUntil is { } rUntil && DateTimeOffset.TryParse(rUntil, out var rUntilOffset))
            recUntil.Date = new DateTimeOffset((CalendarMath.UtcToWall(rUntilOffset.ToUnixTimeMilliseconds(), existing.Timezone) - startD.TimeOfDay).Date);
        var timezoneCombo = new ComboBox { Header = "Time zone", IsEnabled = true };
        string localTzId = TimeZoneInfo.Local.Id;
        // The event's own zone is selected, and listed when the system list lacks it; an event with
        // none (an imported or invited one) is in the machine's zone.
        string shownTzId = existing?.Timezone is { Length: > 0 } evTz ? evTz : localTzId;
        // Appending the shown zone and then taking Distinct leaves it listed exactly once, so the
        // search below always finds it; the list is sorted by id.
        foreach (var tz in TimeZoneInfo.GetSystemTimeZones()
                     .Select(t => t.Id)
                     .Append(shownTzId).Distinct()
                     .OrderBy(id => id))
        {
            // Underscores are replaced only in the label; the Tag keeps the raw id that save
            // reads.
            timezoneCombo.Items.Add(new ComboBoxItem { Content = tz.Replace('_', ' '), Tag = tz });
        }
        // Index 0 is only a starting value; the loop replaces it with the shown zone's position.
        timezoneCombo.SelectedIndex = 0;
        for (int ti = 0; ti < timezoneCombo.Items.Count; ti++)
        {
            if (((ComboBoxItem)timezoneCombo.Items[ti]).Tag?.ToString() == shownTzId)
            {
                timezoneCombo.SelectedIndex = ti;
                break;
            }
        }
        var loc = new TextBox { Header = "Location", Text = existing?.Location ?? "", PlaceholderText = "Add a location", MaxLength = 300 };
        var provisionMeeting = new CheckBox { Content = "Add SELTANIA meeting", IsChecked = meeting is not null };
        var meetingExtra = new StackPanel { Spacing = 6, Margin = new Thickness(28, 6, 0, 0) };
        var meetLobby = new CheckBox { Content = "Waiting room", IsChecked = meetSetting.Lobby };
        var meetAutoAdmit = new CheckBox { Content = "Auto-admit verified guests", IsChecked = meetSetting.AutoAdmitVerified };
        var meetScreen = new CheckBox { Content = "Guests can share screens", IsChecked = meetSetting.AllowGuestScreenShare };
        meetingExtra.Children.Add(meetLobby);
        meetingExtra.Children.Add(meetAutoAdmit);
        meetingExtra.Children.Add(meetScreen);
        meetingExtra.Visibility = meeting is null ? Visibility.Collapsed : Visibility.Visible;
        provisionMeeting.Checked += (_, _) => meetingExtra.Visibility = Visibility.Visible;
        provisionMeeting.Unchecked += (_, _) => meetingExtra.Visibility = Visibility.Collapsed;
        // The box starts empty when a hosted meeting exists, and its text is written back only
        // when the hosted-meeting box is unchecked on save.
        var meetingLinkBox = new TextBox { Header = "Other meeting link", Text = meeting is not null ? "" : existing?.MeetingUrl ?? "", PlaceholderText = "Optional Zoom, Teams, or other link", MaxLength = 2048 };
        var reminder = new ComboBox { Header = "Reminder" };
        foreach (var (minutes, label) in new[] { (0, "None"), (5, "5 minutes"), (15, "15 minutes"), (30, "30 minutes"), (60, "1 hour"), (1440, "1 day") })
        {
            reminder.Items.Add(new ComboBoxItem { Content = label, Tag = minutes });
        }
        // Values not in the list select "None", so saving writes 0 for them.
        reminder.SelectedIndex = existing?.ReminderMinutes switch
        {
            5 => 1,
            15 => 2,
            30 => 3,
            60 => 4,
            1440 => 5,
            _ => 0
        };
        var notes = new TextBox { Header = "Notes", Text = existing?.Notes ?? "", AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 90, PlaceholderText = "Agenda, preparation, or notes", MaxLength = 12000 };
        var colorRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        string[] palette = ["#087a55", "#1a73e8", "#ea4335", "#f9ab00", "#9334e6", "#d93025", "#188038", "#202124"];
        // chosenColor is captured by each button's click handler below and read at save; a null
        // colour falls back to the first palette entry.
        string chosenColor = existing?.Color ?? "#087a55";
        foreach (var color in palette)
        {
            var btn = new Button { Width = 24, Height = 24, Padding = new Thickness(0), Background = new SolidColorBrush(ColorFromHex(color)), CornerRadius = new CornerRadius(12), Tag = color };
            btn.Click += (_, _) => { chosenColor = color; };
            colorRow.Children.Add(btn);
        }
        // The copy lets adds and removes leave the event's own list alone until save assigns it,
        // so Cancel discards them.
        var attendees = new List<CalendarAttendee>(existing?.Attendees ?? new List<CalendarAttendee>());
        var attendeeList = new ListView { Height = 90, SelectionMode = ListViewSelectionMode.Multiple };
        // The list shows FormatAttendee strings, and RemoveSelectedAttendees matches the selection
        // back through the same function, so the two must stay in step.
        attendeeList.ItemsSource = attendees.Select(FormatAttendee).ToList();
        var attendeeAdd = new TextBox { PlaceholderText = "name@example.com" };
        var attendeeAddButton = new Button { Content = "Add" };
        attendeeAddButton.Click += (_, _) => AddAttendees(attendeeAdd.Text);
        var attendeeRemoveButton = new Button { Content = "Remove selected" };
        attendeeRemoveButton.Click += (_, _) => RemoveSelectedAttendees();
        var attendeeStack = new StackPanel { Spacing = 6 };
        attendeeStack.Children.Add(attendeeList);
        var attendeeAddRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        attendeeAddRow.Children.Add(attendeeAdd);
        attendeeAddRow.Children.Add(attendeeAddButton);
        attendeeStack.Children.Add(attendeeAddRow);
        attendeeStack.Children.Add(attendeeRemoveButton);
        // RSVP: only an invitation someone else organised that lists you as an attendee. An event you
        // organised yourself has you in the list too, but there is nothing to answer there.
        bool canRespondRsvp = existing is not null
            && !string.Equals(existing.Organizer, session.Address, StringComparison.OrdinalIgnoreCase)
            && existing.Attendees.Any(a => string.Equals(a.Email, session.Address, StringComparison.OrdinalIgnoreCase));
        // Both stay null unless canRespondRsvp; the RSVP buttons are made only in that branch, so
        // rsvpCurrent is set whenever their handlers run.
        StackPanel? rsvpPanel = null;
        TextBlock? rsvpCurrent = null;
        if (canRespondRsvp)
        {
            rsvpPanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            rsvpPanel.Children.Add(CalendarActionButton("accepted", "Accept"));
            rsvpPanel.Children.Add(CalendarActionButton("tentative", "Tentative"));
            rsvpPanel.Children.Add(CalendarActionButton("declined", "Decline"));
            rsvpCurrent = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 74, 87, 82)) };
            string rsvpState = existing!.RsvpStatus switch
            {
                "accepted" => "Accepted",
                "declined" => "Declined",
                "tentative" => "Tentative",
                _ => "Needs response"
            };
            rsvpCurrent.Text = "Your response: " + rsvpState;
            rsvpPanel.Children.Add(rsvpCurrent);
        }
        var panelScroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        var panel = new StackPanel { Spacing = 10, Padding = new Thickness(4) };
        panel.Children.Add(title);
        var timeBox = new StackPanel { Spacing = 6 };
        timeBox.Children.Add(RowOf(startDatePicker, startTime, allDay));
        timeBox.Children.Add(RowOf(endDatePicker, endTime, recurringBox));
        var recurPanel = new StackPanel { Spacing = 6 };
        recurPanel.Children.Add(repeatBox);
        recurPanel.Children.Add(recUntil);
        recurPanel.Visibility = recurringBox.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        timeBox.Children.Add(recurPanel);
        timeBox.Children.Add(timezoneCombo);
        panel.Children.Add(timeBox);
        panel.Children.Add(loc);
        panel.Children.Add(provisionMeeting);
        panel.Children.Add(meetingExtra);
        panel.Children.Add(meetingLinkBox);
        panel.Children.Add(new TextBlock { Text = "Attendees", FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
        panel.Children.Add(attendeeStack);
        if (rsvpPanel is not null)
        {
            panel.Children.Add(new TextBlock { Text = "Respond to invitation", FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
            panel.Children.Add(rsvpPanel);
        }
        panel.Children.Add(reminder);
        panel.Children.Add(colorRow);
        panel.Children.Add(notes);
        // Join appears only for a hosted meeting that has a join link.
        if (meeting is not null && !string.IsNullOrEmpty(meeting.JoinUrl))
        {
            var join = new Button { Content = "Join meeting", HorizontalAlignment = HorizontalAlignment.Left, Padding = new Thickness(14, 6, 14, 6) };
            join.Click += async (_, _) => await JoinCalendarMeetingAsync(meeting);
            panel.Children.Add(join);
        }

        panelScroll.Content = panel;

        // The handlers are attached after the initial states are set, so they do not run for them;
        // the next lines apply the starting enabled states by hand.
        recurringBox.Checked += (_, _) => { recurPanel.Visibility = Visibility.Visible; repeatBox.IsEnabled = true; };
        recurringBox.Unchecked += (_, _) => { recurPanel.Visibility = Visibility.Collapsed; repeatBox.IsEnabled = false; };
        repeatBox.IsEnabled = recurringBox.IsChecked == true;
        allDay.Checked += (_, _) => { startTime.IsEnabled = false; endTime.IsEnabled = false; };
        allDay.Unchecked += (_, _) => { startTime.IsEnabled = true; endTime.IsEnabled = true; };
        startTime.IsEnabled = allDay.IsChecked != true;
        endTime.IsEnabled = allDay.IsChecked != true;

        var dlg = new ContentDialog
        {
            Title = existing is not null ? "Edit event" : "New event",
            Content = panelScroll,
            PrimaryButtonText = existing is not null ? "Save" : "Create",
            CloseButtonText = "Cancel",
            SecondaryButtonText = existing is not null ? "Delete" : null,
            XamlRoot = Content.XamlRoot,
            DefaultButton = ContentDialogButton.Primary
        };
        var result = await dlg.ShowAsync();
        // Delete exists only when editing, so existing is non-null in this branch.
        if (result == ContentDialogResult.Secondary)
        {
            // Whole series: no date needed. One occurrence or the rest: pass the occurrence being edited.
            // A meeting that cannot be cancelled (offline) keeps the event and shows the error.
            try
            {
                // A null scope means a non-recurring event, handled like a whole series.
                if (seriesScope is null or "series")
                {
                    await session.CancelCalendarMeetingAsync(existing!);
                    session.DeleteCalendar(existing!.Id);
                }
                else
                    await DeleteSeriesScopeAsync(session, existing!, startD, seriesScope, true);
            }
            catch (Exception ex) { ShowErrorToast(ex.Message); }
            // The calendar is redrawn on the day of the event or occurrence that was deleted.
            _calendarSelected = startD.Date;
            RebuildCalendar();
        }
        else if (result == ContentDialogResult.Primary && !string.IsNullOrWhiteSpace(title.Text))
        {
            bool isAllDay = allDay.IsChecked == true;
            // The wall times below are read in this zone, so changing the zone keeps the shown
            // times and moves the stored UTC instants.
            string eventTzId = (timezoneCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? localTzId;
            // A picker can be cleared; its initial date is then used.
            DateTimeOffset startDate = startDatePicker.Date ?? startD.Date;
            DateTimeOffset endDate = endDatePicker.Date ?? endDay;
            DateTime startWallInEvent = !isAllDay
                ? startDate.Date.Add(startTime.Time)
                : startDate.Date;
            // This is the inverse of endDay above, e.g. an End date of the 12th stores the 13th
            // 00:00.
            DateTime endWallEvent = !isAllDay
                ? endDate.Date.Add(endTime.Time)
                : endDate.Date.AddDays(1);
            long sMs = CalendarMath.WallTimeToUtcMs(startWallInEvent, eventTzId);
            long eMs = CalendarMath.WallTimeToUtcMs(endWallEvent, eventTzId);
            // An end at or before the start becomes one hour after it, as when opening.
            if (eMs <= sMs)
                eMs = sMs + 3_600_000L;
            bool provisionOn = provisionMeeting.IsChecked == true;
            bool recurringOn = recurringBox.IsChecked == true;
            // recTag is empty when the box is unchecked or "Does not repeat" is chosen, and is
            // saved as "none".
            string recTag = recurringOn && repeatBox.SelectedItem is ComboBoxItem recCb && recCb.Tag?.ToString() is { Length: > 0 } rt && rt != "none"
                ? rt
                : "";
            // The Until day is included: the series ends at the last moment of that day in the
            // chosen zone.
            long recUntilMs = recUntil.Date is { } ru ? CalendarMath.WallTimeToUtcMs(ru.Date.AddDays(1), eventTzId) - 1 : 0;

            // When editing, ev is existing itself, so every assignment below changes the caller's
            // object.
            var ev = existing ?? new CalendarEvent();
            ev.CalendarId = existing?.CalendarId ?? "personal";
            ev.Title = title.Text.Trim();
            ev.StartMs = sMs;
            ev.EndMs = eMs;
            ev.AllDay = isAllDay;
            ev.Recurrence = recTag.Length > 0 ? recTag : "none";
            // Stored as UTC with milliseconds and a Z suffix, the same format
            // DeleteSeriesScopeAsync writes.
            ev.RecurrenceUntil = recUntilMs > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(recUntilMs).ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'") : "";
            ev.Location = loc.Text.Trim();
            ev.Notes = notes.Text.Trim();
            ev.ReminderMinutes = reminder.SelectedItem is ComboBoxItem rs && rs.Tag is int m ? m : 0;
            ev.Color = chosenColor;
            ev.Timezone = eventTzId;
            ev.Attendees = attendees;
            ev.IdentityAddress = session.Address;
            // An invitation keeps its organizer; only an event without one gets the signed-in
            // address.
            if (string.IsNullOrEmpty(ev.Organizer))
                ev.Organizer = session.Address;
            // A new event's source id comes from its local id, so it stays the same across later
            // edits. The id is given here, before the source id is built from it.
            if (string.IsNullOrEmpty(ev.Id)) ev.Id = "evt_" + Guid.NewGuid().ToString("N")[..16];
            ev.SourceEventId = existing?.SourceEventId ?? (ev.Id + "@seltania.com");
            ev.CreatedAt = existing?.CreatedAt ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            ev.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // Sequence is raised on every save; existing.Sequence is read here before ev, the same
            // object, takes the new value.
            ev.Sequence = (existing?.Sequence ?? 0) + 1;
            // Without a hosted meeting the state is "sent" when there are attendees and "draft"
            // when there are none; with one it is "updated" if a meeting already existed and
            // "sending" if it is new.
            ev.InvitationState = !provisionOn
                ? (attendees.Count > 0 ? "sent" : "draft")
                : ((existing?.Meeting) is not null ? "updated" : "sending");
            ev.Status = "confirmed";

            // Provisioning and cancelling save the event themselves. A new room is made with the
            // default settings, so settings ticked otherwise here go to it as an update. When the
            // meeting call fails (offline), the edits are saved without the meeting change and the
            // error is shown.
            try
            {
                if (provisionOn)
                {
                    // hadMeeting is read before the first provisioning call, which may attach a
                    // meeting to ev.
                    bool hadMeeting = ev.Meeting is not null;
                    if (!hadMeeting) await session.ProvisionCalendarMeetingAsync(ev, false);
                    var roomSettings = ev.Meeting!.Settings;
                    // changed compares the room's current settings with the ticked boxes, before
                    // the boxes are copied onto them.
                    bool changed = roomSettings.Lobby != (meetLobby.IsChecked == true) || roomSettings.AutoAdmitVerified != (meetAutoAdmit.IsChecked == true)
                        || roomSettings.AllowGuestScreenShare != (meetScreen.IsChecked == true);
                    roomSettings.Lobby = meetLobby.IsChecked == true;
                    roomSettings.AutoAdmitVerified = meetAutoAdmit.IsChecked == true;
                    roomSettings.AllowGuestScreenShare = meetScreen.IsChecked == true;
                    // An existing room is always sent an update; a new room is sent one only when
                    // the ticked settings differ from those it was made with.
                    if (hadMeeting || changed) await session.ProvisionCalendarMeetingAsync(ev, true);
                }
                else
                {
                    // The hosted meeting is cancelled first, then the event is saved with the
                    // other link.
                    if (ev.Meeting is not null) await session.CancelCalendarMeetingAsync(ev);
                    // Without a SELTANIA meeting the other meeting link is the event's link.
                    ev.MeetingUrl = meetingLinkBox.Text.Trim();
                    session.UpsertCalendar(ev);
                }
            }
            catch (Exception ex)
            {
                // Either branch can throw before it saves, so the edits are saved here.
                session.UpsertCalendar(ev);
                ShowErrorToast(ex.Message);
            }

            if (seriesScope == "this" && existing is not null && seriesOriginal is not null)
            {
                // A one-time event for this occurrence, then the series as it was skips the
                // occurrence and goes on after it.
                var one = CloneCalendarEvent(existing);
                one.Id = "evt_" + Guid.NewGuid().ToString("N")[..16];
                one.StartMs = sMs;
                one.EndMs = eMs;
                one.Recurrence = "none";
                one.RecurrenceUntil = "";
                // The copy is taken from the edited record, so the one-off carries every edit.
                one.Sequence = existing.Sequence + 1;
                one.CreatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                one.UpdatedAt = one.CreatedAt;
                session.UpsertCalendar(one);
                // seriesOriginal has the same Id as ev, so the record written here is the pre-edit
                // series with its new end; cancelMeeting is false because the one-off still uses
                // the meeting.
                await DeleteSeriesScopeAsync(session, seriesOriginal, startD, "this", false);
            }
            else if (seriesScope == "following" && existing is not null && seriesOriginal is not null)
            {
                // Start a new series at the selected occurrence with the edits and the dialog's end.
                var tail = CloneCalendarEvent(ev);
                tail.Id = "evt_" + Guid.NewGuid().ToString("N")[..16];
                // Each split adds one more "-tail", so a series split twice ends in "-tail-tail".
                tail.SourceEventId = ev.SourceEventId + "-tail";
                tail.Sequence = ev.Sequence + 1;
                tail.CreatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                session.UpsertCalendar(tail);
                // The series as it was ends before the occurrence, and is deleted when that is its first.
                await DeleteSeriesScopeAsync(session, seriesOriginal, startD, "following", false);
            }

            // Both the view anchor and the selection move to the saved start's date in the event's
            // zone.
            _calendarAnchor = _calendarSelected = CalendarMath.UtcToWall(sMs, eventTzId).Date;
            RebuildCalendar();
        }

        // The local functions share attendees and the dialog's controls with the code above.
        void AddAttendees(string text)
        {
            // Entries that are not addresses, and addresses already listed, are skipped.
            foreach (var address in SplitAddresses(text).Select(SeltaniaCrypto.AnyMailAddress))
                if (address.Length > 0 && !attendees.Any(a => a.Email.Equals(address, StringComparison.OrdinalIgnoreCase)))
                    attendees.Add(new CalendarAttendee { Email = address });
            attendeeList.ItemsSource = attendees.Select(FormatAttendee).ToList();
            attendeeAdd.Text = "";
        }

        void RemoveSelectedAttendees()
        {
            // The selection holds display strings, so attendees whose FormatAttendee strings match
            // a selected one are all removed.
            var chosen = attendeeList.SelectedItems.Cast<string>().ToHashSet();
            attendees.RemoveAll(a => chosen.Contains(FormatAttendee(a)));
            attendeeList.ItemsSource = attendees.Select(FormatAttendee).ToList();
        }

        // These buttons answer at once through the session, apart from Save; the response still
        // stands when the dialog is cancelled.
        Button CalendarActionButton(string status, string label)
        {
            var button = new Button { Content = label };
            button.Click += async (_, _) =>
            {
                try
                {
                    await session.RsvpCalendarAsync(existing!, status);
                    // The first letter is upper-cased, e.g. "tentative" shows as "Tentative"; on
                    // failure the label shows the error text instead.
                    rsvpCurrent!.Text = "Your response: " + char.ToUpperInvariant(status[0]) + status[1..];
                }
                catch (Exception ex) { rsvpCurrent!.Text = ex.Message; }
            };
            return button;
        }
    }

    /// <summary>"#rrggbb" or "#aarrggbb"; anything else gives the app green.</summary>
    internal static Windows.UI.Color ColorFromHex(string hex)
    {
        // A null hex is treated as empty and gets the fallback; "#1a73e8" becomes "ff1a73e8",
        // giving A 255, R 26, G 115, B 232.
        var h = (hex ?? "").Trim().TrimStart('#');
        if (h.Length == 6) h = "ff" + h;
        return h.Length == 8 && uint.TryParse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var v)
            ? Windows.UI.Color.FromArgb((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v)
            : Windows.UI.Color.FromArgb(255, 8, 122, 85);
    }

    /// <summary>
    /// An entry shows as "Name &lt;email&gt;", or the email alone when there is no name, plus "  ·
    /// status" unless the status is empty or "needs-action".
    /// </summary>
    private static string FormatAttendee(CalendarAttendee a) =>
        (string.IsNullOrWhiteSpace(a.Name) ? a.Email : $"{a.Name} <{a.Email}>")
        + (a.Status is "" or "needs-action" ? "" : "  · " + a.Status);

    private static StackPanel RowOf(params UIElement[] items)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        foreach (var item in items) row.Children.Add(item);
        return row;
    }

    // The organizer's copy carries the host link; everyone else joins through the guest link.
    private static async Task JoinCalendarMeetingAsync(CalendarMeeting meeting) =>
        await Windows.System.Launcher.LaunchUriAsync(new Uri(string.IsNullOrEmpty(meeting.HostUrl) ? meeting.JoinUrl : meeting.HostUrl));

    /// <summary>
    /// A JSON round trip gives a deep copy holding whatever the serializer writes, so edits to the
    /// copy leave the source untouched.
    /// </summary>
    private static CalendarEvent CloneCalendarEvent(CalendarEvent ev) =>
        JsonSerializer.Deserialize<CalendarEvent>(JsonSerializer.Serialize(ev))!;

    /// <summary>
    /// Deletes one occurrence ("this") or it and every later one ("following") of a series. The
    /// series is ended a minute before the occurrence; for "this" it resumes at the next occurrence
    /// as a new event. When nothing is left before the occurrence the event is deleted, and its
    /// hosted meeting cancelled if cancelMeeting is set and no resumed part still uses it.
    /// </summary>
    private static async Task DeleteSeriesScopeAsync(MailSession session, CalendarEvent ev, DateTime occurrenceStartLocal, string scope, bool cancelMeeting)
    {
        // occurrenceStartLocal is a wall time read in the series' zone, so the caller must pass it
        // in that zone.
        long occMs = CalendarMath.WallTimeToUtcMs(occurrenceStartLocal, ev.Timezone);
        CalendarEvent? tail = null;
        if (scope == "this")
        {
            // The search starts one minute past the occurrence so that the occurrence itself is
            // not found; e.g. weekly at 09:00 starts at 09:01 and finds next week's 09:00.
            var after = CalendarMath.UtcToWall(occMs, ev.Timezone).AddMinutes(1);
            // Only a two-year window is searched; a series with no occurrence in it gets no
            // resumed part, and next.Event is then null.
            var next = CalendarMath.OccurrencesBetween([ev], after, after.AddYears(2)).FirstOrDefault(o => o.Start >= after);
            if (next.Event is not null)
            {
                tail = CloneCalendarEvent(ev);
                tail.Id = "evt_" + Guid.NewGuid().ToString("N")[..16];
                tail.SourceEventId = ev.SourceEventId + "-tail";
                tail.StartMs = CalendarMath.WallTimeToUtcMs(next.Start, ev.Timezone);
                tail.EndMs = CalendarMath.WallTimeToUtcMs(next.End, ev.Timezone);
                tail.CreatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            }
        }
        // An occurrence at or before the series' stored start is its first, so nothing is left
        // before it.
        if (occMs <= ev.StartMs)
        {
            // The meeting is kept when a resumed part still points at it.
            if (cancelMeeting && tail is null) await session.CancelCalendarMeetingAsync(ev);
            session.DeleteCalendar(ev.Id);
        }
        else
        {
            // UNTIL one minute before the occurrence ends the series just before it, e.g. an
            // occurrence at 09:00 gives an UNTIL of 08:59.
            ev.RecurrenceUntil = DateTimeOffset.FromUnixTimeMilliseconds(occMs - 60_000).ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'");
            ev.Sequence++;
            ev.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            session.UpsertCalendar(ev);
        }
        // The resumed part is written after the original has been ended or deleted.
        if (tail is not null) session.UpsertCalendar(tail);
    }
}
