using Microsoft.UI.Xaml;
using RenteMex.Calendar;
using RenteMex.Vault;
using Windows.Data.Xml.Dom;
using Windows.UI.Notifications;

namespace RenteMex.App;

/// <summary>
/// Polls the calendar and fires Toasts for due reminders. Runs in-app on a
/// one-minute ticker while SELTANIA.Mail is open, covering every mailbox that has
/// an open session. Reminders already shown in this session are kept in a
/// fired set so they are not shown twice.
/// </summary>
internal sealed class CalendarReminderPump
{
    private readonly Action<CalendarEvent, long> _show;
    private DispatcherTimer? _timer;
    private readonly HashSet<string> _fired = new(StringComparer.Ordinal);

    public CalendarReminderPump(Action<CalendarEvent, long>? show = null)
        => _show = show ?? ShowToast;

    /// <summary>One-minute cadence: the pump reads already-open vaults and
    /// never opens a connection.</summary>
    public static TimeSpan Interval => TimeSpan.FromMinutes(1);

    public int FiredCount => _fired.Count;

    public void Start()
    {
        // A second Start is ignored, so only one timer ever ticks.
        if (_timer is not null) return;
        _timer = new DispatcherTimer { Interval = Interval };
        _timer.Tick += (_, _) => Pump();
        _timer.Start();
        Pump(); // immediate first pass on launch
    }

    public void Stop()
    {
        _timer?.Stop();
        // The fired set survives Stop, so a later Start does not repeat reminders already shown.
        _timer = null;
    }

    /// <summary>One pass. `events` supplies a fixed calendar; without it every
    /// open mailbox's vault is enumerated. Returns how many reminders were
    /// shown.</summary>
    public int Pump(IEnumerable<CalendarEvent>? events = null, DateTimeOffset? now = null)
    {
        // A supplied time makes a pass repeatable; otherwise the local clock is read.
        var moment = now ?? DateTimeOffset.Now;
        IReadOnlyList<DueReminder> due = events is null
            ? DueFromLiveSessions(moment)
            : CalendarReminders.Due(events, moment, _fired, CalendarReminders.DefaultCatchUpWindowMs);
        foreach (var d in due) _show(d.Occurrence.Event, CalendarMath.WallTimeToUtcMs(d.Occurrence.Start, d.Occurrence.Event.Timezone));
        return due.Count;
    }

    private List<DueReminder> DueFromLiveSessions(DateTimeOffset moment)
    {
        var due = new List<DueReminder>();
        // Every session shares the one fired set, so the mailboxes are checked against the same
        // record of shown reminders.
        foreach (var session in App.Hub.Sessions.Values)
        {
            // A failing session is skipped so the remaining mailboxes are still checked this pass.
            try
            {
                foreach (var d in CalendarReminders.Due(session.Store.CalendarEvents, moment, _fired, CalendarReminders.DefaultCatchUpWindowMs))
                    due.Add(d);
            }
            catch { /* a vault locked mid-pump is harmless; next tick retries */ }
        }
        // Results from several mailboxes are merged and ordered by reminder time, so the earliest
        // shows first.
        return due.OrderBy(d => d.RemindAtMs).ToList();
    }

    /// <summary>A Toast naming the event, time, and location.</summary>
    private static void ShowToast(CalendarEvent ev, long occurrenceStartMs)
    {
        // Any failure building or showing the toast is swallowed so the timer keeps running.
        try
        {
            var xml = new XmlDocument();
            xml.LoadXml(CalendarReminders.ToastXml(
                CalendarReminders.ToastTitle(ev),
                CalendarReminders.ToastBody(occurrenceStartMs, ev.Timezone, ev.ReminderMinutes)));
            ToastNotificationManager.CreateToastNotifier("SELTANIA.Mail").Show(new ToastNotification(xml));
        }
        catch { /* platform notification denied is benign */ }
    }
}
