/*
 * Switches the main window between its mail, contacts, chat, calendar and settings workspaces and
 * the File backstage, and repaints what each one shows. ApplySpace is the hub for clicks, ribbon
 * tabs and the C shortcut: it sets _hub.ActiveSpace and pane visibility, rebuilds the newly shown
 * workspace, then repaints the ribbon and persists preferences. RebuildCalendar turns the
 * session's events into month cells and a list of events, RebuildSettings refills the settings
 * lists, and PaintRibbon derives tab and label state from _ribbon and _hub.ActiveSpace. An error
 * toast hides itself on a cancellable timer, and an update check can raise a banner whose Update
 * Now path downloads, verifies and starts an installer before exiting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using System.Text.RegularExpressions;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using System.Windows.Input;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.Storage.Pickers;
using Windows.System;
using Windows.System.Threading;
using Windows.UI.Core;
using WinRT.Interop;
using Windows.Graphics;
using Microsoft.Web.WebView2.Core;
using QRCoder;
using RenteMex.Calendar;
using RenteMex.Session;
using RenteMex.Updates;
using RenteMex.Vault;

namespace RenteMex.App;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Rebuilds every calendar surface from the current view and dates: titles, pane visibility,
    /// the hour grid, the month cells in _days and the listed events in _events. Both collections
    /// go through SyncCollection with a key match and a field-copy action.
    /// </summary>
    private void RebuildCalendar()
    {
        // Read once so the whole rebuild uses one session; a null session yields an empty event
        // list below.
        var session = CalendarSession;
        CalendarTitle.Text = CalendarMath.PeriodTitle(_calendarAnchor, _calendarView);
        CalendarDayTitle.Text = _calendarSelected.ToString("dddd, MMM d");
        PaintSpace();
        // Agenda is neither a month view nor an hour view, so in agenda both CalendarGrid and
        // HourGrid end up collapsed and only the event list shows.
        var hourView = _calendarView is "week" or "day" or "workweek";
        PaintHourHeaders();
        CalendarGrid.Visibility = _calendarView == "month" ? Visibility.Visible : Visibility.Collapsed;
        HourGrid.Visibility = hourView ? Visibility.Visible : Visibility.Collapsed;         // absolute-time grid
        MonthWeekdays.Visibility = _calendarView == "month" ? Visibility.Visible : Visibility.Collapsed;              // day-of-week header
        if (_calendarView == "month") SizeCalendarGrid();                              // equal-height weeks fill the space
        var events = session?.Store.CalendarEvents ?? new List<CalendarEvent>();
        PaintHourGrid(events);                                                          // the hour grid owns hour views
        var days = CalendarMath.MonthDays(_calendarAnchor, _calendarSelected, events);
        // When MonthDays returns nothing, the window starts at the anchor date so the occurrence
        // query still has a range.
        var startDate = days.Count == 0 ? _calendarAnchor.Date : days[0].Date;
        // Buckets are keyed by DayKey with ordinal comparison, so the lookups for the cells below
        // match exactly.
        var byDay = new Dictionary<string, List<(string Title, Brush Brush)>>(StringComparer.Ordinal);
        foreach (var occurrence in CalendarMath.OccurrencesBetween(events, startDate, startDate.AddDays(42)))
        {
            var firstDay = occurrence.Start.Date;
            // An end at exactly midnight is exclusive: Monday 09:00 to Wednesday 00:00 fills
            // Monday and Tuesday only. The End > Start check keeps a zero-length midnight event on
            // its own day instead of ending the day before it starts.
            var lastDay = occurrence.End.TimeOfDay == TimeSpan.Zero && occurrence.End > occurrence.Start
                ? occurrence.End.Date.AddDays(-1)
                : occurrence.End.Date;
            // Multi-day occurrences are added to each day they touch, clipped at the end of the
            // 42-day window so no bucket is made past the grid.
            for (var day = firstDay; day <= lastDay && day < startDate.AddDays(42); day = day.AddDays(1))
            {
                var key = CalendarMath.DayKey(day);
                if (!byDay.TryGetValue(key, out var bucket))
                {
                    bucket = [];
                    byDay[key] = bucket;
                }
                bucket.Add((occurrence.Event.Title, CalendarCell.BrushForEvent(occurrence.Event.Color)));
            }
        }
        var cells = days.Select(d =>
        {
            // Past the end of the list, ElementAtOrDefault gives a default tuple with null Title
            // and Brush, which the fallbacks turn into empty text and default brushes. With five
            // entries the first three are shown and MoreText reads "+2 more".
            var entries = byDay.GetValueOrDefault(CalendarMath.DayKey(d.Date)) ?? [];
            return new CalendarCell
            {
                Date = d.Date, Day = d.Date.Day.ToString(), Key = CalendarMath.DayKey(d.Date),
                InMonth = d.InMonth, IsToday = d.IsToday, IsSelected = d.IsSelected, EventCount = d.EventCount,
                Event1 = entries.ElementAtOrDefault(0).Title ?? "", Event2 = entries.ElementAtOrDefault(1).Title ?? "", Event3 = entries.ElementAtOrDefault(2).Title ?? "",
                EventBrush1 = entries.ElementAtOrDefault(0).Brush ?? CalendarCell.BrushForEvent(null),
                EventBrush2 = entries.ElementAtOrDefault(1).Brush ?? CalendarCell.BrushForEvent("green"),
                EventBrush3 = entries.ElementAtOrDefault(2).Brush ?? CalendarCell.BrushForEvent("teal"),
                MoreText = entries.Count > 3 ? $"+{entries.Count - 3} more" : ""
            };
        }).ToList();
        // Cells match on Key, the day key; the copy action writes every display field of the new
        // cell onto the matched one.
        SyncCollection(_days, cells, (a, b) => a.Key == b.Key, (a, b) =>
        {
            a.Day = b.Day; a.InMonth = b.InMonth; a.IsToday = b.IsToday; a.IsSelected = b.IsSelected;
            a.EventCount = b.EventCount; a.Date = b.Date;
            a.Event1 = b.Event1; a.Event2 = b.Event2; a.Event3 = b.Event3;
            a.EventBrush1 = b.EventBrush1; a.EventBrush2 = b.EventBrush2; a.EventBrush3 = b.EventBrush3;
            a.MoreText = b.MoreText;
        });
        IReadOnlyList<CalendarOccurrence> listedOccurrences;
        // Hour views and agenda list everything in the anchor's period from RangeForView, while
        // month lists only the selected day. For those views the day title set earlier is
        // overwritten here.
        if (_calendarView is "week" or "day" or "workweek" or "agenda")
        {
            var (start, end) = CalendarMath.RangeForView(_calendarAnchor, _calendarView);
            listedOccurrences = CalendarMath.OccurrencesBetween(events, start, end);
            CalendarDayTitle.Text = _calendarView == "agenda" ? "Agenda" : CalendarMath.PeriodTitle(_calendarAnchor, _calendarView);
        }
        else
        {
            listedOccurrences = CalendarMath.EventsOnDay(events, _calendarSelected);
        }
        // Subtitle is "All day" or the short start time, followed by the meeting URL when there is
        // one, so the search below also matches times and URLs.
        var eventRows = listedOccurrences.Select(ev => new SimpleRow { Title = ev.Event.Title, Subtitle = ev.Event.AllDay ? "All day" : ev.Start.ToString("t") + (string.IsNullOrWhiteSpace(ev.Event.MeetingUrl) ? "" : "  ·  " + ev.Event.MeetingUrl), Id = ev.Event.Id, Tag = ev }).ToList();
        // The query is trimmed and matched case-insensitively against title or subtitle; a blank
        // query keeps every row.
        if (!string.IsNullOrWhiteSpace(_calendarQuery))
        {
            var q = _calendarQuery.Trim();
            eventRows = eventRows.Where(r => r.Title.Contains(q, StringComparison.OrdinalIgnoreCase) || r.Subtitle.Contains(q, StringComparison.OrdinalIgnoreCase)).ToList();
        }
        SyncCollection(_events, eventRows, (a, b) => a.Id == b.Id, (a, b) => { a.Title = b.Title; a.Subtitle = b.Subtitle; a.Tag = b.Tag; });
    }

    /// <summary>
    /// Walks from the key's source element up the visual tree, so a key pressed inside any part of
    /// a text-entry control counts as typing. Falls back to the sender when OriginalSource is not a
    /// DependencyObject.
    /// </summary>
    private static bool TypingInField(object sender, KeyRoutedEventArgs e)
    {
        for (var node = e.OriginalSource as DependencyObject ?? sender as DependencyObject; node != null; node = VisualTreeHelper.GetParent(node))
        {
            if (node is TextBox or RichEditBox or AutoSuggestBox or ComboBox or PasswordBox) return true;
        }
        return false;
    }

    private void OnWindowKey(object sender, KeyRoutedEventArgs e)
    {
        // Keyboard shortcuts — only when you are not typing, except a few Ctrl+ combos.
        var typing = TypingInField(sender, e);
        // Ctrl is read from the thread's current key state, since the event args carry only the
        // key itself.
        var ctrl = InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Control).HasFlag(CoreVirtualKeyStates.Down);
        // While typing, only Ctrl with N, R, F or A goes on; every other key is left to the field.
        // The or-pattern applies to e.Key alone.
        if (typing && ctrl && e.Key is VirtualKey.N or VirtualKey.R or VirtualKey.F or VirtualKey.A) { /* allow these while typing */ }
        else if (typing) return;
        // Because typing without Ctrl returned above, plain N only composes outside text fields.
        if (e.Key == VirtualKey.N && !ctrl) { OnCompose(sender, e); e.Handled = true; return; }
        if (ctrl && e.Key == VirtualKey.N) { OnCompose(sender, e); e.Handled = true; return; }       // compose shortcut reachable everywhere
        // Mail keys act on the mail list, so only while Mail shows.
        if (MailWorkspace.Visibility != Visibility.Visible && (e.Key is VirtualKey.J or VirtualKey.K or VirtualKey.E or VirtualKey.Delete
            or VirtualKey.A or VirtualKey.U or VirtualKey.S || ctrl && e.Key == VirtualKey.R)) return;
        // Only reached with Mail showing for J, K, E, Delete, A, U, S and Ctrl+R. C, Ctrl+F, F5,
        // F3 and key code 191 pass that gate in every space. J, K, E and Delete do not check Ctrl.
        if (e.Key == VirtualKey.J) { MoveThreadSelection(1); e.Handled = true; return; }             // next/previous thread
        if (e.Key == VirtualKey.K) { MoveThreadSelection(-1); e.Handled = true; return; }
        if (e.Key == VirtualKey.E) { OnArchive(sender, e); e.Handled = true; return; }                 // archive
        if (e.Key == VirtualKey.C && !ctrl) { ApplySpace("messages"); e.Handled = true; return; }        // chat
        if (ctrl && e.Key == VirtualKey.R) { OnReply(sender, e); e.Handled = true; return; }            // reply
        if (ctrl && e.Key == VirtualKey.F) { SearchBox.Focus(FocusState.Keyboard); e.Handled = true; return; }
        if (e.Key == VirtualKey.Delete) { OnTrash(sender, e); e.Handled = true; return; }              // delete
        // With Mail hidden, both Ctrl+A and plain A already returned at the gate above.
        if (ctrl && e.Key == VirtualKey.A) { OnSelectAll(sender, e); e.Handled = true; return; }
        if (e.Key == VirtualKey.A && !ctrl) { OnArchive(sender, e); e.Handled = true; return; }                 // archive
        if (e.Key == VirtualKey.U && !ctrl) { ToggleUnread(); e.Handled = true; return; }                       // toggle unread
        if (e.Key == VirtualKey.S && !ctrl) { OnToggleStar(sender, e); e.Handled = true; return; }       // star / flag
        if (e.Key == VirtualKey.F5) { OnSync(sender, e); e.Handled = true; return; }                   // sync / refresh
        // Last branch, so it sets Handled without returning.
        if (e.Key == VirtualKey.F3 || (int)e.Key == 191) { SearchBox.Focus(FocusState.Keyboard); e.Handled = true; }        // focus search
    }

    /// <summary>
    /// The clicked element's Tag names the space; a missing Tag opens mail.
    /// </summary>
    private void OnSpace(object sender, RoutedEventArgs e) => ApplySpace(((FrameworkElement)sender).Tag?.ToString() ?? "mail");

    private void ApplySpace(string space)
    {
        // Leaving the backstage for any other space turns a "file" ribbon back into "home"; other
        // ribbon tabs are kept.
        if (space != "file") _ribbon = _ribbon == "file" ? "home" : _ribbon;
        // The backstage has no hub of its own and is hosted by mail, so "file" sets ActiveSpace to
        // "mail".
        var hub = space == "file" ? "mail" : space;
        // One click can change hubs (File → its host) — that must never be a silent no-op.
        var changed = _hub.ActiveSpace != hub || ((space == "file") != (FileBackstage.Visibility == Visibility.Visible));
        // From mail to File the hub stays "mail" but the backstage visibility flips, so changed is
        // true; clicking the current space again leaves changed false.
        _hub.ActiveSpace = hub;
        FileBackstage.Visibility = space == "file" ? Visibility.Visible : Visibility.Collapsed;
        // Only the pane named by space is shown; with "file" the mail workspace is collapsed even
        // though mail is the hub.
        MailWorkspace.Visibility = space == "mail" ? Visibility.Visible : Visibility.Collapsed;
        ContactsWorkspace.Visibility = space == "contacts" ? Visibility.Visible : Visibility.Collapsed;
        ChatWorkspace.Visibility = space == "messages" ? Visibility.Visible : Visibility.Collapsed;
        CalendarWorkspace.Visibility = space == "calendar" ? Visibility.Visible : Visibility.Collapsed;
        SettingsWorkspace.Visibility = space == "settings" ? Visibility.Visible : Visibility.Collapsed;
        // PaintFileInfo runs on every File click, whether or not anything changed.
        if (space == "file") {
            _ribbon = "file";
            PaintFileInfo();
        }
        // Nothing animates on the first switch, because _lastAnimatedSpace stays null until a
        // change records a hub.
        if (changed && _lastAnimatedSpace != null && hub != _lastAnimatedSpace)
            AnimateSpaceIn(
                space == "file"
                    ? FileBackstage
                    : (FrameworkElement)(hub switch
                    {
                        "mail" => MailWorkspace,
                        "contacts" => ContactsWorkspace,
                        "messages" => ChatWorkspace,
                        "calendar" => CalendarWorkspace,
                        _ => SettingsWorkspace
                    }));
        // Updated only on a change, so repeated clicks on the same space keep the last recorded
        // hub.
        _lastAnimatedSpace = changed ? hub : _lastAnimatedSpace;
        // Rebuilds run only for a real change and never while _refreshing is set; the repaint and
        // PersistPrefs calls below run on every call.
        if (changed && !_refreshing)
        {
            // Mail is rebuilt by Refresh, which holds back the selection events while it does.
            if (hub == "mail") Refresh();
            if (hub == "contacts") { PaintContactsAccounts(); RebuildContacts(); }
            if (hub == "messages") RebuildChat();
            if (hub == "calendar") { PaintCalendarAccounts(); RebuildCalendar(); }
            if (hub == "settings") RebuildSettings();
        }
        PaintRibbon();
        PaintSpace();
        PersistPrefs();
    }

    private void AnimateSpaceIn(FrameworkElement pane)
    {
        // Space switches are instant by design. Do not tween Visibility or flash any overlay.
    }

    private void RebuildSettings()
    {
        SettingsAccount.Text = Session == null ? "No account selected." : $"{Session.Address}  ·  {Session.Record.Kind}";
        // The lists are cleared first so a rebuild never appends duplicates; the account list is
        // filled even with no session. Each keeps its pick: the alias by address, the others by text.
        var pickedAlias = Session == null ? null : SelectedAlias(Session)?.Address;
        // Picks are read before the lists are cleared, because Clear drops the current selection.
        string? pickedSender = BlockedList.SelectedItem as string, pickedAccount = AccountList.SelectedItem as string;
        AliasList.Items.Clear(); BlockedList.Items.Clear(); RuleList.Items.Clear(); AccountList.Items.Clear();
        if (Session != null)
        {
            foreach (var alias in Session.Store.Aliases) AliasList.Items.Add($"{alias.Address}  {alias.DisplayName}  [{alias.Status}]");
            // The box shows checked only for exactly 30 days; any other purge setting shows
            // unchecked.
            AutoTrash.IsChecked = Session.Store.Settings.AutoPurgeTrashAfterDays == 30;
            foreach (var sender in Session.Store.Settings.BlockedSenders) BlockedList.Items.Add(sender);
            foreach (var rule in Session.Store.Settings.Rules) RuleList.Items.Add(rule.FromContains + " → " + rule.MoveTo);
            // FindIndex and IndexOf return -1 when the old pick is gone or null, and -1 leaves
            // that list with no selection.
            AliasList.SelectedIndex = Session.Store.Aliases.FindIndex(a => a.Address == pickedAlias);
            BlockedList.SelectedIndex = Session.Store.Settings.BlockedSenders.IndexOf(pickedSender!);
        }
        foreach (var account in _hub.Accounts) AccountList.Items.Add(account.Address);
        // Accounts are matched by address text, the same text shown in the list.
        AccountList.SelectedIndex = _hub.Accounts.Select(a => a.Address).ToList().IndexOf(pickedAccount!);
    }

    // ────────── Error / notification toast (pushed from any surface) ──────────

    private void ShowErrorToast(string message)
    {
        ErrorToastText.Text = message;
        ErrorToast.Visibility = Visibility.Visible;
        // ToastIn is a shared app resource, so it is retargeted to ErrorToast before each start.
        var storyboard = (Storyboard)Application.Current.Resources["ToastIn"];
        Storyboard.SetTarget(storyboard, ErrorToast);
        storyboard.Begin();
        // Cancelling the previous timer gives each new message a full seven seconds; the older
        // task gets TaskCanceledException and returns without hiding the newer toast.
        _errorToastTimer?.Cancel();
        _errorToastTimer = new CancellationTokenSource();
        var token = _errorToastTimer.Token;
        // The delay runs on the thread pool, so the hide is queued back to the UI thread through
        // _ui.
        _ = Task.Run(async () =>
        {
            try { await Task.Delay(TimeSpan.FromSeconds(7), token); }
            catch (TaskCanceledException) { return; }
            _ui.TryEnqueue(() => ErrorToast.Visibility = Visibility.Collapsed);
        });
    }

    private void OnDismissError(object sender, RoutedEventArgs e)
    {
        // Cancelling keeps the pending timed hide from firing after the manual dismiss.
        _errorToastTimer?.Cancel();
        ErrorToast.Visibility = Visibility.Collapsed;
    }

    // ────────── Desktop app updates ──────────
    // Ask for a newer build; if one is offered, download it verified and hand it to the installer.

    private async Task CheckForDesktopUpdateAsync()
    {
        try
        {
            // Sends the platform and the running version name; only an Offer result that carries
            // an offer goes on.
            var check = await _updates.CheckAsync("windows", DesktopReleaseChannel.CurrentVersionName());
            if (check.Result != DesktopUpdateCheckResult.Offer || check.Offer == null)
                return;
            // Queued to the dispatcher so the banner is set up on the UI thread.
            _ui.TryEnqueue(() => ShowUpdateBanner(check.Offer));
        }
        catch
        {
            // Updates are best-effort; they must never disturb the mailbox or a sign-in.
        }
    }

    private void ShowUpdateBanner(DesktopReleaseOffer offer)
    {
        // Stored for OnUpdateNow. Status is hidden and both buttons re-enabled in case an earlier
        // attempt left them off.
        _pendingUpdate = offer;
        UpdateBannerTitle.Text = "RenteMex " + offer.VersionName + " available";
        UpdateBannerNotes.Text = string.IsNullOrWhiteSpace(offer.ReleaseNotes)
            ? "A signed update is ready."
            : offer.ReleaseNotes;
        UpdateBannerStatus.Visibility = Visibility.Collapsed;
        UpdateNowButton.IsEnabled = true;
        UpdateLaterButton.IsEnabled = true;
        UpdateBanner.Visibility = Visibility.Visible;
    }

    private void OnUpdateLater(object sender, RoutedEventArgs e)
    {
        UpdateBanner.Visibility = Visibility.Collapsed;
        // With no pending offer, a later Update Now click does nothing until a new banner is
        // shown.
        _pendingUpdate = null;
    }

    private async void OnUpdateNow(object sender, RoutedEventArgs e)
    {
        // _updateBusy blocks a second click from starting a parallel download, and the local copy
        // keeps the whole attempt on one offer.
        if (_updateBusy || _pendingUpdate == null) return;
        _updateBusy = true;
        var offer = _pendingUpdate;
        UpdateNowButton.IsEnabled = false;
        UpdateLaterButton.IsEnabled = false;
        UpdateBannerStatus.Visibility = Visibility.Visible;
        UpdateBannerStatus.Text = "Downloading…";
        try
        {
            var destination = DesktopReleaseChannel.SuggestedDownloadPath(offer);
            // Progress arrives as a fraction: 0.42 shows "Downloading… 42%", and 1 or more
            // switches to "Verifying…". Each report is queued to the UI thread.
            var progress = new Progress<double>(p => _ui.TryEnqueue(() =>
            {
                UpdateBannerStatus.Text = p >= 1 ? "Verifying…" : $"Downloading… {(int)(p * 100)}%";
            }));
            var archive = await _updates.DownloadVerifiedAsync(offer, destination, progress);
            // A null archive ends the attempt with nothing installed and both buttons usable
            // again.
            if (archive == null)
            {
                UpdateBannerStatus.Text = "Update could not be verified. Nothing was installed.";
                UpdateNowButton.IsEnabled = true;
                UpdateLaterButton.IsEnabled = true;
                return;
            }
            UpdateBannerStatus.Text = "Starting installer…";
            // The app exits only once the installer has started; a failed launch keeps the app
            // running and allows a retry.
            if (!DesktopReleaseChannel.LaunchInstaller(archive, offer, out _))
            {
                UpdateBannerStatus.Text = "Could not start the installer.";
                UpdateNowButton.IsEnabled = true;
                UpdateLaterButton.IsEnabled = true;
                return;
            }
            Application.Current.Exit();
        }
        catch
        {
            // Any exception from download or launch lands here and re-enables both buttons.
            UpdateBannerStatus.Text = "Update paused. Try again next launch.";
            UpdateNowButton.IsEnabled = true;
            UpdateLaterButton.IsEnabled = true;
        }
        finally
        {
            // Runs on every path, the early returns included, so a failed attempt can be retried.
            _updateBusy = false;
        }
    }

    // ────────── Ribbon ──────────

    private void OnRibbonTab(object sender, RoutedEventArgs e)
    {
        // A missing Tag means home; the send tab starts a sync and then shows the home ribbon.
        var tab = ((FrameworkElement)sender).Tag?.ToString() ?? "home";
        if (tab == "send") { OnSync(sender, e); tab = "home"; }
        _ribbon = tab;
        if (tab == "file") { ApplySpace("file"); return; }
        // Ribbons show only in the mail space, so picking a tab from Settings or the backstage
        // switches to mail first. _ribbon already holds the new tab, so ApplySpace keeps it.
        if (_hub.ActiveSpace == "settings" || FileBackstage.Visibility == Visibility.Visible) ApplySpace("mail");
        PaintRibbon();
    }

    /// <summary>
    /// Bold marks the current tab, and every tab, menu strip and ribbon collapses outside the mail
    /// space.
    /// </summary>
    private void PaintRibbon()
    {
        TabFile.FontWeight = _ribbon == "file" ? FontWeights.SemiBold : FontWeights.Normal;
        TabHome.FontWeight = _ribbon == "home" ? FontWeights.SemiBold : FontWeights.Normal;
        TabView.FontWeight = _ribbon == "view" ? FontWeights.SemiBold : FontWeights.Normal;
        TabHelp.FontWeight = _ribbon == "help" ? FontWeights.SemiBold : FontWeights.Normal;
        var mailSpace = _hub.ActiveSpace == "mail";
        MailMenuRow.Visibility = mailSpace ? Visibility.Visible : Visibility.Collapsed; // menu strip is mail-only
        TabFile.Visibility = mailSpace ? Visibility.Visible : Visibility.Collapsed; // ribbon tabs are mail-only
        TabHome.Visibility = mailSpace ? Visibility.Visible : Visibility.Collapsed;
        TabSend.Visibility = mailSpace ? Visibility.Visible : Visibility.Collapsed;
        TabView.Visibility = mailSpace ? Visibility.Visible : Visibility.Collapsed;
        TabHelp.Visibility = mailSpace ? Visibility.Visible : Visibility.Collapsed;
        RibbonBar.Visibility = mailSpace ? Visibility.Visible : Visibility.Collapsed;
        // Send has no ribbon of its own and shares the home ribbon.
        HomeRibbon.Visibility = mailSpace && (_ribbon is "home" or "send") ? Visibility.Visible : Visibility.Collapsed;
        ViewRibbon.Visibility = mailSpace && _ribbon == "view" ? Visibility.Visible : Visibility.Collapsed;
        HelpRibbon.Visibility = mailSpace && _ribbon == "help" ? Visibility.Visible : Visibility.Collapsed;
        // Each label names the action that flips the current state, so with the focused inbox on
        // it offers the other inbox.
        FocusedLabel.Text = _focusedInbox ? "Show Other Inbox" : "Show Focused Inbox";
        ArrangeLabel.Text = _arrange switch { "from" => "Arrange By From", "subject" => "Arrange By Subject", _ => "Arrange By Date" };
        SpacingLabel.Text = _tightSpacing ? "Use Wider Spacing" : "Use Tighter Spacing";
    }
}
